/*
 * Aggregates per-request TAction measurements over one reporting interval and turns them into the
 * agent's JSON payload. Plain counters (actions, apdex, components, general metrics, error and
 * exception counters) are kept in name-keyed dictionaries with one get-or-create item per name.
 * Detail traces (SQL, external errors, error, exception and action traces) are capped at
 * MAX_DETAIL_COUNT distinct keys. The usual sequence is SetAction for each finished request,
 * Finish to stamp the end time and add CPU, memory and config entries, then ToJson. Merge pulls an
 * older instance's data into a newer one. ProfileNode builds a tree of sampled call stacks,
 * counting runnable and non-runnable samples, and can total those samples per class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using JalveRel.Metric;
using JalveRel.Tool;

namespace JalveRel.IO.Data
{
    public class PerformanceData
    {
        /// <summary>
        /// Cap on distinct keys in each trace dictionary. Existing keys keep updating after the cap
        /// is reached, but new keys are dropped.
        /// </summary>
        private const int MAX_DETAIL_COUNT = 20;
        /// <summary>
        /// Limit, in characters of an instance's last ToJson output, above which Merge skips that
        /// instance's traces.
        /// </summary>
        private const int MAX_MERGE_BYTES = 10485760;
        /// <summary>
        /// TimeFrom is read from Time.EPOCH when the instance is built and TimeTo in Finish, so the
        /// two bracket the interval. Merge replaces TimeFrom with the older instance's value.
        /// </summary>
        private long TimeFrom = Time.EPOCH;
        private long TimeTo;
        private int Interval = 60;

        /// <summary>
        /// Budget of new "Type:" exception counter names. ExceptionUpdate decrements it, and
        /// SetAction passes whether it is still above zero to GeneralName. A non-numeric setting
        /// makes int.Parse throw while the object is constructed.
        /// </summary>
        private int maxExceptionTypeCount = int.Parse(Ini.GetString("nbs.exception.type_max", "500"));
        /// <summary>
        /// Budget of new exception trace entries created in SetAction. Each new entry takes one,
        /// and at zero no more are created there.
        /// </summary>
        private int maxExceptionTraceCount = 100;
        private int maxErrorTraceCount = 100;

        /// <summary>
        /// Length of the string built by the last ToJson call, or 0 if it was never called. Merge
        /// compares it against MAX_MERGE_BYTES.
        /// </summary>
        private long postJsonLength;
        private long RequestCount;

        private Dictionary<String, String> Configs = new Dictionary<string, string>();
        private Dictionary<String, ActionItem> Actions = new Dictionary<string, ActionItem>();
        private Dictionary<String, ApdexItem> Apdexs = new Dictionary<string, ApdexItem>();
        private Dictionary<String, ComponentItem> Components = new Dictionary<string, ComponentItem>();
        private Dictionary<String, GeneralItem> Generals = new Dictionary<string, GeneralItem>();
        private Dictionary<String, ErrorCounterItem> ErrorCounters = new Dictionary<string, ErrorCounterItem>();
        private Dictionary<String, ExceptionCounterItem> ExceptionCounters = new Dictionary<string, ExceptionCounterItem>();

        // trace data
        private Dictionary<String, ErrorTraceItem> ErrorTraces = new Dictionary<string, ErrorTraceItem>();
        private Dictionary<String, ActionTraceList> ActionTraces = new Dictionary<string, ActionTraceList>();
        private Dictionary<String, SQLTraceItem> SQLTraces = new Dictionary<string, SQLTraceItem>();
        private Dictionary<String, ExternalErrorItem> ExternalErrors = new Dictionary<string, ExternalErrorItem>();
        private Dictionary<String, ExceptionTraceItem> ExceptionTraces = new Dictionary<string, ExceptionTraceItem>();

        /// <summary>
        /// Records the process's user CPU time at construction as the baseline for CPUMemoryUpdate.
        /// If reading it fails, the baseline stays TimeSpan.Zero.
        /// </summary>
        public PerformanceData()
        {
            try
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    lastProcessorTime = p.UserProcessorTime;
                }
            }
            catch { }
        }

        private DateTime lastClock = DateTime.UtcNow;
        private TimeSpan lastProcessorTime;
        /// <summary>
        /// Both baselines are set only at construction, so CPU is measured from then until this
        /// call. Example: 30 s of user time over 60 s of wall time on 4 processors gives
        /// 100*30000/60000/4 = 12.5, truncated to 12. Any exception is swallowed, and general
        /// entries already recorded before the failure stay.
        /// </summary>
        public void CPUMemoryUpdate()
        {
            try
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    //CPU
                    TimeSpan userTime = p.UserProcessorTime - lastProcessorTime;
                    TimeSpan realTime = DateTime.UtcNow - lastClock;
                    // Whole seconds only; the cast truncates, so 2.9 s is recorded as 2.
                    GeneralUpdate(DataHelper.GeneralName("CPU/NULL/UserTime"), (int)userTime.TotalSeconds);
                    int cpu = (int)(100 * userTime.TotalMilliseconds / realTime.TotalMilliseconds / Environment.ProcessorCount);
                    GeneralUpdate(DataHelper.GeneralName("CPU/NULL/UserUtilization"), cpu);

                    //Memory
                    int mem = (int)(p.WorkingSet64 / 1048576);
                    GeneralUpdate(DataHelper.GeneralName("Memory/NULL/PhysicalUsed"), mem);

                    Notify.Info(String.Format("CPU: {0}%, MEM: {1}MB", cpu, mem));
                }
            }
            catch { }
        }

        /// <summary>
        /// Gets or creates the ComponentItem for the name, then adds one sample with a total time
        /// and an exclusive time.
        /// </summary>
        public void ComonentUpdate(String componentName, int perf, int exclusive)
        {
            ComponentItem temp;
            if (!Components.TryGetValue(componentName, out temp))
            {
                temp = new ComponentItem();
                Components.Add(componentName, temp);
            }
            temp.Update(perf, exclusive);
        }

        /// <summary>
        /// With no separate exclusive value, the whole time counts as exclusive.
        /// </summary>
        public void ComonentUpdate(String componentName, int perf)
        {
            ComonentUpdate(componentName, perf, perf);
        }

        public void GeneralUpdate(String componentName, int perf)
        {
            GeneralItem temp;
            if (!Generals.TryGetValue(componentName, out temp))
            {
                temp = new GeneralItem();
                Generals.Add(componentName, temp);
            }
            temp.Update(perf);
        }

        public void ErrorUpdate(String errorCounterName)
        {
            ErrorCounterItem temp = null;
            if (!ErrorCounters.TryGetValue(errorCounterName, out temp))
            {
                temp = new ErrorCounterItem();
                ErrorCounters.Add(errorCounterName, temp);
            }
            if (temp != null)
                temp.Update();
        }

        /// <summary>
        /// A new name containing "Type:" uses up one unit of maxExceptionTypeCount. Repeat names do
        /// not.
        /// </summary>
        public void ExceptionUpdate(String exceptionCounterName)
        {
            ExceptionCounterItem temp = null;
            if (!ExceptionCounters.TryGetValue(exceptionCounterName, out temp))
            {
                temp = new ExceptionCounterItem();
                ExceptionCounters.Add(exceptionCounterName, temp);
                if (exceptionCounterName.Contains("Type:"))
                    maxExceptionTypeCount--;
            }
            if (temp != null)
                temp.Update();
        }

        /// <summary>
        /// Keyed by the statement's MetricName. When the key is absent and the cap is already
        /// reached, TryGetValue leaves temp null and the sample is dropped.
        /// </summary>
        public void SQLTraceUpdate(TAction action, Sql sql)
        {
            SQLTraceItem temp = null;
            if (!SQLTraces.TryGetValue(sql.MetricName, out temp) && SQLTraces.Count < MAX_DETAIL_COUNT)
            {
                temp = new SQLTraceItem(action, sql);
                SQLTraces.Add(sql.MetricName, temp);
            }
            if (temp != null)
                temp.Update(sql);
        }
        public void ExternalErrorUpdate(String actionName, External ext)
        {
            ExternalErrorItem temp = null;
            // The key joins action name, metric name, error code, error class and message with no
            // separator. Errors that produce the same joined text share one item.
            String key = String.Format("{0}{1}{2}{3}{4}", actionName, ext.MetricName, ext.ErrorCode, ext.ErrorClass, ext.ErrorMessage);
            if (!ExternalErrors.TryGetValue(key, out temp) && ExternalErrors.Count < MAX_DETAIL_COUNT)
            {
                temp = new ExternalErrorItem(actionName, ext);
                ExternalErrors.Add(key, temp);
            }
            if (temp != null)
                temp.Update();
        }

        /** about action
         * 1: ActionItem
         * 2: ApdexItem
         * 3: SqlItem
         * 4: ExternalItem
         * 5: NoSqlItem
         * 6: MQItem
         * */
        public void SetAction(TAction action)
        {
            // Counts every call, including ones whose FaltError makes the action and apdex items
            // skip the sample.
            RequestCount++;
            String actionName = action.ActionName;

            // update action and apdex
            ActionItem temp;
            if (!Actions.TryGetValue(actionName, out temp))
            {
                // Quantile tracking is enabled only for web actions. The quantile list comes from
                // the first action seen with this name, and later actions with the same name reuse
                // that item whatever their config says.
                double[] quantileList = action.IsWebAction ? action.Config.quartileList : null;
                temp = new ActionItem(quantileList);
                Actions.Add(actionName, temp);
            }
            temp.Update(action.FaltError, action.Server);

            String apdexName = action.ApdexName;
            if (!String.IsNullOrEmpty(apdexName))
            {
                ApdexItem temp2;
                if (!Apdexs.TryGetValue(apdexName, out temp2))
                {
                    temp2 = new ApdexItem();
                    // The apdex threshold is fixed by the first action that creates the item.
                    temp2.SetT(action.ApdexT);
                    Apdexs.Add(apdexName, temp2);
                }
                temp2.Update(action.FaltError, action.Server);
            }

            // update sql
            if (action.SqlList != null)
                foreach (Sql sql in action.SqlList)
                {
                    //component
                    String componentName = sql.ComponentName(actionName);
                    // Each SQL call feeds its component, every general name it yields, and, when
                    // action_tracer_record_sql is non-zero and a stack was captured, a SQL trace.
                    // Total and exclusive time are both sql.Metric.
                    ComonentUpdate(componentName, sql.Metric);

                    //general
                    foreach (String generalName in sql.GeneralName(action.IsWebAction))
                    {
                        GeneralUpdate(generalName, sql.Metric);
                    }

                    //trace
                    if (action.Config.action_tracer_record_sql != 0 && !String.IsNullOrEmpty(sql.Stack))
                        SQLTraceUpdate(action, sql);
                }

            // update external
            if (action.ExternalList != null)
                foreach (External ext in action.ExternalList)
                {
                    //component
                    String componentName = DataHelper.ComponentName(ext.MetricName, actionName);
                    // An external call is recorded under its own metric name. When a server-side
                    // name exists, it is also recorded under that name, with the server time as
                    // the exclusive part.
                    ComonentUpdate(componentName, ext.Metric);
                    if (!String.IsNullOrEmpty(ext.ServerMetricName))
                    {
                        componentName = DataHelper.ComponentName(ext.ServerMetricName, actionName);
                        ComonentUpdate(componentName, ext.Metric, ext.Server);
                    }

                    //general
                    foreach (string generalName in ext.HttpGeneralName(action.IsWebAction))
                    {
                        GeneralUpdate(generalName, ext.Metric);
                    }
                    foreach (string generalName in ext.ServerGeneralName(action.IsWebAction))
                    {
                        // Server-side general metrics take ext.Server rather than the
                        // client-measured ext.Metric.
                        GeneralUpdate(generalName, ext.Server);
                    }

                    //error
                    if (ext.ErrorCode > 0)
                    {
                        // Only positive error codes are treated as errors; zero or negative codes
                        // add no trace or counters.
                        ExternalErrorUpdate(actionName, ext);
                        foreach (string counterName in ext.Error_CountersName())
                        {
                            ErrorUpdate(counterName);
                        }
                    }
                }

            // update memcache
            if (action.MemcacheHash != null)
                foreach (KeyValuePair<String, NoSql> pair in action.MemcacheHash)
                {
                    //component
                    String componentName = pair.Value.ComponentName(actionName);
                    // Memcache, MongoDB and Redis calls are handled the same way. Only the NoSql
                    // values are used, and the dictionary keys are ignored.
                    ComonentUpdate(componentName, pair.Value.Metric);

                    //general
                    foreach (String generalName in pair.Value.GeneralName(action.IsWebAction))
                    {
                        GeneralUpdate(generalName, pair.Value.Metric);
                    }
                }

            // update mongodb
            if (action.MongoHash != null)
                foreach (KeyValuePair<String, NoSql> pair in action.MongoHash)
                {
                    //component
                    String componentName = pair.Value.ComponentName(actionName);
                    ComonentUpdate(componentName, pair.Value.Metric);

                    //general
                    foreach (String generalName in pair.Value.GeneralName(action.IsWebAction))
                    {
                        GeneralUpdate(generalName, pair.Value.Metric);
                    }
                }

            // update redis
            if (action.RedisHash != null)
                foreach (KeyValuePair<String, NoSql> pair in action.RedisHash)
                {
                    //component
                    String componentName = pair.Value.ComponentName(actionName);
                    ComonentUpdate(componentName, pair.Value.Metric);

                    //general
                    foreach (String generalName in pair.Value.GeneralName(action.IsWebAction))
                    {
                        GeneralUpdate(generalName, pair.Value.Metric);
                    }
                }

            // update mq
            if (action.MQList != null)
                foreach (MQ mq in action.MQList)
                {
                    //component
                    String componentName = mq.ComponentName(actionName);
                    // For consume operations the metric is recomputed from the start and end
                    // ticks, overwriting the stored value, and added to the action's sumMQ. The
                    // exclusive time subtracts time spent in child calls.
                    if (mq.Operation == MQ.OperationType.Consume)
                    {
                        mq.Metric = Time.DiffTicks(mq.StartTicks, mq.EndTicks);
                        action.sumMQ += mq.Metric;
                        ComonentUpdate(componentName, mq.Metric, mq.Metric - mq.ChildsMetric);
                    }
                    else
                    {
                        ComonentUpdate(componentName, mq.Metric);
                    }

                    //general
                    foreach (String generalName in mq.GeneralName(action.IsWebAction))
                    {
                        GeneralUpdate(generalName, mq.Metric);
                    }
                    // Byte counts and wait times are recorded only when positive.
                    if (mq.Bytes > 0)
                    {
                        componentName = mq.GeneralByteName();
                        GeneralUpdate(componentName, mq.Bytes);
                    }
                    if (mq.Wait > 0)
                    {
                        componentName = mq.GeneralWaitName();
                        GeneralUpdate(componentName, mq.Wait);
                    }
                }

            // Components
            foreach (KeyValuePair<String, Component> pair in action.Components)
            {
                String componentName = DataHelper.ComponentName(pair.Key, actionName);
                // Exclusive time is the component's metric minus its children's metric. For
                // example, 50 total with 20 in children records 30 exclusive.
                ComonentUpdate(componentName, pair.Value.Metric, pair.Value.Metric - pair.Value.ChildsMetric);
            }

            // Remainder
            String rCN = DataHelper.ComponentName("DotNet/NULL/remainder code", actionName);
            // Time not attributed to any component is reported as a separate remainder component
            // of the action.
            ComonentUpdate(rCN, action.Remainder);

            // update Generals
            GeneralUpdate(DataHelper.GeneralName("WebFrontend/NULL/QueueTime"), action.Queue);
            // Entry-trace metrics need a transaction parent whose ";e" parameter is non-empty, and
            // are skipped for actions named by MQ.
            if (action.NamingLevel != TAction.NameLevel.ByMQ &&
                !String.IsNullOrEmpty(action.TransactionParent) &&
                !String.IsNullOrEmpty(Strings.GetParam(action.TransactionParent, ";e", ';')))
                foreach (string generalName in DataHelper.EntryTraceName(action.TransactionParent))
                {
                    GeneralUpdate(generalName, action.Server);
                }

            // update action.Error
            UniqueException error = action.Error;
            if (error != null)
            {
                foreach (string counterName in error.GeneralName(action.ActionName, action.IsWebAction))
                {
                    ErrorUpdate(counterName);
                }

                // One error trace per action name, exception class and message. Repeats only bump
                // the existing item's count.
                string key = string.Format("{0}{1}{2}", actionName, error.ClassName, error.Message);
                ErrorTraceItem tempEr = null;
                // A new entry needs the key to be absent, fewer than MAX_DETAIL_COUNT error
                // traces, and remaining maxErrorTraceCount budget. Otherwise temp stays null or
                // refers to the existing item.
                if (!ErrorTraces.TryGetValue(key, out tempEr) && ErrorTraces.Count < MAX_DETAIL_COUNT && maxErrorTraceCount > 0)
                {
                    tempEr = new ErrorTraceItem(action);

                    tempEr.ACTION_METRIC_NAME = actionName;
                    tempEr.HTTP_STATUS = action.StatusCode;
                    tempEr.EXCEPTION_CLASS_NAME = error.ClassName;
                    tempEr.ERROR_MESSAGE = error.Message;
                    tempEr.REQUEST_URI = action.URI;
                    tempEr.ERROR_PARAMS = DataHelper.GetActionErrorParams(action);
                    tempEr.TRACE_GUID = action.TracerId;

                    ErrorTraces.Add(key, tempEr);
                    maxErrorTraceCount--;
                }
                if (tempEr != null)
                    tempEr.Update();
            }

            if (action.CallTree.Count > 0)
            {
                string key = "";
                ExceptionTraceItem tempEx = null;
                // Every function in the call tree that carries an exception adds its counters and
                // its trace, so one request can record several exceptions.
                foreach (Function f in action.CallTree)
                {
                    if (f.Exception != null)
                    {
                        //counter
                        foreach (string counterName in f.Exception.GeneralName(action.ActionName, action.IsWebAction, maxExceptionTypeCount > 0))
                        {
                            ExceptionUpdate(counterName);
                        }

                        //stacktrace
                        key = string.Format("{0}{1}{2}", actionName, f.Exception.ClassName, f.Exception.Message);
                        // Same admission rule as error traces: the key must be absent, the count
                        // below MAX_DETAIL_COUNT, and maxExceptionTraceCount above zero.
                        if (!ExceptionTraces.TryGetValue(key, out tempEx) && ExceptionTraces.Count < MAX_DETAIL_COUNT && maxExceptionTraceCount > 0)
                        {
                            tempEx = new ExceptionTraceItem(action);

                            tempEx.ACTION_METRIC_NAME = actionName;
                            tempEx.HTTP_STATUS = 0;
                            tempEx.EXCEPTION_CLASS_NAME = f.Exception.ClassName;
                            // The throwing method name is appended to the message, e.g. "Timeout
                            // from Db.Query".
                            tempEx.EXCEPTION_MESSAGE = f.Exception.Message + " from " + f.MethodName;
                            tempEx.TRACE_GUID = action.TracerId;
                            tempEx.REQUEST_URI = action.URI;
                            // The stack is inserted verbatim as the value of "stacktrace", so it
                            // must already be JSON text for ERROR_PARAMS to parse. An empty stack
                            // yields an empty string.
                            tempEx.ERROR_PARAMS = !string.IsNullOrEmpty(f.Exception.Stack) ? "{\"stacktrace\":" + f.Exception.Stack + "}" : "";

                            ExceptionTraces.Add(key, tempEx);
                            maxExceptionTraceCount--;
                        }
                        if (tempEx != null)
                            tempEx.Update();
                    }
                }
            }

            // update trace, by name level
            ActionTraceList tempLi = null;
            // Forced traces all share the fixed key "force" and are added regardless of
            // MAX_DETAIL_COUNT. That entry still counts toward the cap that limits per-name lists.
            if (action.ForceTrace)
            {
                if (!ActionTraces.TryGetValue("force", out tempLi))
                {
                    tempLi = new ActionTraceList();
                    ActionTraces.Add("force", tempLi);
                }
                if (tempLi != null)
                    tempLi.Force(action);
            }
            else if (action.hasTracer && action.IsWebAction)
            {
                // Non-forced traces are kept only for web actions with a tracer, as one list per
                // action name.
                if (!ActionTraces.TryGetValue(actionName, out tempLi) && ActionTraces.Count < MAX_DETAIL_COUNT)
                {
                    tempLi = new ActionTraceList();
                    ActionTraces.Add(actionName, tempLi);
                }
                if (tempLi != null)
                    tempLi.Update(action);
            }
        }

        /// <summary>
        /// Closes the interval. CPU, memory and config entries are added only when the agent is
        /// enabled.
        /// </summary>
        public void Finish(ConfigItem config)
        {
            TimeTo = Time.EPOCH;

            // Configs.Add throws on a duplicate key, so a second call with a quantile set would
            // raise an ArgumentException.
            if (config.agent_enabled)
            {
                //update CPU & Memory
                CPUMemoryUpdate();

                //update Configs
                if (!String.IsNullOrEmpty(config.quantile))
                    Configs.Add("nbs.quantile", config.quantile);
            }
        }

        /// <summary>
        /// Builds a JSON array whose first element is the perfMetrics object: config map plus
        /// actions, apdex, components, general, errors and exceptions arrays, each entry being
        /// [idOrName, data]. Trace sections follow only when non-empty. Names found in NameIdMap
        /// are replaced by their numeric id. The output length is saved for Merge.
        /// </summary>
        public String ToJson(ConcurrentDictionary<String, long> NameIdMap)
        {
            Notify.Info(String.Format("request: {0}, action: {1}, action trace: {2}, sql trace: {3}, error trace: {4}, exception trace:{5}",
                RequestCount, Actions.Count, ActionTraces.Count, SQLTraces.Count, ErrorTraces.Count, ExceptionTraces.Count));

            // Initial capacity of 256K characters to limit buffer regrowth for typical payloads.
            StringBuilder sb = new StringBuilder(256 * 1024);
            sb.Append('[');

            // PerfMate
            sb.Append("{\"type\":\"perfMetrics\",\"timeFrom\":").Append(TimeFrom).Append(",\"timeTo\":").Append(TimeTo).Append(",\"interval\":").Append(Interval).Append(",\"config\":{");
            // hasPre marks that an element was already written, so a comma goes before every
            // element except the first.
            bool hasPre = false;
            foreach (KeyValuePair<String, String> pair in Configs)
            {
                if (hasPre)
                    sb.Append(',');
                else
                    hasPre = true;
                // Keys and values are written as-is, without escaping.
                sb.Append('"').Append(pair.Key).Append("\":\"").Append(pair.Value).Append('"');
            }
            sb.Append("},\"actions\":[");
            {
                hasPre = false;
                foreach (KeyValuePair<String, ActionItem> pair in Actions)
                {
                    if (hasPre)
                        sb.Append(',');
                    else
                        hasPre = true;
                    sb.Append('[');
                    // Action and apdex names are looked up in their wrapped form. Example: "Home"
                    // becomes {"name":"Home"}; with id 42 in the map the entry starts [42,...],
                    // otherwise it starts [{"name":"Home"},...].
                    string name = String.Format("{{\"name\":\"{0}\"}}", pair.Key);
                    long id;
                    if (NameIdMap.TryGetValue(name, out id))
                        sb.Append(id);
                    else
                        sb.Append(name);
                    sb.Append(',');
                    pair.Value.ToJson(sb);
                    sb.Append(']');
                }
            }
            sb.Append("],\"apdex\":[");
            {
                hasPre = false;
                foreach (KeyValuePair<String, ApdexItem> pair in Apdexs)
                {
                    if (hasPre)
                        sb.Append(',');
                    else
                        hasPre = true;
                    sb.Append('[');
                    string name = String.Format("{{\"name\":\"{0}\"}}", pair.Key);
                    long id;
                    if (NameIdMap.TryGetValue(name, out id))
                        sb.Append(id);
                    else
                        sb.Append(name);
                    sb.Append(',');
                    pair.Value.ToJson(sb);
                    sb.Append(']');
                }
            }
            sb.Append("],\"components\":[");
            {
                hasPre = false;
                foreach (KeyValuePair<String, ComponentItem> pair in Components)
                {
                    if (hasPre)
                        sb.Append(',');
                    else
                        hasPre = true;
                    sb.Append('[');
                    long id;
                    // Component, general, error and exception keys are looked up as-is. When there
                    // is no id, the key is appended without quoting.
                    if (NameIdMap.TryGetValue(pair.Key, out id))
                        sb.Append(id);
                    else
                        sb.Append(pair.Key);
                    sb.Append(',');
                    pair.Value.ToJson(sb);
                    sb.Append(']');
                }
            }
            sb.Append("],\"general\":[");
            {
                hasPre = false;
                foreach (KeyValuePair<String, GeneralItem> pair in Generals)
                {
                    if (hasPre)
                        sb.Append(',');
                    else
                        hasPre = true;
                    sb.Append('[');
                    long id;
                    if (NameIdMap.TryGetValue(pair.Key, out id))
                        sb.Append(id);
                    else
                        sb.Append(pair.Key);
                    sb.Append(',');
                    pair.Value.ToJson(sb);
                    sb.Append(']');
                }
            }
            sb.Append("],\"errors\":[");
            {
                hasPre = false;
                foreach (KeyValuePair<String, ErrorCounterItem> pair in ErrorCounters)
                {
                    if (hasPre)
                        sb.Append(',');
                    else
                        hasPre = true;
                    sb.Append('[');
                    long id;
                    if (NameIdMap.TryGetValue(pair.Key, out id))
                        sb.Append(id);
                    else
                        sb.Append(pair.Key);
                    sb.Append(',');
                    pair.Value.ToJson(sb);
                    sb.Append(']');
                }
            }
            sb.Append("],\"exceptions\":[");
            {
                hasPre = false;
                foreach (KeyValuePair<String, ExceptionCounterItem> pair in ExceptionCounters)
                {
                    if (hasPre)
                        sb.Append(',');
                    else
                        hasPre = true;
                    sb.Append('[');
                    long id;
                    if (NameIdMap.TryGetValue(pair.Key, out id))
                        sb.Append(id);
                    else
                        sb.Append(pair.Key);
                    sb.Append(',');
                    pair.Value.ToJson(sb);
                    sb.Append(']');
                }
            }
            // Closes the exceptions array and the perfMetrics object. Each trace section below
            // starts with its own comma.
            sb.Append("]}");

            if (ErrorTraces.Count > 0)
            {
                sb.Append(",{\"type\":\"errorTraceData\",\"errors\":[");
                hasPre = false;
                foreach (ErrorTraceItem item in ErrorTraces.Values)
                {
                    if (hasPre)
                        sb.Append(',');
                    else
                        hasPre = true;
                    item.ToJson(sb);
                }
                sb.Append("]}");
            }

            if (ExceptionTraces.Count > 0)
            {
                sb.Append(",{\"type\":\"exceptionTraceData\",\"exceptions\":[");
                hasPre = false;
                foreach (ExceptionTraceItem item in ExceptionTraces.Values)
                {
                    if (hasPre)
                        sb.Append(',');
                    else
                        hasPre = true;
                    item.ToJson(sb);
                }
                sb.Append("]}");
            }

            if (ActionTraces.Count > 0)
            {
                sb.Append(",{\"type\":\"actionTraceData\",\"actionTraces\":[");
                hasPre = false;
                foreach (ActionTraceList list in ActionTraces.Values)
                {
                    // ActionTraceList writes its own separating comma from hasPre, so no comma is
                    // added here.
                    list.ToJson(sb, hasPre);
                    if (!hasPre)
                        hasPre = true;
                }
                sb.Append("]}");
            }
            if (SQLTraces.Count > 0)
            {
                sb.Append(",{\"type\":\"sqlTraceData\",\"sqlTraces\":[");
                hasPre = false;
                foreach (SQLTraceItem item in SQLTraces.Values)
                {
                    if (hasPre)
                        sb.Append(',');
                    else
                        hasPre = true;
                    item.ToJson(sb);
                }
                sb.Append("]}");
            }

            if (ExternalErrors.Count > 0)
            {
                sb.Append(",{\"type\":\"externalErrorTraceData\",\"errors\":[");
                hasPre = false;
                foreach (ExternalErrorItem item in ExternalErrors.Values)
                {
                    if (hasPre)
                        sb.Append(',');
                    else
                        hasPre = true;
                    item.ToJson(sb);
                }
                sb.Append("]}");
            }

            sb.Append(']');
            // Character count, not encoded bytes.
            postJsonLength = sb.Length;
            return sb.ToString();
        }

        /// <summary>
        /// Call on the newer instance with the older one. Counter items present in both are
        /// combined, and items only in the old instance are adopted by reference. Counters and
        /// external errors always merge; the other traces are skipped when the old payload exceeded
        /// MAX_MERGE_BYTES.
        /// </summary>
        public void Merge(PerformanceData old)
        {
            // The merged data spans from the older interval's start up to this instance's end.
            TimeFrom = old.TimeFrom;
            foreach (KeyValuePair<String, ActionItem> pair in old.Actions)
            {
                ActionItem temp;
                if (Actions.TryGetValue(pair.Key, out temp))
                {
                    temp.Merge(pair.Value);
                }
                else
                    Actions.Add(pair.Key, pair.Value);
            }
            foreach (KeyValuePair<String, ApdexItem> pair in old.Apdexs)
            {
                ApdexItem temp;
                if (Apdexs.TryGetValue(pair.Key, out temp))
                {
                    temp.Merge(pair.Value);
                }
                else
                    Apdexs.Add(pair.Key, pair.Value);
            }
            foreach (KeyValuePair<String, ComponentItem> pair in old.Components)
            {
                ComponentItem temp;
                if (Components.TryGetValue(pair.Key, out temp))
                {
                    temp.Merge(pair.Value);
                }
                else
                    Components.Add(pair.Key, pair.Value);
            }
            foreach (KeyValuePair<String, GeneralItem> pair in old.Generals)
            {
                GeneralItem temp;
                if (Generals.TryGetValue(pair.Key, out temp))
                {
                    temp.Merge(pair.Value);
                }
                else
                    Generals.Add(pair.Key, pair.Value);
            }

            {
                foreach (KeyValuePair<String, ErrorCounterItem> pair in old.ErrorCounters)
                {
                    ErrorCounterItem temp;
                    if (ErrorCounters.TryGetValue(pair.Key, out temp))
                    {
                        temp.Merge(pair.Value);
                    }
                    else
                        ErrorCounters.Add(pair.Key, pair.Value);
                }
                foreach (KeyValuePair<String, ExceptionCounterItem> pair in old.ExceptionCounters)
                {
                    ExceptionCounterItem temp;
                    if (ExceptionCounters.TryGetValue(pair.Key, out temp))
                    {
                        temp.Merge(pair.Value);
                    }
                    else
                        ExceptionCounters.Add(pair.Key, pair.Value);
                }
            }
            // External errors are merged before the size check, respecting the detail cap for new
            // keys.
            foreach (KeyValuePair<String, ExternalErrorItem> pair in old.ExternalErrors)
            {
                ExternalErrorItem temp;
                if (ExternalErrors.TryGetValue(pair.Key, out temp))
                {
                    temp.Merge(pair.Value);
                }
                else if (ExternalErrors.Count < MAX_DETAIL_COUNT)
                    ExternalErrors.Add(pair.Key, pair.Value);
            }
            //不再合并超过10MB的数据
            if (old.postJsonLength > MAX_MERGE_BYTES)
                return;

            foreach (KeyValuePair<String, ErrorTraceItem> pair in old.ErrorTraces)
            {
                ErrorTraceItem temp;
                if (ErrorTraces.TryGetValue(pair.Key, out temp))
                {
                    temp.Merge(pair.Value);
                }
                else if (ErrorTraces.Count < MAX_DETAIL_COUNT)
                    ErrorTraces.Add(pair.Key, pair.Value);
            }
            foreach (KeyValuePair<String, ExceptionTraceItem> pair in old.ExceptionTraces)
            {
                ExceptionTraceItem temp;
                if (ExceptionTraces.TryGetValue(pair.Key, out temp))
                {
                    temp.Merge(pair.Value);
                }
                else if (ExceptionTraces.Count < MAX_DETAIL_COUNT)
                    ExceptionTraces.Add(pair.Key, pair.Value);
            }
            // The "force" list is combined with Force and added without a cap check. Other lists
            // use Merge and the usual cap.
            foreach (KeyValuePair<String, ActionTraceList> pair in old.ActionTraces)
            {
                ActionTraceList temp;
                if (pair.Key.Equals("force"))
                {
                    if (ActionTraces.TryGetValue(pair.Key, out temp))
                    {
                        temp.Force(pair.Value);
                    }
                    else
                        ActionTraces.Add(pair.Key, pair.Value);
                }
                else if (ActionTraces.TryGetValue(pair.Key, out temp))
                {
                    temp.Merge(pair.Value);
                }
                else if (ActionTraces.Count < MAX_DETAIL_COUNT)
                    ActionTraces.Add(pair.Key, pair.Value);
            }
            foreach (KeyValuePair<String, SQLTraceItem> pair in old.SQLTraces)
            {
                SQLTraceItem temp;
                if (SQLTraces.TryGetValue(pair.Key, out temp))
                {
                    temp.Merge(pair.Value);
                }
                else if (SQLTraces.Count < MAX_DETAIL_COUNT)
                    SQLTraces.Add(pair.Key, pair.Value);
            }
        }
    }

    /// <summary>
    /// One frame in a tree of sampled call stacks, counting how many samples passed through it
    /// while runnable and while not.
    /// </summary>
    public class ProfileNode
    {
        /// <summary>
        /// Child frames keyed by their frame string.
        /// </summary>
        public Dictionary<String, ProfileNode> List = new Dictionary<string, ProfileNode>();
        public String name;
        public int runnableCount;
        public int nonRunnableCount;

        /// <summary>
        /// Counts one sample on this node, then descends to the child for items[index + 1],
        /// creating it if needed. Example: Update(true, {"a","b"}, 0) increments this node, then
        /// creates or updates child "b", which increments and stops because index 2 is past the
        /// end.
        /// </summary>
        public void Update(bool runnable, String[] items, int index)
        {
            if (runnable)
                runnableCount++;
            else
                nonRunnableCount++;

            index++;
            if (index < items.Length)
            {
                ProfileNode temp;
                if (!List.TryGetValue(items[index], out temp))
                {
                    temp = new ProfileNode();
                    temp.name = items[index];
                    List.Add(items[index], temp);
                }
                temp.Update(runnable, items, index);
            }
        }

        /// <summary>
        /// Writes [[class, method, 0], runnable, nonRunnable, [children]]. name must be non-null.
        /// The text before the first '/' is dropped, and the rest is split at the first "::".
        /// Example: "App/NS.Cls::Run" gives [["NS.Cls","Run",0],...], while a name without "::"
        /// gives ["",name,0].
        /// </summary>
        public void ToJson(StringBuilder sb)
        {
            String className = this.name;
            int index = className.IndexOf('/');
            if (index > 0)
                className = className.Substring(index + 1);
            sb.Append("[[");
            index = className.IndexOf("::");
            if (index > 0)
                sb.Append('"').Append(className.Substring(0, index)).Append("\",\"").Append(className.Substring(index + 2)).Append("\",0],");
            else
                sb.Append("\"\",\"").Append(className).Append("\",0],");

            sb.Append(runnableCount).Append(',').Append(nonRunnableCount).Append(",[");
            bool hasPre = false;
            foreach (ProfileNode item in List.Values)
            {
                if (hasPre)
                    sb.Append(',');
                else
                    hasPre = true;
                item.ToJson(sb);
            }
            sb.Append("]]");
        }

        /// <summary>
        /// Excludes names with invalid characters, System and Microsoft types, names containing
        /// "__", and constructors.
        /// </summary>
        private bool NeedHook(String className)
        {
            if (Strings.HasInvalidChar(className) ||
                className.StartsWith("System.") ||
                className.StartsWith("Microsoft.") ||
                className.Contains("__") ||
                className.EndsWith("::.ctor"))
                return false;
            return true;
        }

        /// <summary>
        /// Adds this node's total samples to data under "assembly/class", skipping reserved
        /// assemblies and classes that NeedHook rejects, then recurses into children. App_
        /// assemblies are collapsed, e.g. "App_Code.x1" becomes "App_Code.*" and a dotless
        /// "App_Web_ab" becomes "App_Web_*". level drops only at contributing nodes, so it limits
        /// contributing frames per path, not depth. Each branch gets its own copy.
        /// </summary>
        public void Learning(Dictionary<String, int> data, int level)
        {
            int index = this.name.IndexOf('/');
            if (index > 0)
            {
                String assemblyName = this.name.Substring(0, index);
                if (!Strings.IsReservedAssembly(assemblyName))
                {
                    if (assemblyName.StartsWith("App_"))
                    {
                        int pos = assemblyName.IndexOf('.');
                        if (pos > 0)
                            assemblyName = assemblyName.Substring(0, pos) + ".*";
                        else if (assemblyName.StartsWith("App_Web_"))
                            assemblyName = "App_Web_*";
                    }

                    String className = this.name.Substring(index + 1);
                    if (NeedHook(className))
                    {
                        String key = String.Format("{0}/{1}", assemblyName, className);

                        level--;
                        int old;
                        if (data.TryGetValue(key, out old))
                            data[key] += this.runnableCount + this.nonRunnableCount;
                        else
                            data.Add(key, this.runnableCount + this.nonRunnableCount);
                    }
                }
            }
            // With level 1, a contributing node brings it to 0 and its children are not visited; a
            // skipped node keeps 1 and they are.
            if (level <= 0)
                return;
            foreach (ProfileNode pn in List.Values)
            {
                pn.Learning(data, level);
            }
        }
    }
}
