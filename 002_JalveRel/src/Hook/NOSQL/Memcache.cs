/*
 * Times Memcache calls as NOSQL functions inside the thread's current action. Enter starts a
 * function only when an action exists and the top of its call stack is a function that is not
 * NOSQL. Either Leave overload reports the operation and elapsed ticks with a fixed unknown host,
 * and sets the metric name. It then attaches the exception when error collection is on and ends
 * the function.
 */
using System;

using JalveRel.Tool;
using JalveRel.Metric;
namespace JalveRel.Hook.NOSQL
{
    public class Memcache
    {
        Function func;

        public void Init(TAction action, string methodName)
        {
            func = new Function(Constant.FunctionType.NOSQL);
            func.MethodName = methodName;
            // Every function entered here is ended by FunctionLeave in DoLeave, so Init and
            // DoLeave run in pairs.
            action.FunctionEnter(func);
        }

        public static object Enter(string methodName, String signature, object[] args)
        {
            try
            {
                if (null != args && args.Length >= 1)
                {
                    TAction action = TAction.GetContextAction();

                    if (null != action)
                    {
                        Function parent = action.CallStackTop;
                        // Skipping when the parent is already NOSQL keeps a client method that
                        // calls other hooked client methods from being counted twice. A null
                        // parent also skips tracking.
                        if (null != parent && parent.FunctionType != Constant.FunctionType.NOSQL)
                        {
                            Memcache memcache = new Memcache();
                            memcache.Init(action, methodName);
                            return memcache;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
            return null;
        }

        private void DoLeave(Exception exception)
        {
            try
            {
                TAction action = TAction.GetContextAction();
                if (null != action)
                {
                    // Both placeholders take the same argument, giving "Unknown:Unknown".
                    string host = string.Format("{0}:{0}", "Unknown");
                    // The operation is derived from the hooked method name and used for both the
                    // action entry and the metric name.
                    string operation = Tool.Strings.GetFunctionName(func.MethodName);
                    action.SetMemcache(host, operation, JalveRel.Tool.Time.DiffTicks(func.StartTicks));
                    func.MetricName = JalveRel.Metric.NoSql.MetricName(JalveRel.Metric.NoSql.DbType.Memcached, host, String.Empty, String.Empty, operation);
                    // The exception is attached only when one was thrown and the action's config
                    // collects errors.
                    if (null != exception && action.Config.error_collector_enabled)
                    {
                        func.Exception = action.GetUniqueException(exception, "", false);
                    }
                    action.FunctionLeave(func);
                }
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
        }

        public void Leave(object returnValue)
        {
            DoLeave(null);
        }

        public void Leave(Exception exception)
        {
            DoLeave(exception);
        }
    }
}
