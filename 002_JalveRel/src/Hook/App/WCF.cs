/*
 * Traces WCF service operations as agent transactions, for both IIS-hosted and self-hosted
 * services. WcfSync wraps a synchronous call: Enter either joins the transaction tied to the IIS
 * HttpContext and times the call as a function, or makes its own transaction under a null
 * HttpContext. Its Leave ends only a transaction it made itself. WcfAsync does the same setup when
 * an asynchronous call begins but always returns null, and WcfReply finishes that transaction at
 * reply time unless the IIS request still holds one. Private WCF fields and properties are reached
 * by reflection, and trace data is returned in the X_JALVEREL_DATA response header.
 */
using System;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web;

namespace JalveRel.Hook.App
{
    /// <summary>
    /// Ends the asynchronous WCF transaction that WcfAsync made at reply time and hands trace data
    /// back in a response header.
    /// </summary>
    public class WcfReply
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                //WCF when hosted in IIS, the request handler still is System.Web.HttpApplication,
                //which ends the request's transaction; one WcfAsync made for lack of it ends here
                var requestContext = OperationContext.Current.RequestContext;
                if (requestContext.GetType().ToString() == "System.ServiceModel.Activation.HostedHttpContext")
                {
                    // The `as` cast gives null when the value is not an HttpApplication, and the
                    // reply path then continues.
                    var httpApp = Tool.Reflection.GetProperty(Tool.Reflection.GetField(requestContext, "result"), "Application") as HttpApplication;
                    if (httpApp != null && Metric.TAction.GetContextAction(httpApp.Context) != null)
                        return null;
                }

                // This is the slot where WcfAsync stores its transaction, either a new one or the
                // IIS one it registers again; if the slot is empty, nothing is finished.
                var mTAction = Metric.TAction.GetContextAction((HttpContext)null);
                if (mTAction != null)
                {
                    if (Tool.Notify.DebugEnabled == true)
                    {
                        Tool.Notify.Debug(String.Format("EndAsyncWCF:{0}", mTAction.ActionName));
                    }
                    mTAction.Server = Tool.Time.DiffTicks(mTAction.StartTicks);
                    // Trace data is written back only when TransactionParent is non-empty; an
                    // empty getTransactionData result adds no header.
                    if (!String.IsNullOrEmpty(mTAction.TransactionParent))
                    {
                        var txdata = mTAction.getTransactionData();
                        if (!String.IsNullOrEmpty(txdata))
                        {
                            // Response headers are reached through the private listenerContext
                            // field, its Response property and that object's m_WebHeaders field;
                            // if this does not yield a WebHeaderCollection, the header is skipped.
                            var whc =
                                Tool.Reflection.GetField(
                                    Tool.Reflection.GetProperty(
                                        Tool.Reflection.GetField(OperationContext.Current.RequestContext, "listenerContext"),
                                        "Response"), "m_WebHeaders") as
                                WebHeaderCollection;
                            if (whc != null)
                            {
                                whc.Add(Tool.Constant.X_JALVEREL_DATA, txdata);
                                if (Tool.Notify.DebugEnabled)
                                {
                                    Tool.Notify.Debug(string.Format("set response header: {0}={1} ", Tool.Constant.X_JALVEREL_DATA, txdata));
                                }
                            }
                        }
                    }
                    // Finish follows the timing and header steps; the metric is then queued and
                    // the null-HttpContext slot is cleared last.
                    mTAction.Finish();
                    mTAction.addMetricToQueue();
                    Metric.TAction.ClearContextAction((HttpContext)null);
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }

            return null;
        }

        public void Leave(Object returnValue)
        {
        }

        public void Leave(System.Exception exception)
        {
        }
    }

    public class WcfAsync
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                var requestContext = OperationContext.Current.RequestContext;
                if (args != null && args.Length >= 2)
                {
                    // The short type name of args[1] becomes part of the transaction name, and an
                    // instance of type SharedListenerProxy is not traced.
                    var instanceType = args[1].GetType().Name;
                    if (instanceType.Equals("SharedListenerProxy"))
                        return null;

                    if (Tool.Strings.GetAgentEnabled() == false)
                    {
                        return null;
                    }

                    var app = IO.Agent.Instance.GetApplication(Tool.Strings.GetAppName());
                    if (app.Config.agent_enabled)
                    {
                        // args[0] must expose a BeginMethod property that is a MethodInfo; without
                        // one, no transaction is touched.
                        var methodInfo = Tool.Reflection.GetProperty(args[0], "BeginMethod") as MethodInfo;
                        if (methodInfo != null)
                        {
                            Metric.TAction mTAction = null;
                            bool hostedIIS = false;
                            var httpApp = Tool.Reflection.GetProperty(Tool.Reflection.GetField(requestContext, "result"), "Application");
                            // A non-null Application marks the request as IIS-hosted; its
                            // transaction is also stored under the null HttpContext so that
                            // WcfReply can find it.
                            if (httpApp != null)
                            {
                                hostedIIS = true;
                                mTAction = Metric.TAction.GetContextAction((httpApp as HttpApplication).Context);
                                if (mTAction != null)
                                {
                                    Metric.TAction.SetContextAction(null, mTAction);
                                }
                            }
                            if (mTAction == null)
                            {
                                // Self-hosted, or IIS with no transaction yet: a new transaction
                                // is made under the null HttpContext, and the request headers are
                                // added as custom parameters and cross-application data.
                                mTAction = Metric.TAction.CreateContextAction((HttpContext)null, app);
                                var request = Tool.Reflection.GetField(Tool.Reflection.GetProperty(Tool.Reflection.GetField(requestContext, "listenerContext"), "Request"), "m_WebHeaders") as System.Net.WebHeaderCollection;
                                if (request != null)
                                {
                                    mTAction.CustomParams.Add(request);
                                    mTAction.setCrossAppHeader(request);
                                }
                            }
                            if (mTAction != null)
                            {
                                // The name is set only below ByFrame and then raised to ByFrame,
                                // so hooks that test the same bound leave it alone. Example:
                                // instance type OrderService with BeginMethod BeginSubmit gives
                                // WCF/OrderService%2FSubmit, where %2F is an encoded slash.
                                if (mTAction.NamingLevel < Metric.TAction.NameLevel.ByFrame)
                                {
                                    var mName = methodInfo.Name.StartsWith("Begin") ? methodInfo.Name.Substring(5) : methodInfo.Name;
                                    mTAction.ActionName = String.Format("WCF/{0}%2F{1}", instanceType, mName);
                                    mTAction.NamingLevel = Metric.TAction.NameLevel.ByFrame;
                                }

                                if (Tool.Notify.DebugEnabled)
                                {
                                    Tool.Notify.Debug($"BeginAsyncWCF:{mTAction.ActionName}, hosted in IIS: {hostedIIS}");
                                }

                                // Action and MessageId are added as custom parameters; a failure
                                // while reading the message headers is swallowed and tracing
                                // continues.
                                var message = requestContext.RequestMessage;
                                if (message != null)
                                {
                                    try
                                    {
                                        var headers = message.Headers;
                                        if (headers != null)
                                        {
                                            if (headers.Action != null)
                                                mTAction.CustomParams.Add("Action", headers.Action);

                                            if (headers.MessageId != null)
                                                mTAction.CustomParams.Add("MessageId", headers.MessageId.ToString());
                                        }
                                    }
                                    catch
                                    {
                                        // ignored
                                    }
                                }

                                // args[2] holds the call's argument array. Each element is
                                // recorded as wcf param[i], and null is written as the text null;
                                // for example, arguments (5, null) give param[0]=5 and
                                // param[1]=null.
                                if (mTAction.Config.capture_params && args.Length >= 3)
                                {
                                    var p = args[2] as object[];
                                    if (p != null)
                                    {
                                        for (var i = 0; i < p.Length; i++)
                                        {
                                            if (p[i] != null)
                                            {
                                                mTAction.AddHttpParam("wcf", "param[" + i + "]", p[i].ToString());
                                            }
                                            else
                                            {
                                                mTAction.AddHttpParam("wcf", "param[" + i + "]", "null");
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }

            // Every path returns null, so this hook keeps no instance; WcfReply ends the
            // transaction.
            return null;
        }

        public void Leave(Object returnValue)
        {
        }

        public void Leave(System.Exception exception)
        {
        }
    }

    /// <summary>
    /// Times a synchronous WCF operation and, when it made the transaction itself, ends the whole
    /// transaction on leave; the instance carries the state between Enter and Leave.
    /// </summary>
    public class WcfSync
    {
        /// <summary>
        /// The transaction this call belongs to, passed from Enter to LeaveWcf.
        /// </summary>
        private Metric.TAction action;
        /// <summary>
        /// True when the call joined the IIS request's transaction; LeaveWcf then closes only the
        /// function and leaves the transaction in place.
        /// </summary>
        private bool hostedIIS;
        /// <summary>
        /// Function that times the call inside a joined IIS transaction; it is null when this hook
        /// made the transaction itself.
        /// </summary>
        private Metric.Function func;

        public WcfSync(Metric.TAction action, bool hostedIIS, Metric.Function func)
        {
            this.action = action;
            this.hostedIIS = hostedIIS;
            this.func = func;
        }

        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                var requestContext = OperationContext.Current.RequestContext;
                if (args != null && args.Length >= 2)
                {
                    if (Tool.Strings.GetAgentEnabled() == false)
                        return null;

                    var instanceType = args[1].GetType().Name;
                    var app = IO.Agent.Instance.GetApplication(Tool.Strings.GetAppName());
                    if (app.Config.agent_enabled)
                    {
                        var methodName1 = Tool.Reflection.GetProperty(args[0], "MethodName") as string;
                        if (methodName1 != null)
                        {
                            Metric.TAction mTAction = null;
                            var hostedIIS = false;
                            Metric.Function func = null;
                            // The request context's ToString result is matched against full type
                            // names, here and again in LeaveWcf.
                            var rcName = requestContext.ToString();
                            if ("System.ServiceModel.Activation.HostedHttpContext".Equals(rcName))
                            {
                                hostedIIS = true;
                                var httpApp = Tool.Reflection.GetProperty(Tool.Reflection.GetField(requestContext, "result"), "Application");
                                if (httpApp != null)
                                {
                                    mTAction = Metric.TAction.GetContextAction((httpApp as HttpApplication).Context);
                                    if (mTAction != null)
                                    {
                                        Metric.TAction.SetContextAction(null, mTAction);
                                        // The call is timed as a Code function named Type::Method,
                                        // for example OrderService::Submit, inside the IIS
                                        // transaction.
                                        func = new Metric.Function(Tool.Constant.FunctionType.Code);
                                        func.MethodName = String.Format("{0}::{1}", instanceType, methodName1);
                                        mTAction.FunctionEnter(func);
                                    }
                                }
                            }
                            if (mTAction == null)
                            {
                                // A transaction made here is this hook's own, so Leave ends it.
                                hostedIIS = false;
                                mTAction = Metric.TAction.CreateContextAction((HttpContext)null, app);
                                System.Net.WebHeaderCollection request = null;
                                // Each of the two known request context types has its own private
                                // field chain to the request headers; for any other type, request
                                // stays null and no header data is added.
                                switch (rcName)
                                {
                                    case "System.ServiceModel.Security.SecuritySessionServerSettings+SecuritySessionRequestContext":
                                        request = Tool.Reflection.GetField(Tool.Reflection.GetProperty(Tool.Reflection.GetField(Tool.Reflection.GetField(requestContext, "requestContext"), "listenerContext"), "Request"), "m_WebHeaders") as System.Net.WebHeaderCollection;
                                        break;
                                    case "System.ServiceModel.Channels.HttpRequestContext+ListenerHttpContext":
                                        request = Tool.Reflection.GetField(Tool.Reflection.GetProperty(Tool.Reflection.GetField(requestContext, "listenerContext"), "Request"), "m_WebHeaders") as System.Net.WebHeaderCollection;
                                        break;
                                }
                                if (request != null)
                                {
                                    mTAction.CustomParams.Add(request);
                                    mTAction.setCrossAppHeader(request);
                                }
                            }

                            // The naming rule matches WcfAsync, but methodName1 is used unchanged,
                            // with no Begin prefix removed: for example WCF/OrderService%2FSubmit.
                            if (mTAction.NamingLevel < Metric.TAction.NameLevel.ByFrame)
                            {
                                mTAction.ActionName = String.Format("WCF/{0}%2F{1}", instanceType, methodName1);
                                mTAction.NamingLevel = Metric.TAction.NameLevel.ByFrame;
                            }

                            if (Tool.Notify.DebugEnabled)
                            {
                                Tool.Notify.Debug($"BeginSyncWCF: {mTAction.ActionName}, hosted in IIS: {hostedIIS}");
                            }

                            var message = requestContext.RequestMessage;
                            if (message != null)
                            {
                                try
                                {
                                    var headers = message.Headers;
                                    if (headers != null)
                                    {
                                        if (headers.Action != null)
                                            mTAction.CustomParams.Add("Action", headers.Action);

                                        if (headers.MessageId != null)
                                            mTAction.CustomParams.Add("MessageId", headers.MessageId.ToString());
                                    }
                                }
                                catch
                                {
                                    // ignored
                                }
                            }

                            if (mTAction.Config.capture_params && args.Length >= 3)
                            {
                                var p = args[2] as object[];
                                if (p != null)
                                {
                                    for (var i = 0; i < p.Length; i++)
                                    {
                                        if (p[i] != null)
                                        {
                                            mTAction.AddHttpParam("wcf", "param[" + i + "]", p[i].ToString());
                                        }
                                        else
                                        {
                                            mTAction.AddHttpParam("wcf", "param[" + i + "]", "null");
                                        }
                                    }
                                }
                            }

                            // The instance carries the transaction, the hosting flag and the
                            // function to LeaveWcf.
                            return new WcfSync(mTAction, hostedIIS, func);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }

            return null;
        }

        private void LeaveWcf(System.Exception exception)
        {
            try
            {
                if (action != null)
                {
                    // The first error wins. After one TargetInvocationException is unwrapped, the
                    // error is recorded on the function, when there is one, and on the
                    // transaction.
                    if (exception != null && action.Error == null && action.Config.error_collector_enabled)
                    {
                        if (exception is TargetInvocationException && exception.InnerException != null)
                        {
                            exception = exception.InnerException;
                        }

                        if (func != null)
                        {
                            func.Exception = action.GetUniqueException(exception, "", false);
                        }
                        action.SetError(exception, "");
                    }

                    if (func != null)
                    {
                        // In the joined IIS case, the function is closed here and nothing more is
                        // done.
                        action.FunctionLeave(func);
                    }

                    if (Tool.Notify.DebugEnabled)
                    {
                        Tool.Notify.Debug($"EndSyncWCF:{action.ActionName}");
                    }

                    // Only a transaction this hook created is finished here; an IIS transaction is
                    // left in place.
                    if (hostedIIS == false)
                    {
                        action.Server = Tool.Time.DiffTicks(action.StartTicks);
                        if (!String.IsNullOrEmpty(action.TransactionParent))
                        {
                            var txdata = action.getTransactionData();
                            if (!String.IsNullOrEmpty(txdata))
                            {
                                // The response headers are found with the same type-name switch as
                                // in Enter, following Response instead of Request.
                                var requestContext = OperationContext.Current.RequestContext;
                                var rcName = requestContext.ToString();
                                System.Net.WebHeaderCollection response = null;
                                switch (rcName)
                                {
                                    case "System.ServiceModel.Security.SecuritySessionServerSettings+SecuritySessionRequestContext":
                                        response = Tool.Reflection.GetField(Tool.Reflection.GetProperty(Tool.Reflection.GetField(Tool.Reflection.GetField(requestContext, "requestContext"), "listenerContext"), "Response"), "m_WebHeaders") as System.Net.WebHeaderCollection;
                                        break;
                                    case "System.ServiceModel.Channels.HttpRequestContext+ListenerHttpContext":
                                        response = Tool.Reflection.GetField(Tool.Reflection.GetProperty(Tool.Reflection.GetField(requestContext, "listenerContext"), "Response"), "m_WebHeaders") as System.Net.WebHeaderCollection;
                                        break;
                                }
                                if (response != null)
                                {
                                    response.Add(Tool.Constant.X_JALVEREL_DATA, txdata);
                                    if (Tool.Notify.DebugEnabled)
                                    {
                                        Tool.Notify.Debug(string.Format("set response header: {0}={1} ",
                                                                        Tool.Constant.X_JALVEREL_DATA, txdata));
                                    }
                                }
                            }
                        }

                        // As in WcfReply, the transaction is finished, its metric queued and the
                        // null-HttpContext slot cleared.
                        action.Finish();
                        action.addMetricToQueue();
                        Metric.TAction.ClearContextAction((HttpContext)null);
                    }
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }
        }

        public void Leave(Object returnValue)
        {
            LeaveWcf(null);
        }

        public void Leave(System.Exception exception)
        {
            LeaveWcf(exception);
        }

    }
}
