<%@ Page Language="C#" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Net" %>
<%
    // Calls another page of this site over HTTP (?closed=1: a closed port). The profiler's part:
    // GetResponse is wrapped by Hook.Http.Headers and Hook.Http.Request, GetResponseStream by
    // Hook.Http.Response, and the stream's Close by Hook.Http.Stream.
    string url = Request.QueryString["closed"] != null ? "http://127.0.0.1:9/closed"
        : "http://" + Request.Url.Authority + Request.ApplicationPath.TrimEnd('/') + "/Default.aspx?name=callee";
    HttpWebRequest call = (HttpWebRequest)WebRequest.Create(url);
    object[] args = { call };
    JalveRel.Hook.Http.Headers.Enter("System.Net.HttpWebRequest::GetResponse", "", args);
    JalveRel.Hook.Http.Request request = (JalveRel.Hook.Http.Request)JalveRel.Hook.Http.Request.Enter("System.Net.HttpWebRequest::GetResponse", "", args);
    try
    {
        HttpWebResponse response = (HttpWebResponse)call.GetResponse();
        request.Leave(response);
        JalveRel.Hook.Http.Response body = (JalveRel.Hook.Http.Response)JalveRel.Hook.Http.Response.Enter("System.Net.HttpWebResponse::GetResponseStream", "", new object[] { response });
        Stream stream = response.GetResponseStream();
        body.Leave(stream);
        string text = new StreamReader(stream).ReadToEnd();
        JalveRel.Hook.Http.Stream.Enter("System.Net.ConnectStream::Close", "", new object[] { stream });
        stream.Close();
        Response.Write("called " + Server.HtmlEncode(url) + ": " + text.Length + " characters");
    }
    catch (Exception ex)
    {
        request.Leave(ex);
        Response.Write("call failed: " + Server.HtmlEncode(ex.Message));
    }
%>
