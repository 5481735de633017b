/*
 * Hooks built on Code that time calls made inside the current context transaction.
 * WebServiceClient, UserCode and SOAPClient take names from the call and reuse Code's Init and
 * Leave path. ExecuteStep times ASP.NET pipeline event handlers with its own Init. NServiceBus
 * renames and freezes the transaction by message type and times the handler as a component. Each
 * Enter returns null when there is no context transaction or the arguments lack what it reads.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel.Channels;
using System.Web;

namespace JalveRel.Hook.BreakDown
{
    public class WebServiceClient : Code
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                if (args != null && args.Length >= 2)
                {
                    var action = Metric.TAction.GetContextAction();
                    if (action != null)
                    {
                        // args[1] must expose string TypeName and MethodName properties.
                        var x = args[1];
                        var type = Tool.Reflection.GetProperty(x, "TypeName");
                        if (type != null)
                        {
                            var method = Tool.Reflection.GetProperty(x, "MethodName");
                            var typestr = type as string;
                            var methodstr = method as string;
                            if (methodstr != null && typestr != null)
                            {
                                // Only the part before the first comma is kept. For example,
                                // "Ns.Svc, MyAsm" with method "Get" gives method name Ns.Svc::Get
                                // and metric Service/Ns.Svc/Get; a comma at position 0 is not cut.
                                var altn = typestr.IndexOf(',');
                                if (altn > 0)
                                {
                                    typestr = typestr.Substring(0, altn);
                                }
                                var client = new WebServiceClient();
                                client.Init(action, string.Format("{0}::{1}", typestr, methodstr),
                                            string.Format("Service/{0}/{1}", typestr, methodstr));
                                return client;
                            }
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
    }

    public class UserCode : Code
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                var action = Metric.TAction.GetContextAction();
                if (action != null)
                {
                    // The same as Code.Enter, except that the returned instance is a UserCode.
                    var client = new UserCode();
                    client.Init(action, methodName, null);
                    return client;
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }

            return null;
        }
    }

    public class ExecuteStep : Code
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                // Exactly three arguments are required. args[1] is checked first for a synchronous
                // Handler and, failing that, for an asynchronous _beginHandler.
                if (args != null && args.Length == 3)
                {
                    var action = Metric.TAction.GetContextAction();
                    if (action != null)
                    {
                        var d = Tool.Reflection.GetProperty(args[1], "Handler") as EventHandler;

                        if (d != null)
                        {
                            // The declaring type's full name serves as methodName, and the handler
                            // method's name becomes the last part of the metric.
                            var methodName1 = d.Method.DeclaringType.FullName;

                            // Handlers declared in this agent's own "JalveRel." namespace are
                            // skipped so the agent does not time itself.
                            if (!methodName1.StartsWith("JalveRel."))
                            {
                                var client = new ExecuteStep();
                                // For example, type My.Global with handler OnBegin gives metric
                                // DotNet/My.Global/OnBegin and method My.Global::OnBegin, as a
                                // Module function.
                                client.Init(action, methodName1, d.Method.Name);
                                return client;
                            }
                            return null;
                        }

                        var b = Tool.Reflection.GetField(args[1], "_beginHandler") as BeginEventHandler;

                        if (b != null)
                        {
                            var methodName2 = b.Method.DeclaringType.FullName;
                            if (!methodName2.StartsWith("JalveRel."))
                            {
                                // For an asynchronous begin handler a function is entered, but no
                                // instance is returned, so Enter still returns null.
                                InitAsyn(action, methodName2, b.Method.Name);
                            }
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

        /// <summary>
        /// This hides Code.Init, so a call through an ExecuteStep reference makes a Module
        /// function; Leave still comes from Code and closes func.
        /// </summary>
        public void Init(Metric.TAction action, string methodName, string metricName)
        {
            func = new Metric.Function(Tool.Constant.FunctionType.Module);
            func.MetricName = string.Format("DotNet/{0}/{1}", methodName, metricName);
            func.MethodName = string.Format("{0}::{1}", methodName, metricName);
            action.FunctionEnter(func);
        }

        private static void InitAsyn(Metric.TAction action, string methodName, string metricName)
        {
            var func = new Metric.Function(Tool.Constant.FunctionType.Module);
            func.MetricName = string.Format("DotNet/{0}/{1}", methodName, metricName);
            func.MethodName = string.Format("{0}::{1}", methodName, metricName);
            action.FunctionEnter(func);
        }
    }

    public class SOAPClient : Code
    {
        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                if (args != null && args.Length >= 3)
                {
                    var typex = args[0].GetType();
                    var mname = args[1] as string;

                    // More than three arguments marks an asynchronous call, so a method such as
                    // GetUser is recorded as GetUserAsync.
                    if (args.Length > 3)
                    {
                        mname += "Async";
                    }

                    var action = Metric.TAction.GetContextAction();
                    if (action != null)
                    {
                        var client = new SOAPClient();
                        // The metric is SoapHttpClient/<full proxy type name>/<method>, and the
                        // hooked methodName becomes the method name.
                        client.Init(action, methodName, string.Format("SoapHttpClient/{0}/{1}", typex.FullName, mname));
                        return client;
                    }
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }

            return null;
        }
    }

    /// <summary>
    /// Not derived from Code: it keeps its own func and leave path, which unwraps any inner
    /// exception.
    /// </summary>
    public class NServiceBus
    {
        private Metric.Function func;

        public void Init(Metric.TAction action, string methodName, string metricName)
        {
            func = new Metric.Function(Tool.Constant.FunctionType.Component);
            func.MetricName = metricName;
            func.MethodName = methodName;
            action.FunctionEnter(func);
        }

        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                if (args != null && args.Length >= 1)
                {
                    var reqMsg = args[0];
                    if (reqMsg == null)
                    {
                        return null;
                    }

                    var action = Metric.TAction.GetContextAction();
                    if (action != null)
                    {
                        // The transaction is renamed only below Frozen and then frozen, so only
                        // the first such handler in a transaction is timed. For example, message
                        // type Shop.OrderPlaced gives NServiceBus/Shop.OrderPlaced.
                        if (action.NamingLevel < Metric.TAction.NameLevel.Frozen)
                        {
                            action.ActionName = string.Format("NServiceBus/{0}", reqMsg.GetType());
                            action.NamingLevel = Metric.TAction.NameLevel.Frozen;

                            var client = new NServiceBus();
                            client.Init(action, methodName, "Handler/Invoke");
                            return client;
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

        private void _Leave(Exception exception)
        {
            try
            {
                var action = Metric.TAction.GetContextAction();
                if (action != null)
                {
                    if (exception != null && action.Config.error_collector_enabled)
                    {
                        if (exception.InnerException != null)
                        {
                            exception = exception.InnerException;
                        }

                        // Only the function gets the exception; the transaction's error is not
                        // set.
                        func.Exception = action.GetUniqueException(exception, "", false);
                    }
                    action.FunctionLeave(func);
                }
            }
            catch (Exception ex)
            {
                Tool.Notify.Error(ex.ToString());
            }
        }

        public void Leave(Object returnValue)
        {
            _Leave(null);
        }

        public void Leave(System.Exception exception)
        {
            _Leave(exception);
        }
    }
}
