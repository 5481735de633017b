/*
 * Tracks one web request or background job. Function entries are entered and left in nested order
 * on a private stack, and each one left is kept in CallTree if it meets the keep rules, with its
 * time passed up to its parent and totalled per component. Per-kind totals for SQL, HTTP calls,
 * Redis, Memcache, MongoDB and message queues are gathered alongside errors and logged exceptions.
 * The action is stored in HttpContext.Items, or in a thread-static field when there is no context,
 * through the static Create/Get/Set/Clear methods. Finish unwinds whatever is still open and
 * captures request details, the Send methods write summaries into the response, and
 * addMetricToQueue hands the action to the Application.
 */
using System;
using System.Web;
using System.Diagnostics;
using JalveRel.Tool;
using JalveRel.IO;
using static JalveRel.Tool.Constant;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Collections.Concurrent;

namespace JalveRel.Metric
{
    /// <summary>
    /// Config is null until CreateContextAction assigns it, and FunctionLeave, hasTracer and the
    /// Send methods all read Config, so an action must have Config before any function is left.
    /// </summary>
    public class TAction
    {
        /// <summary>
        /// Numbered 1 to 6; NamingLevel holds one of these.
        /// </summary>
        public enum NameLevel
        {
            ByURI = 1,
            ByMQ = 2,
            ByASP = 3,
            ByRoute = 4,
            ByFrame = 5,
            Frozen = 6,
        }
        /// <summary>
        /// Key under which the action lives in HttpContext.Items.
        /// </summary>
        private const string ContextAction = "jalverel.action";
        /// <summary>
        /// Used only when there is no HttpContext; each thread sees its own value.
        /// </summary>
        [ThreadStatic]
        private static TAction _threadAction;

        /// <summary>
        /// The getter adds a prefix while the setter stores the raw name, so setting "Home/Index"
        /// on a web action reads back "WebAction/Home/Index", and assigning a value that was read
        /// back adds the prefix twice.
        /// </summary>
        public string ActionName
        {
            get
            {
                return string.Format("{0}/{1}", IsWebAction ? "WebAction" : "BackgroundAction", _name);
            }
            set
            {
                _name = value;
            }
        }
        /// <summary>
        /// Background actions have no Apdex name and return null.
        /// </summary>
        public string ApdexName
        {
            get
            {
                if (IsWebAction)
                    return string.Format("Apdex/{0}", _name);
                else return null;
            }
        }
        public int ApdexT
        {
            get
            {
                // Looked up by the full prefixed action name.
                return app.Config.ApdexT(ActionName);
            }
        }
        public int Code
        {
            get
            {
                // Time left after all external kinds, kept at 0 or more: Server 500 with sumSQL
                // 200 and sumExternal 350 gives -50, which is clamped to 0.
                int code = Server - sumSQL - sumRedis - sumMongo - sumMemcache - sumExternal - sumMQ;
                if (code < 0) code = 0;
                return code;
            }
        }
        public int Remainder
        {
            get
            {
                // Also subtracts each component's own time (Metric minus ChildsMetric): Server
                // 500, sumSQL 100 and one component with 300 and 100 gives 500-100-200=200.
                int code = Server - sumSQL - sumRedis - sumMongo - sumMemcache - sumExternal - sumMQ;
                foreach (var c in Components)
                    code -= c.Value.Metric - c.Value.ChildsMetric;
                if (code < 0) code = 0;
                return code;
            }
        }
        public bool FaltError
        {
            get
            {
                // Status 401 and codes 2xx to 3xx are not errors; 400 and every code above 401
                // are.
                return Error != null || StatusCode == 400 || StatusCode > 401;
            }
        }
        public string TransactionParent
        {
            get
            {
                return _TransactionParent;
            }
            // The value must not be null, since IndexOf is called on it. Setting it also sets
            // TransactionId from the x field and turns ForceTrace on when ";f=1" appears after the
            // first character.
            set
            {
                if (Tool.Notify.DebugEnabled) Tool.Notify.Debug(string.Format("got parent {0}: {1}", X_JALVEREL_ID, value));
                _TransactionParent = value;
                TransactionId = Strings.GetParam(value, ";x", ';');
                ForceTrace = _TransactionParent.IndexOf(";f=1") > 0;
            }
        }
        public bool Ignored
        {
            get
            {
                return _ignored;
            }
            // An ignored action is dropped by addMetricToQueue.
            set
            {
                _ignored = value;
                if (_ignored) Notify.Debug(ActionName + " is ignored");
            }
        }

        //tracer info
        public bool IsWebAction = true;
        /// <summary>
        /// Raw action name, without the WebAction/ or BackgroundAction/ prefix.
        /// </summary>
        private string _name = string.Empty;
        /// <summary>
        /// Functions entered but not yet left; the top is the current parent.
        /// </summary>
        private Stack<Function> CallStack = new Stack<Function>(10);
        /// <summary>
        /// Functions that FunctionLeave kept, in the order they were left.
        /// </summary>
        public List<Function> CallTree = new List<Function>(10);
        /// <summary>
        /// Own and child time per Module, Component or Code metric name, summed by FunctionLeave.
        /// </summary>
        public ConcurrentDictionary<string, Component> Components = new ConcurrentDictionary<string, Component>();
        /// <summary>
        /// TryAdd keeps the first value for each key.
        /// </summary>
        public ConcurrentDictionary<string, string> HttpParams = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Add appends, so one key can hold several values.
        /// </summary>
        public NameValueCollection CustomParams = new NameValueCollection();

        //timing
        public Application app;
        public ConfigItem Config;
        public NameLevel NamingLevel;
        public string URI;
        public long EPOCH;
        public long StartTicks;
        /// <summary>
        /// Queue is milliseconds between the X_QUEUE_START time and this action's creation; Server
        /// is the action's total time, which the Code, Remainder and tracer checks are measured
        /// against.
        /// </summary>
        public int Queue;
        public int Server;
        //sql
        public List<Sql> SqlList;
        /// <summary>
        /// Each list or hash below stays null until its first entry, and getTransactionData only
        /// reports a kind whose collection is not null.
        /// </summary>
        public int sumSQL;
        //external
        public List<External> ExternalList;
        public int sumExternal;
        //memcache
        public string MemcacheHost;
        public ConcurrentDictionary<string, NoSql> MemcacheHash;
        public int sumMemcache;
        //redis
        public string RedisHost;
        public ConcurrentDictionary<string, NoSql> RedisHash;
        public int sumRedis;
        //mongo
        public ConcurrentDictionary<string, NoSql> MongoHash;
        public int sumMongo;
        //MQ
        public List<MQ> MQList;
        public int sumMQ;

        //logger or error
        public UniqueException Error;
        //http status
        public int StatusCode;
        /// <summary>
        /// Hash of the last root exception recorded, used to drop an immediate repeat.
        /// </summary>
        private int _exceptionHashCode;
        public int ExceptionCount;

        //headers
        public bool ForceTrace;
        /// <summary>
        /// Created lazily by TracerId.
        /// </summary>
        private string _tracerId;
        public string TransactionId;
        public string Tracer;
        private string _TransactionParent;
        /// <summary>
        /// Set when a called service's response data contains "tr".
        /// </summary>
        public bool ChildHasTracer;
        private bool _ignored;

        //code 
        private int _functionSeq;
        public Function RootFunction;

        /// <summary>
        /// The root function is pushed first, at Level 0, so every later function nests below it.
        /// </summary>
        public TAction()
        {
            EPOCH = Time.EPOCH;
            StartTicks = Time.CurrentTicks;
            CallStack = new Stack<Function>();
            RootFunction = new Function(FunctionType.System);
            RootFunction.MethodName = "DotNet::Execute";
            FunctionEnter(RootFunction);
        }

        //for tracer
        public bool hasTracer
        {
            get
            {
                // ForceTrace alone is enough. Otherwise tracing must be enabled, CallTree must be
                // non-empty, and either a callee traced or Server reached the action threshold,
                // because && binds tighter than ||.
                return this.ForceTrace || Config.action_tracer_enabled && CallTree.Count > 0 && (this.ChildHasTracer || Server >= Config.action_tracer_action_threshold);
            }
        }
        public string TracerId
        {
            get
            {
                // One GUID per action, stable once read.
                if (_tracerId == null)
                    _tracerId = Time.GUID;
                return _tracerId;
            }
        }

        public void SetSQL(Sql sql)
        {
            // Calls that took no time are not recorded or summed.
            if (sql.Metric <= 0) return;
            if (SqlList == null) SqlList = new List<Sql>();
            this.SqlList.Add(sql);
            sumSQL += sql.Metric;
        }

        public void SetMemcache(string host, string op, int metric)
        {
            if (metric <= 0) return;
            // One entry per host and operation; every call with positive time adds to sumMemcache.
            if (MemcacheHash == null) MemcacheHash = new ConcurrentDictionary<string, NoSql>();

            string key = string.Format("{0}{1}", host, op);
            NoSql nosql;
            if (MemcacheHash.TryGetValue(key, out nosql))
            {
                nosql.Metric += metric;
            }
            else
            {
                nosql = new NoSql(NoSql.DbType.Memcached)
                {
                    Host = host,
                    Operation = op,
                    Metric = metric
                };
                MemcacheHash.TryAdd(key, nosql);
            }
            sumMemcache += metric;
        }

        public void SetRedis(string host, string db, string op, int metric)
        {
            if (metric <= 0) return;
            if (RedisHash == null) RedisHash = new ConcurrentDictionary<string, NoSql>();
            // Key is host, db and operation, so each distinct triple gets its own entry.
            string key = string.Format("{0}{1}{2}", host, db, op);
            NoSql nosql;
            if (RedisHash.TryGetValue(key, out nosql))
            {
                nosql.Metric += metric;
            }
            else
            {
                nosql = new NoSql(NoSql.DbType.Redis)
                {
                    Host = host,
                    DbName = db,
                    Operation = op,
                    Metric = metric
                };
                RedisHash.TryAdd(key, nosql);
            }
            sumRedis += metric;
        }

        public void SetMongo(string host, string db, string table, string op, int metric)
        {
            if (metric <= 0) return;
            if (MongoHash == null) MongoHash = new ConcurrentDictionary<string, NoSql>();
            // Key is host, db, table and operation.
            string key = string.Format("{0}{1}{2}{3}", host, db, table, op);
            NoSql nosql;
            if (MongoHash.TryGetValue(key, out nosql))
            {
                nosql.Metric += metric;
            }
            else
            {
                nosql = new NoSql(NoSql.DbType.MongoDB)
                {
                    Host = host,
                    DbName = db,
                    TableName = table,
                    Operation = op,
                    Metric = metric
                };
                MongoHash.TryAdd(key, nosql);
            }
            sumMongo += metric;
        }

        /// <summary>
        /// Unlike the other setters, this one has no zero-time check, so every MQ passed in is
        /// listed.
        /// </summary>
        public void SetMQ(MQ mq)
        {
            if (MQList == null) MQList = new List<MQ>();
            MQList.Add(mq);
            sumMQ += mq.Metric;
        }

        /// <summary>
        /// Records the innermost exception, with its message followed by a space and the appended
        /// text. It then clears any CallTree entry already holding that same exception and lowers
        /// ExceptionCount for it.
        /// </summary>
        public void SetError(Exception exception, string append = "")
        {
            var rootEx = GetRootException(exception);
            SetError(rootEx.GetType().ToString(), rootEx.Message + " " + append, JsonSerialize.From(new StackTrace(rootEx, true)));
            IgnoreException(rootEx);
        }

        private void SetError(string className, string message, string stack)
        {
            // One Error object per action; a later call overwrites its fields, so the last error
            // wins.
            if (Error == null) Error = new UniqueException();
            Error.ClassName = className;
            Error.Message = message;
            Error.Stack = stack;
        }

        /// <summary>
        /// An empty message is ignored. Otherwise a zero-length Code entry is entered and left at
        /// once, so it lands in CallTree because its type is below HTTP. The count here rises on
        /// every call, with no repeat check.
        /// </summary>
        public void SetLogException(string msg, string methodName = "")
        {
            if (!string.IsNullOrEmpty(msg))
            {
                Function function = new Function(FunctionType.Code);
                function.MethodName = methodName;
                function.Exception = new UniqueException(msg, Config.ExceptionStack_Enabled);
                ExceptionCount++;
                FunctionEnter(function);
                FunctionLeave(function);
            }
        }

        /// <summary>
        /// GetUniqueException returns null for a repeat, so this can record an entry whose
        /// Exception is null.
        /// </summary>
        public void SetLogException(Exception exception, string methodName = "", string appendMsg = "")
        {
            Function function = new Function(FunctionType.Code);
            function.MethodName = methodName;
            function.Exception = this.GetUniqueException(exception, appendMsg);
            FunctionEnter(function);
            FunctionLeave(function);
        }

        public UniqueException GetUniqueException(Exception exception, string appendMsg = "", bool isExternal = false)
        {
            var rootEx = GetRootException(exception);
            // Only back-to-back repeats are dropped: root exceptions A, A, B, A give A, null, B,
            // A, and ExceptionCount rises by 3.
            if (_exceptionHashCode == rootEx.GetHashCode())
                return null;
            _exceptionHashCode = rootEx.GetHashCode();
            ExceptionCount++;
            return new UniqueException(rootEx, _exceptionHashCode, appendMsg, Config.ExceptionStack_Enabled, isExternal);
        }

        private Exception GetRootException(Exception exception)
        {
            // Walks to the innermost exception, so wrappers never decide the hash or message.
            while (exception.InnerException != null)
                exception = exception.InnerException;
            return exception;
        }

        public void IgnoreException(Exception exception)
        {
            if (CallTree.Count > 0)
            {
                foreach (var function in CallTree)
                {
                    // Matched by hash code against the hash stored when the exception was
                    // recorded.
                    if (function.Exception != null && function.Exception.HashCode == exception.GetHashCode())
                    {
                        function.Exception = null;
                        ExceptionCount--;
                    }
                }
            }
        }

        public void SetHttpRequest(string url, long start, int responseHashCode, int statusCode, string txData)
        {
            if (!string.IsNullOrEmpty(txData))
            {
                txData = txData.Replace('\'', '"');
                if (Tool.Notify.DebugEnabled) Tool.Notify.Debug(string.Format("got response header {0}: {1}", X_JALVEREL_DATA, txData));
            }
            if (ExternalList == null) ExternalList = new List<External>();
            External external = new External()
            {
                StartTicks = start,
                EndTicks = Time.CurrentTicks,
                Url = url,
                StatusCode = statusCode,
                ResponseHashCode = responseHashCode,
                MethodName = "System.Net.HttpWebRequest::GetResponse"
            };
            // A match at index 0 does not count; the callee's getTransactionData output starts
            // with "id", so "tr" comes later.
            if (txData != null && txData.IndexOf("\"tr\"") > 0)
            {
                this.ChildHasTracer = true;
            }
            // A status code of 0 marks the call finished at once, and its time is added to
            // sumExternal now. Otherwise sumExternal is only added later, in SetHttpResponse or
            // SetHttpStream.
            external.Metric = Time.DiffTicks(start, external.EndTicks);
            // The callee's data is read after Metric, which bounds the queue time it may add.
            external.TransactionData = txData;
            external.finished = statusCode == 0;
            if (external.finished) this.sumExternal += external.Metric;
            ExternalList.Add(external);
            // Entered and left at once, so the call sits at the current depth and its time is
            // passed up as child time to the current top.
            FunctionEnter(external);
            FunctionLeave(external);
        }

        /// <summary>
        /// A failed request is finished at once and always summed; the exception is attached only
        /// when the error collector is on, and an immediate repeat of the same exception leaves
        /// Exception null.
        /// </summary>
        public void SetHttpRequest(string url, long start, Exception exception)
        {
            if (ExternalList == null) ExternalList = new List<External>();
            External external = new External()
            {
                StartTicks = start,
                EndTicks = Time.CurrentTicks,
                Url = url,
                MethodName = "System.Net.HttpWebRequest::GetResponse"
            };
            external.Metric = Time.DiffTicks(start, external.EndTicks);
            external.finished = true;
            if (Config.error_collector_enabled)
            {
                external.SetException(exception);
                external.Exception = this.GetUniqueException(exception, " URL " + external.Url, true);
            }
            this.sumExternal += external.Metric;
            ExternalList.Add(external);
            FunctionEnter(external);
            FunctionLeave(external);
        }

        /// <summary>
        /// Updates only the first unfinished call with this response hash. It stays unfinished so
        /// that SetHttpStream can later replace its time with the end of the stream read.
        /// </summary>
        public void SetHttpResponse(int responseHashCode, int streamHashCode)
        {
            if (ExternalList != null)
            {
                foreach (External external in ExternalList)
                {
                    if (!external.finished && external.ResponseHashCode == responseHashCode)
                    {
                        external.StreamHashCode = streamHashCode;
                        external.EndTicks = Time.CurrentTicks;
                        external.Metric = Time.DiffTicks(external.StartTicks, external.EndTicks);
                        sumExternal += external.Metric;
                        break;
                    }
                }
            }
        }

        public void SetHttpStream(int streamHashCode)
        {
            if (ExternalList != null)
            {
                foreach (External external in ExternalList)
                {
                    if (!external.finished && external.StreamHashCode == streamHashCode)
                    {
                        // The old time is taken out before the new one is added, so the total
                        // holds only the final duration: 40 from the response step followed by 65
                        // at stream end gives a net +25.
                        sumExternal -= external.Metric;
                        external.EndTicks = Time.CurrentTicks;
                        external.Metric = Time.DiffTicks(external.StartTicks, external.EndTicks);
                        sumExternal += external.Metric;
                        external.finished = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Level is the depth before the push, so the root is 0 and its direct children are 1.
        /// </summary>
        public void FunctionEnter(Function function)
        {
            if (function == null) return;
            function.Sequence = _functionSeq++;
            function.Level = CallStack.Count;
            CallStack.Push(function);
        }

        public void FunctionLeave(Function function)
        {
            if (function == null) return;
            // A preset end time, such as the one External entries carry, is kept.
            if (function.EndTicks == 0) function.EndTicks = Time.CurrentTicks;
            int functionMetric = Time.DiffTicks(function.StartTicks, function.EndTicks);

            //over tracer threshold
            if (Config.action_tracer_enabled && function.FunctionType != FunctionType.DB && functionMetric >= Config.action_tracer_stack_trace_threshold)
                function.Stack = JsonSerialize.From(new StackTrace(2, true));

            //set tracer
            int thresholdTicks = Math.Max(ForceTrace ? 1 : Config.action_tracer_action_threshold, Time.DiffTicks(StartTicks)) / 100;
            // The root is always kept, types below HTTP are always kept, and so is anything
            // carrying an exception; HTTP and higher types are kept only if slower than the
            // threshold.
            if (function.Level == 0 ||
                (function.FunctionType >= FunctionType.HTTP && functionMetric > thresholdTicks) ||
                (function.FunctionType < FunctionType.HTTP || function.Exception != null))
                CallTree.Add(function);
            // remove function in CallStack
            if (CallStack.Count > 0 && CallStack.Pop() == function)
            {
                //pass up stack
                if (CallStack.Count > 0) CallStack.Peek().ChildsMetric += functionMetric;

                //overview
                if (functionMetric > 0 && !string.IsNullOrEmpty(function.MetricName))
                {
                    switch (function.FunctionType)
                    {
                        case FunctionType.Module:
                        case FunctionType.Component:
                        case FunctionType.Code:
                            // Code entries at depth 5 or more are not totalled as components.
                            if (function.FunctionType == FunctionType.Code && function.Level >= 5) break;
                            Component com;
                            // Both own and child time accumulate per name, so Remainder can
                            // subtract Metric minus ChildsMetric once per name.
                            if (Components.TryGetValue(function.MetricName, out com))
                            {
                                com.ChildsMetric += function.ChildsMetric;
                                com.Metric += functionMetric;
                            }
                            else
                                Components.TryAdd(function.MetricName, new Component(functionMetric, function.ChildsMetric));
                            break;
                    }
                }
            }
        }

        public Function CallStackTop
        {
            get
            {
                // Null once everything has been left, as after Finish.
                if (CallStack.Count == 0) return null;
                return CallStack.Peek();
            }
        }

        public string getTransactionData()
        {
            // Without a secret, no data is produced and SendTransactionData sends nothing.
            if (string.IsNullOrEmpty(Config.jalverel_id_secret)) return null;

            StringBuilder sb = new StringBuilder(128);
            sb.Append("{\"id\":\"");
            sb.Append(Strings.getAppInstanceId(Config.jalverel_id_secret));
            sb.Append("\",");
            if (this.hasTracer)
                sb.Append("\"tr\":1,");
            sb.Append("\"trId\":\"");
            sb.Append(this.TracerId);
            sb.Append("\",\"action\":\"");
            sb.Append(ActionName);
            sb.Append("\"");
            // Numbers from the parent's r field are written unquoted.
            var rid = Strings.GetParam(this.TransactionParent, ";r", ';');
            if (!string.IsNullOrEmpty(rid))
            {
                sb.Append(",\"r\":");
                sb.Append(rid);
            }

            sb.Append(",\"time\":{\"duration\":");
            sb.Append(Server);
            sb.Append(",\"qu\":");
            sb.Append(Queue);

            // Shape:
            // {"id":..,"tr":1,"trId":..,"action":..,"time":{"duration":Server,"qu":Queue,"db":..,"ex":..,"rds":..,"mc":..,"mon":..,"code":Code}},
            // where each kind appears only if its collection exists.
            if (SqlList != null) { sb.Append(",\"db\":"); sb.Append(sumSQL); }
            if (ExternalList != null) { sb.Append(",\"ex\":"); sb.Append(sumExternal); }
            if (RedisHash != null) { sb.Append(",\"rds\":"); sb.Append(sumRedis); }
            if (MemcacheHash != null) { sb.Append(",\"mc\":"); sb.Append(sumMemcache); }
            if (MongoHash != null) { sb.Append(",\"mon\":"); sb.Append(sumMongo); }

            sb.Append(",\"code\":");
            sb.Append(this.Code);
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// Sends this action's transaction data to the caller in the X-Jalverel-Tx-Data header.
        /// AppendHeader can throw once headers are already sent; that failure is logged only at
        /// debug level so that the caller still finishes the action.
        /// </summary>
        public void SendTransactionData(HttpResponse response)
        {
            string jalverelData = getTransactionData();
            if (string.IsNullOrEmpty(jalverelData)) return;
            try
            {
                response.AppendHeader(X_JALVEREL_DATA, jalverelData);
                if (Notify.DebugEnabled) Notify.Debug(string.Format("set response header: {0}={1} ", X_JALVEREL_DATA, jalverelData));
            }
            catch (Exception ex)
            {
                Notify.Debug("set response header Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Writes a JALVEREL_DATA cookie with the URI-escaped JSON of id, name, tracer id, queue
        /// and server time, on Path=/. A header failure is only logged at debug level.
        /// </summary>
        public void SendRUMCookie(HttpResponse response)
        {
            if (string.IsNullOrEmpty(Config.jalverel_id_secret)) return;

            StringBuilder sb = new StringBuilder(128);
            sb.Append("{\"id\":\"");
            sb.Append(Strings.getAppInstanceId(Config.jalverel_id_secret));
            sb.Append("\",");
            sb.Append("\"n\":\"");
            sb.Append(ActionName);
            sb.Append("\",");
            sb.Append("\"tid\":\"");
            sb.Append(TracerId);
            sb.Append("\",");
            sb.Append("\"q\":");
            sb.Append(Queue);
            sb.Append(",");
            sb.Append("\"a\":");
            sb.Append(Server);
            sb.Append('}');

            try
            {
                string str = Uri.EscapeDataString(sb.ToString()) + "; Path=/";
                response.AppendHeader("Set-Cookie", "JALVEREL_DATA=" + str);
                if (Notify.DebugEnabled) Notify.Debug(string.Format("set rum header: Set-Cookie=JALVEREL_DATA={0}", str));
            }
            catch (Exception ex)
            {
                Notify.Debug("set rum header Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Uses the current context; without one, Finish only unwinds the stack.
        /// </summary>
        public void Finish()
        {
            Finish(HttpContext.Current);
        }

        /// <summary>
        /// Only the key decides: listed keys are skipped and the first value wins, so in Finish a
        /// query value shadows a form value with the same key.
        /// </summary>
        public void AddHttpParam(string source, string key, string value)
        {
            if (Config.ignored_params_list != null && Config.ignored_params_list.Count > 0)
                if (Config.ignored_params_list.Contains(key)) return;
            HttpParams.TryAdd(key, value);
        }

        /// <summary>
        /// Leaves every open function, innermost first, with the root last. Request details are
        /// captured only when the action is traced or has an error, and any failure there is
        /// silently ignored.
        /// </summary>
        public void Finish(HttpContext context)
        {
            while (CallStack.Count > 0)
            {
                Function function = CallStack.Peek();
                FunctionLeave(function);
            }
            if (context == null || context.Request == null || context.Response == null) return;
            // A status of 300 or more set earlier is kept; otherwise the response's status
            // replaces it.
            if (StatusCode < 300) StatusCode = context.Response.StatusCode;
            if (this.hasTracer || Error != null) //capture action params
            {
                try
                {
                    var req = context.Request;
                    //params
                    if (Config.capture_params)
                    {
                        string str;
                        if (req.QueryString != null)
                        {
                            foreach (var key in req.QueryString.AllKeys)
                            {
                                str = req.QueryString.Get(key);
                                if (str != null) AddHttpParam("query", key, str);
                            }
                        }
                        if (req.Form != null)
                        {
                            foreach (var key in req.Form.AllKeys)
                            {
                                str = req.Form.Get(key);
                                if (str != null) AddHttpParam("form", key, str);
                            }
                        }
                    }
                    //custom
                    CustomParams.Add(req.Headers);
                    CustomParams.Add("httpStatus", StatusCode.ToString());

                    // X-Forwarded-For is preferred over REMOTE_ADDR, and its whole value is kept.
                    string ip = req.ServerVariables["HTTP_X_FORWARDED_FOR"];
                    if (string.IsNullOrEmpty(ip))
                    {
                        ip = req.ServerVariables["REMOTE_ADDR"];
                    }
                    if (!string.IsNullOrEmpty(ip))
                        CustomParams.Add("IP", ip);

                    if (ForceTrace)
                    {
                        CustomParams.Add("Force", "Triggered by jalverel network diagnostics tool");
                    }
                }
                catch { }
            }
        }

        public void addMetricToQueue()
        {
            if (Ignored) return;
            // Ignored actions are never queued.
            app.AddMetricToQueue(this);
        }

        public void setCrossAppHeader(NameValueCollection headers)
        {
            if (headers == null) return;
            try
            {
                //queue duration
                var queueStart = headers[X_QUEUE_START];
                if (queueStart != null)
                {
                    // "t=" is microseconds and "s=" seconds since the Unix epoch; any other form
                    // leaves the start at now, so no queue time is recorded.
                    var now = DateTime.UtcNow;
                    if (queueStart.StartsWith("t="))
                        now = Time.UnixEpoch.AddMilliseconds(Convert.ToDouble(queueStart.Substring(2)) / 1000.0);
                    else if (queueStart.StartsWith("s="))
                        now = Time.UnixEpoch.AddSeconds(Convert.ToDouble(queueStart.Substring(2)));

                    var diff = DateTime.UtcNow - now;
                    // Rounded to whole milliseconds: if the header time was 250.4 ms ago, Queue
                    // becomes 250; zero or negative leaves Queue as it was.
                    var diffmilliseconds = Math.Round(diff.TotalMilliseconds);
                    if (diffmilliseconds > 0) Queue = (int)diffmilliseconds;
                }
                //parent transaction
                var transactionParent = getParentJalverelId(headers);
                // Only a trail that Strings.Is_same_account accepts is used; the setter then also
                // sets TransactionId and ForceTrace.
                if (Strings.Is_same_account(Config.jalverel_id_secret, transactionParent))
                    TransactionParent = transactionParent;
            }
            catch (Exception ex)
            {
                // Bad number formats are caught here and only logged.
                Notify.Debug("get headers Exception: " + ex.ToString());
            }
        }

        public static TAction CreateContextAction(Application app)
        {
            return CreateContextAction(HttpContext.Current, app);
        }
        /// <summary>
        /// The header wins. Otherwise the text after USER_AGENT_JALVEREL in the User-Agent, up to
        /// its end, is used, but only when the marker is found after position 0.
        /// </summary>
        public static string getParentJalverelId(NameValueCollection headers)
        {
            string transactionParent = headers.Get(X_JALVEREL_ID);
            if (string.IsNullOrEmpty(transactionParent))
            {
                string userAgent = headers.Get(USER_AGENT);
                if (!string.IsNullOrEmpty(userAgent))
                {
                    int index = userAgent.IndexOf(USER_AGENT_JALVEREL);
                    if (index > 0)
                        transactionParent = userAgent.Substring(index + USER_AGENT_JALVEREL.Length);
                }
            }
            return transactionParent;
        }
        public static TAction CreateContextAction(HttpContext context, Application app)
        {
            // Any earlier action in the same slot is removed before the new one is stored.
            ClearContextAction(context);
            TAction action = new TAction();
            if (context != null)
                context.Items[ContextAction] = action;
            else _threadAction = action;

            // Config must be set here, before setCrossAppHeader reads jalverel_id_secret.
            action.app = app;
            action.Config = app.Config;

            //cross application trace
            if (context != null && context.Request != null)
                action.setCrossAppHeader(context.Request.Headers);

            // A parent's x field supplies the TransactionId; without one, a new GUID is used.
            if (string.IsNullOrEmpty(action.TransactionId)) action.TransactionId = Time.GUID;

            return action;
        }

        public static TAction GetContextAction()
        {
            return GetContextAction(HttpContext.Current);
        }
        public static TAction GetContextAction(HttpContext context)
        {
            // An action stored under a context is not visible once that context is gone; the
            // thread-static slot is used only when there is no context.
            if (context != null)
                return (TAction)context.Items[ContextAction];
            else return _threadAction;
        }

        public static void SetContextAction(HttpContext context, TAction action)
        {
            // Stores the action in the context when there is one, otherwise in the thread-static
            // slot, as GetContextAction expects.
            if (context != null)
                context.Items[ContextAction] = action;
            else _threadAction = action;
        }

        public static void ClearContextAction()
        {
            ClearContextAction(HttpContext.Current);
        }
        public static void ClearContextAction(HttpContext context)
        {
            // Clears only the slot that matches: the context entry when there is a context,
            // otherwise this thread's field.
            if (context != null)
                context.Items.Remove(ContextAction);
            else _threadAction = null;
        }
    }
}
