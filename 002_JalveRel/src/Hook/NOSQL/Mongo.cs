/*
 * Times MongoDB collection calls as NOSQL functions within the thread's current action. Enter
 * takes the collection from the first argument and uses its FullName as the table. It starts a
 * function only when the call stack's top is a function that is not NOSQL. On leave, host and
 * database name are read by reflection and reported with the operation and elapsed ticks. The
 * metric name is set, any exception is attached when error collection is on, and the function
 * ends.
 */
using System;

using JalveRel.Metric;
using JalveRel.Tool;

namespace JalveRel.Hook.NOSQL
{
    public class Mongo
    {
        Function func;
        string table;
        /// <summary>
        /// Kept so DoLeave can read server and database details after the call completes.
        /// </summary>
        object collection;

        public void Init(TAction action, string methodName, object collect)
        {
            func = new Function(Constant.FunctionType.NOSQL);
            func.MethodName = methodName;
            action.FunctionEnter(func);
            collection = collect;
            // A missing FullName leaves the table as "Unknown".
            object fn = Tool.Reflection.GetProperty(collect, "FullName");
            if (null != fn)
            {
                table = fn.ToString();
            }
            else
            {
                table = "Unknown";
            }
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
                        // timed, so this nested one is not counted again.
                        if (null != parent && parent.FunctionType != Constant.FunctionType.NOSQL)
                        {
                            Mongo mongo = new Mongo();
                            mongo.Init(action, methodName, args[0]);
                            return mongo;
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
                // Defaults kept when the reflection chain below finds nothing: host
                // "Unknown:Unknown" and database "Unknown".
                string host = string.Format("{0}:{0}", "Unknown");
                string dbName = "Unknown";
                object database = Tool.Reflection.GetProperty(collection, "Database");
                if (null != database)
                {
                    // The address is read through Database.Server.Instance.Address.
                    object address = Tool.Reflection.GetProperty(Tool.Reflection.GetProperty(Tool.Reflection.GetProperty(database, "Server"), "Instance"), "Address");

                    // The database name is taken only when an address was found, so a missing
                    // address keeps both defaults.
                    if (null != address)
                    {
                        object name = Tool.Reflection.GetProperty(database, "Name");
                        if (null != name)
                        {
                            dbName = name.ToString();
                        }
                        host = address.ToString();
                    }
                }

                TAction action = TAction.GetContextAction();
                if (null != action)
                {
                    string operation = Tool.Strings.GetFunctionName(func.MethodName);
                    action.SetMongo(host, dbName, table, operation, JalveRel.Tool.Time.DiffTicks(func.StartTicks));
                    func.MetricName = JalveRel.Metric.NoSql.MetricName(JalveRel.Metric.NoSql.DbType.MongoDB, host, dbName, table, operation);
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
