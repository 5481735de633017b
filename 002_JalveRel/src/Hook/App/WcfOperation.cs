/*
 * Starts and ends a monitored action around a WCF operation call. Enter skips calls whose args[1]
 * type is SharedListenerProxy, and calls made while the agent or the application config is
 * disabled. It reads the operation name by reflection from args[0]: BeginMethod.Name when five
 * args are passed, MethodName otherwise. In the five-argument case it flags the outer page action
 * ignored, then creates a context action named after the args[1] type and that operation. The
 * returned Wcf has no state; its Leave overloads run LeaveWcf, which finds the action again
 * through the current context, records any exception, sets server time, finishes, queues and
 * clears it.
 */
using System;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using JalveRel.Metric;
using JalveRel.Tool;
namespace JalveRel.Hook.App
{  
    public class Wcf
    {
        #region wrapped
#pragma warning disable 1591
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                if (args != null && args.Length >= 1)
                {
                    // The runtime type name of args[1] is the service part of both the URI and the
                    // action name.
                    string interfaceName = args[1].GetType().Name;
                    if (interfaceName.Equals("SharedListenerProxy"))
                    {
                        return null;
                    }
                    if (!Strings.GetAgentEnabled())
                    {
                        return null;
                    }
                    IO.Application app = IO.Agent.Instance.GetApplication(Strings.GetAppName());
                    if (!app.Config.agent_enabled)
                    {
                        return null;
                    }
                    // With five args BeginMethod yields a method object whose Name is used; with
                    // any other count the MethodName value itself is turned into text by ToString
                    // below.
                    object beginMethod = Reflection.GetProperty(args[0], args.Length == 5 ? "BeginMethod" : "MethodName");
                    if (beginMethod != null)
                    {
                        if (args.Length == 5)
                        {
                            beginMethod = Reflection.GetProperty(beginMethod, "Name");
                            // This runs before the action is created, so if IgnoreOuterAction
                            // throws, the catch below logs it and no WCF action exists for this
                            // call.
                            IgnoreOuterAction(args[4]);
                        }

                        Metric.TAction action = Metric.TAction.CreateContextAction(app);
                        string mName = beginMethod.ToString();
                        // Example: an args[1] of type OrderProxy and method GetOrder give URI
                        // "OrderProxy/GetOrder" and name "WCF/OrderProxy%2FGetOrder", with the
                        // separating slash written as %2F.
                        action.URI = string.Format("{0}/{1}", interfaceName, mName);
                        action.ActionName = string.Format("WCF/{0}%2F{1}", interfaceName, mName);
                        action.NamingLevel = Metric.TAction.NameLevel.Frozen;

                        Notify.Debug(string.Format("JalverelBeginWCF:{0}", action.URI));
                        // The instance holds no state; LeaveWcf finds the action again through the
                        // current context.
                        return new Wcf();
                    }
                    Notify.Error("can not find wcf MethodName");
                }
            }
            catch (Exception ex)
            {
                Notify.Error(ex.ToString());
            }
            return null;
        }
        /// <summary>
        /// Follows the private fields state.rpc.RequestContext.result.context to the
        /// HttpApplication of the hosting request and flags that request's existing action ignored;
        /// a context of any other type makes the cast throw.
        /// </summary>
        private static void IgnoreOuterAction(object state)
        {
            // RpcAsyncResult to AsyncResult
            object result = Reflection.GetField(Reflection.GetField(Reflection.GetField(Reflection.GetField(state, "rpc"), "RequestContext"), "result"), "context");
            if (result != null)
            {
                // AsyncResult.context 属性类型为HttpApplication
                Metric.TAction action = Metric.TAction.GetContextAction(((HttpApplication)result).Context);
                if (action != null)
                {
                    action.Ignored = true;//forceName
                }
            }
        }
        private void LeaveWcf(Exception exception)
        {
            try
            {
                Metric.TAction action = Metric.TAction.GetContextAction();
                if (action != null)
                {
                    // Only the first error is kept. Nothing is recorded when there is no exception
                    // or when the error collector is off.
                    if (exception != null && action.Error == null && action.Config.error_collector_enabled)
                    {
                        // One level of TargetInvocationException is unwrapped so the exception
                        // thrown by the operation itself is reported.
                        if ((exception is TargetInvocationException) && exception.InnerException != null)
                        {
                            exception = exception.InnerException;
                        }
                        action.SetError(exception);
                    }
                    Notify.Debug(string.Format("JalverelEndWCF:{0}", action.URI));
                    // Server is set before Finish and queueing, which read it. Clearing comes last
                    // so nothing later finds the finished action through the context.
                    action.Server = JalveRel.Tool.Time.DiffTicks(action.StartTicks);
                    action.Finish();
                    action.addMetricToQueue();
                    Metric.TAction.ClearContextAction();
                }
            }
            catch(Exception ex)
            {
                Notify.Error(ex.ToString());
            }
        }
        public void Leave(object returnValue)
        {
            LeaveWcf(null);
        }
        public void Leave(Exception exception)
        {
            LeaveWcf(exception);
        }
#pragma warning restore 1591
        #endregion
    }
}
