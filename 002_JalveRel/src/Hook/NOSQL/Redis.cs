/*
 * Times Redis client calls as NOSQL functions within the thread's current action, keeping the
 * client object from the first argument. The hooked method name decides where connection details
 * come from. For RedisNativeClient methods the client's Host, Port and Db are read; for
 * RedisDatabase methods only its Database is read. Either Leave overload reports host, database,
 * operation and elapsed ticks, and sets the metric name. It then attaches any exception when error
 * collection is on and ends the function.
 */
using System;

using JalveRel.Tool;
using JalveRel.Metric;

namespace JalveRel.Hook.NOSQL
{
    public class Redis
    {
        Function func;
        /// <summary>
        /// Instance the hooked call ran on, read by reflection in DoLeave.
        /// </summary>
        object client;

        public void Init(TAction action, string methodName, object obj)
        {
            func = new Function(Constant.FunctionType.NOSQL);
            func.MethodName = methodName;
            action.FunctionEnter(func);
            client = obj;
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
                        // A parent that is already NOSQL means an outer client call is being
                        // timed, so this nested call is not counted again.
                        if (null != parent && parent.FunctionType != Constant.FunctionType.NOSQL)
                        {
                            Redis redis = new Redis();
                            redis.Init(action, methodName, args[0]);
                            return redis;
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
                    string host = string.Format("{0}:{0}", "Unknown");
                    string db = "Unknown";
                    string operation;

                    // The match is on the type part of methodName before "::". Names matching
                    // neither branch keep both defaults.
                    if (func.MethodName.Contains(".RedisNativeClient::"))
                    {
                        object name = Tool.Reflection.GetProperty(client, "Host");
                        if (null != name)
                        {
                            object port = Tool.Reflection.GetProperty(client, "Port");
                            // A missing port still yields a host, such as "cache1:Unknown". Db is
                            // read only when Host was found.
                            host = string.Format("{0}:{1}", name.ToString(), port == null ? "Unknown" : port.ToString());
                            port = Tool.Reflection.GetProperty(client, "Db");
                            if (null != port)
                            {
                                db = port.ToString();
                            }
                        }
                    }
                    else if (func.MethodName.Contains(".RedisDatabase::"))
                    {
                        // Only the database is known on this path; the host stays
                        // "Unknown:Unknown".
                        object name = Tool.Reflection.GetProperty(client, "Database");
                        if (null != name)
                        {
                            db = name.ToString();
                        }
                    }

                    operation = Tool.Strings.GetFunctionName(func.MethodName);
                    action.SetRedis(host, db, operation, JalveRel.Tool.Time.DiffTicks(func.StartTicks));
                    func.MetricName = JalveRel.Metric.NoSql.MetricName(JalveRel.Metric.NoSql.DbType.Redis, host, db, String.Empty, operation);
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
