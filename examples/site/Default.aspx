<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>JalveRel example</title></head>
<body>
<p>Hello from the example site, <%= Server.HtmlEncode(Request.QueryString["name"] ?? "guest") %>.</p>
</body>
</html>
