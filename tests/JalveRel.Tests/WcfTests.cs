/*
 * Runs the WCF dispatch hooks the way the profiler wraps the dispatcher. A self-hosted service
 * enters the sync, async and reply hooks inside its own operation and stores the transactions it
 * sees in static fields, which the test reads after the call returns. A second test builds an
 * ASP.NET hosted request by hand and checks three things. The hosted-service hooks must mark the
 * outer page transaction ignored and write the agent's data header, and the older invoker hook
 * must open and close its own transaction.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Web;
using JalveRel.Hook.App;
using JalveRel.IO;
using JalveRel.Metric;
using JalveRel.Tool;
using Xunit;

namespace JalveRel.Tests
{
    [ServiceContract]
    public interface IOrders
    {
        [OperationContract]
        string Place(string item);
    }

    /// <summary>
    /// A self-hosted service whose operation is wrapped by the sync and async dispatch hooks, as
    /// the profiler wraps the dispatcher's invokers.
    /// </summary>
    public class OrdersWcf : IOrders
    {
        /// <summary>
        /// Shaped like the dispatcher's sync invoker; only MethodName is read, and it gives Place.
        /// </summary>
        public class SyncInvoker { public string MethodName { get { return "Place"; } } }
        /// <summary>
        /// Shaped like the async invoker, whose BeginMethod supplies the operation.
        /// </summary>
        public class AsyncInvoker { public System.Reflection.MethodInfo BeginMethod { get { return typeof(OrdersWcf).GetMethod("Place"); } } }

        /// <summary>
        /// Written on the service's thread and read by the test after Task.Result has waited for
        /// the call.
        /// </summary>
        public static TAction Sync, Async;

        public string Place(string item)
        {
            // The arguments are the invoker, the service instance and the operation inputs; the
            // inputs show up as HttpParams entries such as param[0].
            var sync = (WcfSync)WcfSync.Enter("System.ServiceModel.Dispatcher.SyncMethodInvoker::Invoke", "", new object[] { new SyncInvoker(), this, new object[] { item } });
            Sync = TAction.GetContextAction();
            // Leaving with an exception records it as the transaction's error, and the test
            // expects its message with a trailing space.
            sync.Leave(new InvalidOperationException("out of stock"));

            // The async hook's transaction is expected to get the same OrdersWcf%2FPlace name.
            WcfAsync.Enter("System.ServiceModel.Dispatcher.AsyncMethodInvoker::InvokeBegin", "", new object[] { new AsyncInvoker(), this, new object[] { item } });
            Async = TAction.GetContextAction();
            WcfReply.Enter("System.ServiceModel.Dispatcher.ImmutableDispatchRuntime::Reply", "", new object[0]);
            return "placed " + item;
        }
    }

    public class WcfTests : AgentHome
    {
        public class Invoker { public string MethodName { get { return "Place"; } } }
        /// <summary>The hosted shapes: an async result whose Application is the request's HttpApplication.</summary>
        public class HostedResult { public HttpApplication Application { get; set; } }
        public class HostedState { public HostedResult result; }

        [Fact]
        public void ServiceCallsAreTransactions()
        {
            Application app = Agent.Instance.GetApplication(Strings.GetAppName());
            app.Config.agent_enabled = true;
            // Binding to port 0 lets the OS choose a free port, which is released again for the
            // service host.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/orders";
            probe.Stop();
            // Mono's WCF leaves a completed TransactionScope on the thread that opens it, which
            // fails later database calls on that thread; a thread of its own keeps it there.
            string reply = System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // Host, client channel and call all run inside one long-running task, so the whole
                // exchange stays on that task's thread.
                using (ServiceHost host = new ServiceHost(typeof(OrdersWcf), new Uri(address)))
                {
                    host.AddServiceEndpoint(typeof(IOrders), new BasicHttpBinding(), "");
                    host.Open();
                    IOrders client = new ChannelFactory<IOrders>(new BasicHttpBinding(), new EndpointAddress(address)).CreateChannel();
                    string placed = client.Place("book");
                    host.Close();
                    return placed;
                }
            }, System.Threading.Tasks.TaskCreationOptions.LongRunning).Result;
            Assert.Equal("placed book", reply);
            // The sync transaction is named WCF, then the service type and operation joined by
            // %2F, and it carries the call's argument.
            Assert.Equal("WebAction/WCF/OrdersWcf%2FPlace", OrdersWcf.Sync.ActionName);
            Assert.Equal("book", OrdersWcf.Sync.HttpParams["param[0]"]);
            Assert.Equal("out of stock ", OrdersWcf.Sync.Error.Message);
            Assert.Equal("WebAction/WCF/OrdersWcf%2FPlace", OrdersWcf.Async.ActionName);
        }

        [Fact]
        public void HostedServiceIgnoresTheOuterActionAndSendsItsData()
        {
            Application app = Agent.Instance.GetApplication(Strings.GetAppName());
            app.Config.agent_enabled = true;
            app.Config.jalverel_id_secret = "1#8";
            // A bare HttpApplication with a hand-built context takes the place of the hosted
            // request.
            HttpApplication http = new HttpApplication();
            HttpContext context = new HttpContext(new HttpRequest("", "http://h/orders.svc", ""), new HttpResponse(System.IO.TextWriter.Null));
            // Mono keeps HttpApplication's context in a field of that name.
            typeof(HttpApplication).GetField("context", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(http, context);
            TAction outer = TAction.CreateContextAction(context, app);
            outer.TransactionParent = "1#2;c=1;x=tx5";

            // The async result's Application leads the hook to the request's context, whose outer
            // transaction must then be marked ignored.
            WcfHosted.Enter("System.ServiceModel.Activation.HostedHttpRequestAsyncResult::.ctor", "", new object[] { new HostedResult { Application = http } });
            Assert.True(outer.Ignored);
            // The context hook reaches the same HttpApplication through the state's result field.
            // It must remove the outer action item from the context and write the data header with
            // id 8.
            WcfHttpContext.Enter("System.ServiceModel.Activation.HostedHttpContext::.ctor", "", new object[] { new HostedState { result = new HostedResult { Application = http } } });
            Assert.Null(context.Items["jalverel.outeraction"]);
            Assert.Contains("\"id\":\"8\"", context.Response.Headers[Constant.X_JALVEREL_DATA]);

            // The older hook for both paths makes its own transaction for the call.
            var wcf = (Wcf)Wcf.Enter("System.ServiceModel.Dispatcher.SyncMethodInvoker::Invoke", "", new object[] { new Invoker(), new OrdersWcf() });
            TAction action = TAction.GetContextAction(null);
            // The older hook's transaction gets the same name as with the newer hooks, plus the
            // Frozen naming level.
            Assert.Equal("WebAction/WCF/OrdersWcf%2FPlace", action.ActionName);
            Assert.Equal(TAction.NameLevel.Frozen, action.NamingLevel);
            wcf.Leave((object)null);
            // Leave ends that transaction and clears the context.
            Assert.Null(TAction.GetContextAction(null));
        }
    }
}
