/*
 * Tests outgoing HTTP instrumentation: Call drives a real HttpWebRequest through the header,
 * request, response and stream hooks, and a local HttpListener plays the callee, capturing the
 * incoming id header and replying with transaction data. The External records left on the action
 * are then checked for name, status, timing, callee time and error codes. Smaller tests cover the
 * status-to-code table, callee data parsing, and reading and checking the parent id from incoming
 * headers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using JalveRel.IO;
using JalveRel.Metric;
using JalveRel.Tool;
using Xunit;

namespace JalveRel.Tests
{
    public class HttpTests : AgentHome
    {
        /// <summary>
        /// Port 0 makes the system pick a free port; the probe stops at once, so the port is free
        /// but unbound, which the second Call relies on to fail.
        /// </summary>
        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// GetResponse wrapped by Headers and Request, GetResponseStream by Response, Close by
        /// Stream, as the profiler wraps them.
        /// </summary>
        static void Call(string url)
        {
            HttpWebRequest call = (HttpWebRequest)WebRequest.Create(url);
            object[] args = { call };
            // Headers and Request share one args array, both entered before GetResponse sends the
            // request; the header captured by the listener shows the id was added on the way, and
            // the Headers result is not kept.
            JalveRel.Hook.Http.Headers.Enter("System.Net.HttpWebRequest::GetResponse", "", args);
            var request = (JalveRel.Hook.Http.Request)JalveRel.Hook.Http.Request.Enter("System.Net.HttpWebRequest::GetResponse", "", args);
            try
            {
                HttpWebResponse response = (HttpWebResponse)call.GetResponse();
                // Request.Leave gets the response on success or the exception in the catch, which
                // is how the second call gets its error code.
                request.Leave(response);
                var body = (JalveRel.Hook.Http.Response)JalveRel.Hook.Http.Response.Enter("System.Net.HttpWebResponse::GetResponseStream", "", new object[] { response });
                Stream stream = response.GetResponseStream();
                body.Leave(stream);
                new StreamReader(stream).ReadToEnd();
                // The stream hook is entered just before Close and never left.
                JalveRel.Hook.Http.Stream.Enter("System.Net.ConnectStream::Close", "", new object[] { stream });
                stream.Close();
            }
            catch (Exception ex)
            {
                request.Leave(ex);
            }
        }

        [Fact]
        public void CallsAreTimedTracedAndTheirFailuresRecorded()
        {
            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string parent = null;
            // The callee sleeps 50 ms, so the call takes at least the 40 ms asserted below, and
            // replies with transaction data of duration 10 and queue 5.
            Task serve = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                parent = context.Request.Headers["X-Jalverel-Id"];
                System.Threading.Thread.Sleep(50);
                context.Response.AddHeader("X-Jalverel-Tx-Data", "{'id':'7','tr':1,'trId':'t1','action':'WebAction/URI/callee','time':{'duration':10,'qu':5}}");
                byte[] body = Encoding.UTF8.GetBytes("hello");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });

            TAction action = Transaction("caller");
            Call("http://127.0.0.1:" + port + "/api?x=1");
            serve.Wait(10000);
            // A fresh port with nothing listening makes this call fail; it is expected to record
            // code 902.
            Call("http://127.0.0.1:" + FreePort() + "/closed");
            listener.Stop();

            // The outgoing header is the caller's secret followed by ;c=1;x= and this
            // transaction's id.
            Assert.Equal("1#3;c=1;x=" + action.TransactionId, parent);
            External ok = action.ExternalList[0];
            // The path's slashes are encoded as %2F and the query string is left out: /api?x=1
            // becomes %2Fapi.
            Assert.Equal("External/http:%2F%2F127.0.0.1:" + port + "%2Fapi/HttpRequest", ok.MetricName);
            Assert.Equal(200, ok.StatusCode);
            Assert.True(ok.finished);
            Assert.InRange(ok.Metric, 40, 60000);
            // Duration 10 plus queue 5 gives 15, counted in full because it fits within the call's
            // own time of at least 50 ms.
            Assert.Equal(15, ok.Server);
            // The callee's id and action name join the URL in the cross-application metric name.
            Assert.Equal("ExternalTransaction/http:%2F%2F127.0.0.1:" + port + "%2Fapi/7%2FWebAction/URI/callee", ok.ServerMetricName);
            Assert.True(action.ChildHasTracer);
            External failed = action.ExternalList[1];
            Assert.Equal(902, failed.ErrorCode);
            Assert.NotNull(failed.Exception);
            // sumExternal adds both calls' times, the failed one included.
            Assert.Equal(ok.Metric + failed.Metric, action.sumExternal);
        }

        /// <summary>
        /// Each listed WebException status maps to its code; Pending is expected to give 1000.
        /// </summary>
        [Theory]
        [InlineData(WebExceptionStatus.NameResolutionFailure, 901)]
        [InlineData(WebExceptionStatus.ConnectionClosed, 902)]
        [InlineData(WebExceptionStatus.Timeout, 903)]
        [InlineData(WebExceptionStatus.ServerProtocolViolation, 906)]
        [InlineData(WebExceptionStatus.SecureChannelFailure, 908)]
        [InlineData(WebExceptionStatus.Pending, 1000)]
        public void ExternalErrorCodes(WebExceptionStatus status, int code)
        {
            External external = new External { Url = "http://h/x" };
            external.SetException(new WebException("failed", status));
            Assert.Equal(code, external.ErrorCode);
            Assert.Equal("System.Net.WebException", external.ErrorClass);
        }

        [Fact]
        public void OtherExternalErrorsHaveNoCode()
        {
            // A non-web exception gets code 0 and keeps its message.
            External other = new External { Url = "http://h/x" };
            other.SetException(new InvalidOperationException("no"));
            Assert.Equal(0, other.ErrorCode);
            Assert.Equal("no", other.ErrorMessage);

            // A web failure whose response is not HTTP, such as a file's, keeps its type name.
            TAction action = Transaction("file-call");
            WebResponse file = WebRequest.Create(new Uri(typeof(HttpTests).Assembly.Location)).GetResponse();
            // SetHttpRequest records an External on the current action from URL, start ticks and
            // exception; its error class name is prefixed with External.
            action.SetHttpRequest("file:///x", Time.CurrentTicks, new WebException("failed", null, WebExceptionStatus.UnknownError, file));
            Assert.Equal("External System.Net.WebException", action.ExternalList[0].Exception.ClassName);
            TAction.ClearContextAction(null);
        }

        [Fact]
        public void TransactionDataAddsQueueTimeOnlyWithinTheCallTime()
        {
            // With a call time of 40, duration 30 plus queue 20 would be 50, beyond the call, so
            // only the duration counts and Server is 30.
            External external = new External { Url = "http://h/x", Metric = 40 };
            external.TransactionData = "{\"id\":\"acc|app|9\",\"action\":\"WebAction/URI/b\",\"time\":{\"duration\":30,\"qu\":20}}";
            // CalleeId drops the first |-separated part of the id: acc|app|9 gives app|9.
            Assert.Equal("app|9", external.CalleeId);
            Assert.Equal(30, external.Server);
            // Data that is not JSON leaves the earlier parsed values in place, so the callee name
            // stays.
            external.TransactionData = "not json";
            Assert.Equal("WebAction/URI/b", external.CalleeName);
        }

        [Fact]
        public void ParentHeaderFromTheHeaderOrTheUserAgent()
        {
            // The parent id comes from its own header or follows the header name and a slash
            // inside User-Agent; with no ;-separated fields after the secret, the result is null.
            Assert.Equal("1#5;c=1;x=a", TAction.getParentJalverelId(new NameValueCollection { { "X-Jalverel-Id", "1#5;c=1;x=a" } }));
            Assert.Equal("1#5;c=1;x=b", TAction.getParentJalverelId(new NameValueCollection { { "User-Agent", "Mozilla X-Jalverel-Id/1#5;c=1;x=b" } }));
            Assert.Null(TAction.getParentJalverelId(new NameValueCollection { { "User-Agent", "X-Jalverel-Id/1#5" } }));

            // Header 1#5 is accepted by this application's secret 1#6 but, below, not by 2#6.
            TAction callee = TAction.CreateContextAction(null, new Application("callee-test") { Config = new ConfigItem("callee-test") { jalverel_id_secret = "1#6" } });
            // The header's x, f, r and e fields give the transaction id, forced tracing, an r
            // entry in the transaction data and the entry trace's externalId, quotes kept.
            callee.setCrossAppHeader(new NameValueCollection { { "X-Jalverel-Id", "1#5;c=1;x=tx9;r=3;f=1;e=\"e1\"" } });
            Assert.Equal("tx9", callee.TransactionId);
            Assert.True(callee.ForceTrace);
            Assert.Contains("\"r\":3", callee.getTransactionData());
            // Header text and parameter names are escaped in the trace's JSON.
            callee.AddHttpParam("get", "a\"b", "1");
            // Parsing the trace back shows the quote in the parameter name survived: element 1
            // holds the parameters and element 2 the entry trace.
            var trace = (System.Collections.IList)JsonDeserializer.Deserialize(JalveRel.IO.Data.DataHelper.GetActionTraceData(callee), 10);
            Assert.Equal("1", ((IDictionary<string, object>)trace[1])["a\"b"]);
            Assert.Equal("\"e1\"", ((IDictionary<string, object>)((IDictionary<string, object>)trace[2])["entryTrace"])["externalId"]);
            TAction stranger = TAction.CreateContextAction(null, new Application("stranger-test") { Config = new ConfigItem("stranger-test") { jalverel_id_secret = "2#6" } });
            stranger.setCrossAppHeader(new NameValueCollection { { "X-Jalverel-Id", "1#5;c=1;x=tx9" } });
            // Rejected, the stranger has no parent and keeps its own transaction id.
            Assert.Null(stranger.TransactionParent);
            Assert.NotEqual("tx9", stranger.TransactionId);
            TAction.ClearContextAction(null);
        }
    }
}
