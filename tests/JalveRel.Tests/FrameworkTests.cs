/*
 * Exercises the agent's framework hooks by calling their Enter and Leave directly with real
 * framework objects or small classes shaped like them: naming hooks for web frameworks, error
 * capture from logging libraries, breakdown timing of code and service calls, background-job and
 * remoting transactions, and debug logging. Most tests open a transaction on the current thread,
 * through Transaction or through a background hook, drive the hooks, and then read the outcome
 * from the action or from the upload text. Each test that opens a transaction ends with the
 * thread's context action gone, cleared directly, by Upload, or by the hook's own Leave.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Web.Http.Controllers;
using System.Web.Services.Protocols;
using JalveRel.Hook.App;
using JalveRel.Hook.BreakDown;
using JalveRel.Hook.Debug;
using JalveRel.Hook.Error;
using JalveRel.Hook.Naming;
using JalveRel.Hook.Remoting;
using JalveRel.IO;
using JalveRel.Metric;
using JalveRel.Tool;
using Quartz;
using Quartz.Core;
using Quartz.Impl;
using Quartz.Spi;
using Xunit;

namespace JalveRel.Tests
{
    /// <summary>
    /// Targets for the hooks: a plain service class, a Quartz job that completes at once, a message
    /// type, and a remoting object derived from MarshalByRefObject.
    /// </summary>
    public class OrdersService { public string Get(int id) { return "order " + id; } }
    public class DailyJob : IJob { public System.Threading.Tasks.Task Execute(IJobExecutionContext context) { return System.Threading.Tasks.Task.CompletedTask; } }
    public class OrderPlaced { }
    public class RemoteOrders : MarshalByRefObject { public string Get(int id) { return "order " + id; } }

    public class FrameworkTests : AgentHome
    {
        /// <summary>The shapes the naming hooks read from framework objects.</summary>
        public class ServiceMethod { public string _methodName = "Get"; public System.Reflection.MethodInfo _methodInfo = typeof(OrdersService).GetMethod("Get"); }
        /// <summary>
        /// The script handler hook names the action after the full type name of the object in
        /// _originalHandler, with no method part.
        /// </summary>
        public class Wrapper { public object _originalHandler = new OrdersService(); }
        /// <summary>
        /// A route template; the ServiceStack hook is expected to turn its {id} segment into *.
        /// </summary>
        public class RestRequest { public string restPath = "/orders/{id}/lines"; }
        /// <summary>
        /// MethodName is a property, not a field, and the debug hook logs it as one.
        /// </summary>
        public class Invoker { public string MethodName { get { return "Get"; } } }

        /// <summary>
        /// Uses the application named by Strings.GetAppName and sets agent_enabled and mq_enabled
        /// on its config, which the background and remoting tests do before driving their hooks.
        /// </summary>
        static Application Background()
        {
            Application app = Agent.Instance.GetApplication(Strings.GetAppName());
            app.Config.agent_enabled = true;
            app.Config.mq_enabled = true;
            return app;
        }

        [Fact]
        public void NamingHooksRenameOnlyAboveTheCurrentLevel()
        {
            TAction action = Transaction("naming-test");
            HttpActionContext api = new HttpActionContext { ControllerContext = new HttpControllerContext { ControllerDescriptor = new HttpControllerDescriptor { ControllerName = "Orders" } } };
            api.ActionDescriptor = new ReflectedHttpActionDescriptor(api.ControllerContext.ControllerDescriptor, typeof(OrdersService).GetMethod("Get"));
            api.ActionArguments["id"] = 7;
            // The WebAPI hook names the action from controller and action, encoding the slash as
            // %2F, and copies action arguments into HttpParams as strings, so 7 becomes "7".
            WebAPI.Enter("System.Web.Http.Filters.ActionFilterAttribute::OnActionExecuting", "", new object[] { null, api });
            Assert.Equal("WebAction/WebAPI/Orders%2FGet", action.ActionName);
            Assert.Equal("7", action.HttpParams["id"]);
            // A framework name is not replaced by another framework or by a page name.
            ScriptHandler.Enter("System.Web.Script.Services.ScriptHandlerFactory+HandlerWrapper::ProcessRequest", "", new object[] { new Wrapper() });
            ((Code)ASP.Enter("System.Web.UI.Page::ProcessRequest", "", new object[] { new System.Web.UI.Page() })).Leave((object)null);
            Assert.Equal("WebAction/WebAPI/Orders%2FGet", action.ActionName);
            // A route does not replace a framework name; the public API names regardless.
            ServiceStack.Enter("ServiceStack.Host.RestHandler::ProcessRequest", "", new object[] { new RestRequest() });
            Assert.Equal("WebAction/WebAPI/Orders%2FGet", action.ActionName);
            // The first action is dropped so that the one created below is bound to a real
            // HttpContext.
            TAction.ClearContextAction(null);
            // The public API renames the request's transaction whatever its level.
            System.Web.HttpContext.Current = new System.Web.HttpContext(new System.Web.HttpRequest("", "http://h/a.aspx", ""), new System.Web.HttpResponse(TextWriter.Null));
            action = TAction.CreateContextAction(System.Web.HttpContext.Current, action.app);
            // Even at Frozen the rename goes through: Custom and a/b give WebAction/Custom/a%2Fb.
            action.NamingLevel = TAction.NameLevel.Frozen;
            JalverelAPI.SetActionName("Custom", "a/b");
            Assert.Equal("WebAction/Custom/a%2Fb", action.ActionName);
            // Resetting HttpContext.Current keeps the fake request from being seen by later code
            // on this thread.
            System.Web.HttpContext.Current = null;
            TAction.ClearContextAction(null);

            action = Transaction("webservice-test");
            // The web service hook reads _methodInfo and _methodName from its first argument and
            // names the action by the full type name and method, with the slash encoded.
            WebServiceMethod.Enter("System.Web.Services.Protocols.WebServiceHandler::Invoke", "", new object[] { new ServiceMethod(), null, new Dictionary<string, object> { { "id", 3 } } });
            Assert.Equal("WebAction/WebService/JalveRel.Tests.OrdersService%2FGet", action.ActionName);
            // Each following step first lowers the level to ByURI or ByASP so the next hook may
            // rename; the logical-method hook uses the short type name, the script handler the
            // wrapped handler's full type name.
            action.NamingLevel = TAction.NameLevel.ByURI;
            WebServiceLogical.Enter("System.Web.Services.Protocols.LogicalMethodInfo::Invoke", "", new object[] { new LogicalMethodInfo(typeof(OrdersService).GetMethod("Get")), new OrdersService(), new object[] { 4 } });
            Assert.Equal("WebAction/WebService/OrdersService%2FGet", action.ActionName);
            action.NamingLevel = TAction.NameLevel.ByURI;
            ScriptHandler.Enter("System.Web.Script.Services.ScriptHandlerFactory+HandlerWrapper::ProcessRequest", "", new object[] { new Wrapper() });
            Assert.Equal("WebAction/HttpHandler/JalveRel.Tests.OrdersService", action.ActionName);
            action.NamingLevel = TAction.NameLevel.ByASP;
            ServiceStack.Enter("ServiceStack.Host.RestHandler::ProcessRequest", "", new object[] { new RestRequest() });
            // The template's {id} becomes * and its leading slash gives the double slash after
            // ServiceStack.
            Assert.Equal("WebAction/ServiceStack//orders/*/lines", action.ActionName);
            // Ignore takes no arguments and marks the current action ignored.
            IgnoreAction.Enter("System.Web.HttpApplication::Ignore", "", new object[0]);
            Assert.True(action.Ignored);
            TAction.ClearContextAction(null);
        }

        [Fact]
        public void ErrorsFromLogsKeepTheMessageBudget()
        {
            TAction action = Transaction("logs-test");
            // A budget of two log messages: in this run only plain messages count against it,
            // while entries carrying an exception are recorded without using it.
            action.Config.ExceptionFromLogCount = 2;
            // An Info entry is below the recorded levels, so "fine" never reaches the upload.
            object[] info = { null, null, new NLog.LogEventInfo(NLog.LogLevel.Info, "shop", "fine"), null };
            JalveRel.Hook.Error.NLog.Enter("NLog.Logger::WriteToTargets", "", info);
            JalveRel.Hook.Error.NLog.Enter("NLog.Logger::WriteToTargets", "", new object[] { null, null, new NLog.LogEventInfo(NLog.LogLevel.Error, "shop", "nlog message"), null });
            JalveRel.Hook.Error.NLog.Enter("NLog.Logger::WriteToTargets", "", new object[] { null, null, NLog.LogEventInfo.Create(NLog.LogLevel.Fatal, "shop", new InvalidOperationException("nlog exception"), null, "x"), null });
            Log4net.Enter("log4net.Core.LogImpl::Error", "", new object[] { log4net.LogManager.GetLogger(typeof(FrameworkTests)), "log4net message" });
            JalveRel.Hook.Error.Trace.Enter("System.Diagnostics.Trace::TraceError", "", new object[] { "over the budget {0}", new object[] { 1 } });
            Log4net.Enter("log4net.Core.LogImpl::Error", "", new object[] { null, "with exception", new TimeoutException("log4net exception") });
            TraceContext.Enter("System.Web.TraceContext::Warn", "", new object[] { null, "category", "context message", new ArgumentException("trace exception") });
            JalveRel.Hook.Error.EventLog.Enter("System.Diagnostics.EventLog::WriteEntry", "", new object[] { null, "event message", EventLogEntryType.Error });
            RestHandler.Enter("ServiceStack.Host.Handlers.RestHandler::HandleException", "", new object[] { null, new KeyNotFoundException("rest"), null });
            // The NLog and log4net messages use up the budget of 2, so the later Trace and
            // EventLog messages are dropped while the log4net and trace exceptions still appear.
            Assert.Equal(0, action.Config.ExceptionFromLogCount);
            Assert.Equal("System.Collections.Generic.KeyNotFoundException", action.Error.ClassName);
            string upload = Upload(action);
            Assert.Contains("nlog message", upload);
            Assert.Contains("nlog exception", upload);
            Assert.Contains("log4net message", upload);
            Assert.Contains("log4net exception", upload);
            Assert.Contains("trace exception", upload);
            Assert.DoesNotContain("over the budget", upload);
            Assert.DoesNotContain("event message", upload);
            Assert.DoesNotContain("fine", upload);
        }

        [Fact]
        public void BreakdownHooksTimeComponentsInTheTraceTree()
        {
            TAction action = Transaction("breakdown-test");
            // A threshold of 0 lets even this short transaction produce the actionTraceData
            // asserted below.
            action.Config.action_tracer_action_threshold = 0;
            // Checkout encloses Price, which encloses the Query component; they are left in
            // reverse order of entry.
            Code outer = (Code)Code.Enter("Shop.Cart::Checkout", "", new object[0]);
            Code user = (Code)UserCode.Enter("Shop.Cart::Price", "", new object[0]);
            Code component = (Code)JalveRel.Hook.BreakDown.Component.Enter("Shop.Db::Query", "", new object[0]);
            // The sleep gives the component measurable time; its metric values begin with 1, its
            // single call.
            System.Threading.Thread.Sleep(5);
            component.Leave((object)null);
            // Price leaves with an exception, whose message "price failed" shows up in the upload.
            user.Leave(new InvalidOperationException("price failed"));
            // The service client hook reads TypeName and MethodName from an anonymous object; the
            // assembly after the comma is dropped, giving Service/Shop.Remote/Pay.
            Code service = (Code)WebServiceClient.Enter("System.Web.Services.Protocols.SoapHttpClientProtocol::Invoke", "", new object[] { null, new { TypeName = "Shop.Remote, Shop", MethodName = "Pay" } });
            System.Threading.Thread.Sleep(2);
            service.Leave((object)null);
            Code soap = (Code)SOAPClient.Enter("System.Web.Services.Protocols.SoapHttpClientProtocol::InvokeAsync", "", new object[] { new OrdersService(), "Get", null, null });
            soap.Leave((object)null);
            outer.Leave((object)null);
            string upload = Upload(action);
            // Hooked methods become DotNet/Type/Method metrics whose parent is the transaction,
            // whichever hook timed them.
            Assert.Contains("{\"name\":\"DotNet/Shop.Db/Query\",\"parent\":\"WebAction/URI/breakdown-test\"},[1,", upload);
            Assert.Contains("{\"name\":\"Service/Shop.Remote/Pay\",\"parent\":\"WebAction/URI/breakdown-test\"}", upload);
            Assert.Contains("{\"name\":\"DotNet/Shop.Cart/Checkout\",\"parent\":\"WebAction/URI/breakdown-test\"}", upload);
            Assert.Contains("\"type\":\"actionTraceData\"", upload);
            Assert.Contains("Shop.Cart::Price", upload);
            Assert.Contains("price failed", upload);
        }

        [Fact]
        public void BackgroundJobsOpenNameAndFinishTransactions()
        {
            Background();
            IJobDetail job = JobBuilder.Create<DailyJob>().WithIdentity("daily").Build();
            IOperableTrigger trigger = (IOperableTrigger)TriggerBuilder.Create().StartNow().Build();
            TriggerFiredBundle bundle = new TriggerFiredBundle(job, trigger, null, false, DateTimeOffset.UtcNow, null, null, null);
            JobRunShell shell = new JobRunShell(null, bundle);
            // JobRunShell is built by hand, so its private jec field is set by reflection to an
            // execution context holding a DailyJob for the hook to read.
            typeof(JobRunShell).GetField("jec", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(shell, new JobExecutionContextImpl(null, bundle, new DailyJob()));
            // Entering the Quartz hook opens a transaction on this thread, named Quartz plus the
            // job's full class name.
            var quartz = (JalveRel.Hook.App.Quartz)JalveRel.Hook.App.Quartz.Enter("Quartz.Core.JobRunShell::Run", "", new object[] { shell });
            TAction action = TAction.GetContextAction();
            Assert.Equal("WebAction/Quartz/JalveRel.Tests.DailyJob", action.ActionName);
            // The recorded message is that of the inner exception, "job failed" plus a trailing
            // space, not the wrapper's; Leave also ends the transaction and clears the thread's
            // context.
            quartz.Leave(new System.Reflection.TargetInvocationException(new InvalidOperationException("job failed")));
            Assert.Null(TAction.GetContextAction());
            Assert.Equal("job failed ", action.Error.Message);

            // With no arguments the receiver hook opens a transaction named Background until a
            // handler is known.
            var bus = (JalveRel.Hook.App.NServiceBus)JalveRel.Hook.App.NServiceBus.Enter("NServiceBus.Unicast.Transport.TransportReceiver::ProcessMessage", "", new object[0]);
            action = TAction.GetContextAction();
            Assert.Equal("WebAction/NServiceBus/Background", action.ActionName);
            // The handler hook renames the transaction after the message argument's full type
            // name.
            var handler = (JalveRel.Hook.BreakDown.NServiceBus)JalveRel.Hook.BreakDown.NServiceBus.Enter("NServiceBus.Unicast.HandlerInvocationCache::Invoke", "", new object[] { new OrderPlaced() });
            Assert.Equal("WebAction/NServiceBus/JalveRel.Tests.OrderPlaced", action.ActionName);
            // A second handler Enter returns null while the first handler is still open.
            Assert.Null(JalveRel.Hook.BreakDown.NServiceBus.Enter("NServiceBus.Unicast.HandlerInvocationCache::Invoke", "", new object[] { new OrderPlaced() }));
            System.Threading.Thread.Sleep(3);
            handler.Leave((object)null);
            bus.Leave((object)null);
            Assert.Null(TAction.GetContextAction());
            // The handler is timed as Handler/Invoke under the renamed transaction; Upload still
            // works on the action after the hook has taken it off the thread.
            Assert.Contains("{\"name\":\"Handler/Invoke\",\"parent\":\"WebAction/NServiceBus/JalveRel.Tests.OrderPlaced\"}", Upload(action));
        }

        [Fact]
        public void RemotingDispatchOpensATransactionAndRecordsAReturnedException()
        {
            Background();
            // Registers RemoteOrders at orders.rem so the message below, addressed to /orders.rem,
            // refers to a registered type.
            System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteOrders), "orders.rem", System.Runtime.Remoting.WellKnownObjectMode.Singleton);
            // The call is built from headers: URI, method name, the type's assembly-qualified
            // name, the signature and the argument 1; the transaction is named from the type's
            // full name and Get, and its level is left Frozen.
            MethodCall call = new MethodCall(new[] { new Header("__Uri", "/orders.rem"), new Header("__MethodName", "Get"), new Header("__TypeName", typeof(RemoteOrders).AssemblyQualifiedName), new Header("__MethodSignature", new[] { typeof(int) }), new Header("__Args", new object[] { 1 }) });
            var service = (RemotingService)RemotingService.Enter("System.Runtime.Remoting.Channels.ChannelServices::DispatchMessage", "", new object[] { null, call, null });
            TAction action = TAction.GetContextAction();
            Assert.Equal("WebAction/JalveRel.Tests.RemoteOrders/Get", action.ActionName);
            Assert.Equal(TAction.NameLevel.Frozen, action.NamingLevel);
            // The callback receives a ReturnMessage carrying an exception, which becomes the
            // transaction's error, its message again ending in a space.
            RemotingMessage.Enter("System.Runtime.Remoting.Channels.ServerChannelSinkStack::ServerCallback", "", new object[] { new ReturnMessage(new InvalidOperationException("remote failed"), call), call });
            service.Leave((object)null);
            Assert.Null(TAction.GetContextAction());
            Assert.Equal("remote failed ", action.Error.Message);
        }

        [Fact]
        public void DebugHooksWriteWhatTheyReadToTheLog()
        {
            // Loger writes the method and its signature text on entry, plus Invoker's MethodName
            // property, where the nested class shows with a + separator; Leave writes a matching
            // line.
            var loger = (Loger)Loger.Enter("Shop.Cart::Buy", "(int)", new object[] { new OrdersService(), new Invoker() });
            loger.Leave((object)null);
            // PrintStack writes the current stack after the method name, opening a JSON array.
            PrintStack.Enter("Shop.Cart::Buy", "", new object[0]);
            string log = Log;
            Assert.Contains("Loger Enter Shop.Cart::Buy (int)", log);
            Assert.Contains("property JalveRel.Tests.FrameworkTests+Invoker.MethodName = Get", log);
            Assert.Contains("Loger Leave Shop.Cart::Buy", log);
            Assert.Contains("PrintStack Current Stack: Shop.Cart::Buy [\"", log);
        }
    }
}
