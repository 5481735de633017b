/*
 * Base hook that times a method call as a Metric.Function inside the transaction held in the
 * current context. Enter creates a function only when a context transaction exists, and Init
 * registers it with FunctionEnter. The Leave overloads look the context transaction up again and
 * close the function with FunctionLeave, first attaching an exception when error collection is on.
 * Subclasses reuse this path through the protected func field.
 */
using System;

namespace JalveRel.Hook.BreakDown
{
    /// <summary>
    /// 用户定义的代码，
    /// 截获的代码，
    /// </summary>
    public class Code
    {
        protected Metric.Function func;

        public void Init(Metric.TAction action, string methodName, string metricName)
        {
            if (metricName == null)
            {
                func = new Metric.Function(Tool.Constant.FunctionType.Code);
                // With no metric name, the function is of type Code and its metric comes from the
                // method name: for example, "Ns.Cls::Run" gives "DotNet/Ns.Cls/Run". A given
                // metric name makes it a Component instead.
                func.MetricName = string.Format("DotNet/{0}", methodName.Replace("::", "/"));
            }
            else
            {
                func = new Metric.Function(Tool.Constant.FunctionType.Component);
                func.MetricName = metricName;
            }
            func.MethodName = methodName;
            action.FunctionEnter(func);
        }

        public static object Enter(string methodName, string signature, object[] args)
        {
            try
            {
                var action = Metric.TAction.GetContextAction();
                if (action != null)
                {
                    var client = new Code();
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

        private void DoLeave(Exception exception)
        {
            try
            {
                var action = Metric.TAction.GetContextAction();
                if (action != null)
                {
                    if (exception != null && action.Config.error_collector_enabled)
                    {
                        // The exception goes only onto the function; the transaction's own error
                        // is not set here.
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
            DoLeave(null);
        }

        public void Leave(System.Exception exception)
        {
            DoLeave(exception);
        }
    }
}
