<%@ Page Language="C#" %>
<% throw new InvalidOperationException("the example page failed on purpose"); %>
