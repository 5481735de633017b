/*
 * Records one request or background run for performance reporting. CreateContextAction stores it
 * in HttpContext.Items, or in a thread-static field when there is no context, and GetContextAction
 * finds it again. While it runs, the Set methods add SQL, Memcached, Redis, MongoDB, MQ and
 * outbound HTTP timings to per-kind totals. FunctionEnter and FunctionLeave keep a call stack, a
 * list of kept calls and per-component times. Callers set Server, the total duration, before
 * Finish, the headers or the code-time values, since Code and hasTracer read it. Finish closes
 * every open call and captures request details, and addMetricToQueue hands the action to its
 * application unless it is ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Web;

using JalveRel.Tool;
using JalveRel.Tool.Constant;

namespace JalveRel.Metric
{
    public class Action
    {
        public enum NameLevel
        {
            ByURI = 1,
            ByMQ = 2,
            ByASP = 3, // ASP.NET
            ByRoute = 4, // MVC Action
            ByFrame = 5, // WCF&Srevice ,WebApi...
            Frozen = 6	// force name for WCF etc..
        }

        /// <summary>
        /// The HttpContext.Items key shared by CreateContextAction, GetContextAction and
        /// ClearContextAction.
        /// </summary>
        private const string ContextAction = "jalverel.action";
        /// <summary>
        /// Holder used when there is no HttpContext; being thread-static, each thread sees only its
        /// own action until ClearContextAction(null) resets it.
        /// </summary>
        [ThreadStatic] private static Metric.Action _threadAction;
        public JalveRel.IO.Application app;
        public JalveRel.IO.ConfigItem Config;
        public NameLevel NamingLevel;
        public string URI;

        public long EPOCH;
        /// <summary>
        /// The baseline that hooks pass to Time.DiffTicks to compute Server.
        /// </summary>
        public long StartTicks;

        #region Status
        /// <summary>
        /// Queue is milliseconds spent before the request reached the app, from the X-Queue-Start
        /// header; Server is the total duration, set by whoever ends the action.
        /// </summary>
        public int Queue;
        public int Server;

        public List<Sql> SqlList;
        public int sumSQL;

        public List<External> ExternalList;
        public int sumExternal;

        public string MemcacheHost; //memcached服务器
        public Dictionary<string, NoSql> MemcacheHash;
        public int sumMemcache;

        public string RedisHost;//redis服务器
        //操作+redis服务器
        public Dictionary<string, NoSql> RedisHash;
        public int sumRedis;

        //操作+mongo服务器
        public Dictionary<string, NoSql> MongoHash;
        public int sumMongo;

        public List<MQ> MQList;
        public int sumMQ;

        /// <summary>
        /// Holds only the latest error: SetError overwrites class name, message and stack each
        /// time.
        /// </summary>
        public UniqueException Error;
        public int StatusCode;
        /// <summary>
        /// Hash of the last root exception turned into a UniqueException, so the same exception
        /// reported twice in a row is counted once.
        /// </summary>
        private int _exceptionHashCode;
        /// <summary>
        /// Raised by SetLogException(string) and GetUniqueException, lowered by IgnoreException.
        /// </summary>
        public int ExceptionCount;
        #endregion

        #region Transaction
        /// <summary>
        /// Set from a ";f=1" marker in the parent id, and makes hasTracer true.
        /// </summary>
        public bool ForceTrace; // force capture
        private string _tracerId;
        public string TransactionId;
        public string Tracer;
        private string _TransactionParent;
        /// <summary>
        /// Set when an outbound call's transaction data contains a "tr" key, so a traced callee
        /// makes this action traced too.
        /// </summary>
        public bool ChildHasTracer;
        private bool _ignored;
        #endregion

        /// <summary>
        /// Chooses the WebAction or BackgroundAction prefix of ActionName and whether ApdexName
        /// exists.
        /// </summary>
        public bool IsWebAction = true;

        #region Actionname
        private string _name = string.Empty;
        /// <summary>
        /// The getter adds the prefix but the setter stores the raw value: setting "X" reads back
        /// "WebAction/X", so assigning ActionName to itself would stack a second prefix.
        /// </summary>
        public string ActionName
        {
            get { return string.Format("{0}/{1}", IsWebAction ? "WebAction" : "BackgroundAction", _name); }
            set { _name = value; }
        }
        /// <summary>
        /// Background actions have no Apdex name and return null.
        /// </summary>
        public string ApdexName
        {
            get
            {
                if (IsWebAction)
                {
                    return string.Format("Apdex/{0}", _name);
                }
                return null;
            }
        }
        /// <summary>
        /// Looked up with the full prefixed name; app must be set, as CreateContextAction does.
        /// </summary>
        public int ApdexT
        {
            get { return app.Config.ApdexT(ActionName); }
        }
        #endregion

        #region CPU
        /// <summary>
        /// Time not spent in SQL, cache, database or external calls, clamped at zero. Example:
        /// Server 500, sumSQL 120, sumRedis 30, sumExternal 200 gives 150. MQ time is not
        /// subtracted.
        /// </summary>
        public int Code
        {
            get
            {
                int r = Server - sumSQL - sumRedis - sumMongo - sumMemcache - sumExternal;
                if (r < 0)
                {
                    r = 0;
                }
                return r;
            }
        }
        /// <summary>
        /// Like Code, but it also subtracts each component's own time, Metric minus ChildsMetric. A
        /// component with Metric 100 and ChildsMetric 40 takes off 60.
        /// </summary>
        public int Remainder
        {
            get
            {
                int r = Server - sumSQL - sumRedis - sumMongo - sumMemcache - sumExternal;
                foreach (KeyValuePair<string, Component> pair in Components)
                {
                    r -= (pair.Value.Metric - pair.Value.ChildsMetric);
                }
                if (r < 0)
                {
                    r = 0;
                }
                return r;
            }
        }
        #endregion

        #region CallStack
        /// <summary>
        /// CallStack holds calls still open; CallTree holds finished calls that FunctionLeave chose
        /// to keep, in the order they finished.
        /// </summary>
        private Stack<Function> CallStack = new Stack<Function>(10);
        public List<Function> CallTree = new List<Function>(10);
        public Function RootFunction;
        /// <summary>
        /// Increasing sequence number handed out by FunctionEnter.
        /// </summary>
        private int _functionSeq = 0;
        #endregion

        #region Component
        public Dictionary<string, Component> Components = new Dictionary<string, Component>();
        #endregion

        #region Params
        public NameValueCollection HttpParams = new NameValueCollection();
        public NameValueCollection CustomParams = new NameValueCollection();
        #endregion

        /// <summary>
        /// The root function is pushed at level 0 and stays open until Finish, so every other call
        /// sits at level 1 or deeper.
        /// </summary>
        public Action()
        {
            EPOCH = JalveRel.Tool.Time.EPOCH;
            StartTicks = JalveRel.Tool.Time.CurrentTicks;

            CallStack = new Stack<Function>();
            RootFunction = new Function(FunctionType.System);
            RootFunction.MethodName = "DotNet::Execute";
            FunctionEnter(RootFunction);
        }

        #region Trace
        /// <summary>
        /// True for any recorded error, a 400, or any status above 401. Example: 404 and 500 count,
        /// while 401 and 399 do not.
        /// </summary>
        public bool FaltError
        {
            get { return Error != null || StatusCode == 400 || StatusCode > 401; }//400 HttpStatusCode.BadRequest,401 HttpStatusCode.Unauthorized

        }

        /// <summary>
        /// The setter takes the value GetParam returns for ";x" as TransactionId and sets
        /// ForceTrace when ";f=1" occurs after position 0. A null value throws at IndexOf.
        /// </summary>
        public string TransactionParent
        {
            get { return _TransactionParent; }
            set
            {
                _TransactionParent = value;
                TransactionId = _TransactionParent.GetParam(";x", ';');
                ForceTrace = _TransactionParent.IndexOf(";f=1") > 0;
            }
        }

        /// <summary>
        /// addMetricToQueue skips ignored actions; setting true also logs the name at debug level.
        /// </summary>
        public bool Ignored
        {
            get { return _ignored; }
            set
            {
                _ignored = value;
                if (_ignored)
                {
                    Notify.Debug(string.Format("{0} is ignored", ActionName));
                }
            }
        }
        #endregion

        /// <summary>
        /// Forced traces always qualify. Otherwise tracing must be enabled, CallTree must be
        /// non-empty, and either a callee reported a tracer or Server reached the action threshold.
        /// </summary>
        public bool hasTracer
        {
            get { return ForceTrace || (Config.action_tracer_enabled && (CallTree.Count > 0 && (ChildHasTracer || Server >= Config.action_tracer_action_threshold))); }
        }

        #region Recorder
        /// <summary>
        /// Generated once on first read and then reused, so the transaction header and the RUM
        /// cookie carry the same id.
        /// </summary>
        public string TracerId
        {
            get { if (_tracerId == null) _tracerId = JalveRel.Tool.Time.GUID; return _tracerId; }
        }

        public void SetSQL(Sql sql)
        {
            // Zero or negative timings are dropped entirely and do not create the list.
            if (sql.Metric <= 0)
            {
                return;
            }
            if (SqlList == null)
            {
                SqlList = new List<Sql>();
            }
            SqlList.Add(sql);

            sumSQL += sql.Metric;
        }
        //设置memcache操作
        public void SetMemcache(string host, string op, int metric)
        {
            if (metric <= 0)
            {
                return;
            }
            if (MemcacheHash == null)
            {
                MemcacheHash = new Dictionary<string, NoSql>();
            }
            // Repeats of the same host and operation add into one NoSql entry. Example: host "h1",
            // op "get" at 5 ms then 7 ms leaves one entry of 12 and raises sumMemcache by 12.
            string key = string.Format("{0}{1}", host, op);
            NoSql noSql;
            if (MemcacheHash.TryGetValue(key, out noSql))
            {
                noSql.Metric += metric;
            }
            else
            {
                noSql = new NoSql(NoSql.DbType.Memcached);
                noSql.Host = host;
                noSql.Operation = op;
                noSql.Metric = metric;
                MemcacheHash.Add(key, noSql);
            }
            sumMemcache += metric;
        }
        //设置redis操作
        public void SetRedis(string host, string db, string op, int metric)
        {
            if (metric <= 0)
            {
                return;
            }
            if (RedisHash == null)
            {
                RedisHash = new Dictionary<string, NoSql>();
            }
            // Entries are merged by host, db and operation run together, the same way SetMemcache
            // merges.
            string key = string.Format("{0}{1}{2}", host, db, op);
            NoSql noSql;
            if (RedisHash.TryGetValue(key, out noSql))
            {
                noSql.Metric += metric;
            }
            else
            {
                noSql = new NoSql(NoSql.DbType.Redis);
                noSql.Host = host;
                noSql.DbName = db;
                noSql.Operation = op;
                noSql.Metric = metric;
                RedisHash.Add(key, noSql);
            }
            sumRedis += metric;
        }
        //设置mongo操作
        public void SetMongo(string host, string db, string table, string op, int metric)
        {
            if (metric <= 0)
            {
                return;
            }
            if (MongoHash == null)
            {
                MongoHash = new Dictionary<string, NoSql>();
            }
            // Entries are merged by host, db, table and operation run together.
            string key = string.Format("{0}{1}{2}{3}", host, db, table, op);

            NoSql noSql;
            if (MongoHash.TryGetValue(key, out noSql))
            {
                noSql.Metric += metric;
            }
            else
            {
                noSql = new NoSql(NoSql.DbType.MongoDB);
                noSql.Host = host;
                noSql.DbName = db;
                noSql.TableName = table;
                noSql.Operation = op;
                noSql.Metric = metric;
                MongoHash.Add(key, noSql);
            }
            sumMongo += metric;
        }
        //设置队列记录
        public void SetMQ(MQ mq)
        {
            // Unlike the other setters there is no zero-metric filter: every MQ record is listed
            // and its metric added.
            if (MQList == null)
            {
                MQList = new List<MQ>();
            }
            MQList.Add(mq);
            sumMQ += mq.Metric;
        }

        public void SetError(Exception exception, string append = "")
        {
            // The innermost exception is reported, with the appended text after a space.
            // IgnoreException then clears any logged call holding the same exception, so it is not
            // reported twice.
            Exception e = GetRootException(exception);
            SetError(e.GetType().ToString(), e.Message + " " + append, JalveRel.Tool.JsonSerialize.From(new StackTrace(e, true)));
            IgnoreException(e);
        }
        /// <summary>
        /// Reuses an existing Error object, so the last call wins.
        /// </summary>
        private void SetError(string className, string message, string stack)
        {
            if (Error == null)
            {
                Error = new UniqueException();
            }
            Error.ClassName = className;
            Error.Message = message;
            Error.Stack = stack;
        }
        public void SetLogException(string msg, string methodName = "")
        {
            // An empty or null message is ignored. The entry is entered and left at once, and
            // because its Exception is set, FunctionLeave always keeps it in CallTree.
            if (!string.IsNullOrEmpty(msg))
            {
                Function f = new Function(FunctionType.Code);
                f.MethodName = methodName;
                f.Exception = new UniqueException(msg, Config.ExceptionStack_Enabled);
                ExceptionCount++;
                FunctionEnter(f);
                FunctionLeave(f);
            }
        }
        public void SetLogException(Exception exception, string methodName = "", string appendMsg = "")
        {
            Function f = new Function(FunctionType.Code);
            f.MethodName = methodName;
            // ExceptionCount is raised inside GetUniqueException. A repeat of the last root
            // exception yields null here, and the call is then kept only on its type.
            f.Exception = GetUniqueException(exception, appendMsg);

            FunctionEnter(f);
            FunctionLeave(f);
        }
        //创建headers上报的异常类
        public UniqueException GetUniqueException(Exception exception, string appendMsg = "", bool isExternal = false)
        {
            Exception e = GetRootException(exception);
            // Only back-to-back repeats are caught, because a single hash is remembered. A, A, B
            // gives A, null, B.
            if (_exceptionHashCode == e.GetHashCode())
            {
                return null;
            }
            _exceptionHashCode = e.GetHashCode();
            ExceptionCount++;
            return new UniqueException(e, _exceptionHashCode, appendMsg, Config.ExceptionStack_Enabled, isExternal);
        }
        /// <summary>
        /// 获取最内层的异常信息
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        private Exception GetRootException(Exception exception)
        {
            // Walks InnerException to the end of the chain; a null input throws.
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            return exception;
        }

        public void IgnoreException(Exception exception)
        {
            // Every kept call whose exception hash matches is cleared, and ExceptionCount is
            // lowered once per match.
            if (CallTree.Count > 0)
            {
                foreach (Function function in CallTree)
                {
                    if (function.Exception != null)
                    {
                        if (function.Exception.HashCode == exception.GetHashCode())
                        {
                            function.Exception = null;
                            ExceptionCount--;
                        }
                    }
                }
            }
        }

        public void SetHttpRequest(string url, long start, int responseHashCode, int statusCode, string txData)
        {
            // Single quotes become double quotes, so the data can be searched for the "tr" key
            // below.
            if (!string.IsNullOrEmpty(txData))
            {
                txData = txData.Replace('\'', '"');//处理单引号
            }
            if (ExternalList == null)
            {
                ExternalList = new List<External>();
            }
            External external = new External();
            external.StartTicks = start;
            external.EndTicks = JalveRel.Tool.Time.CurrentTicks;
            external.Url = url;
            external.StatusCode = statusCode;
            external.ResponseHashCode = responseHashCode;
            external.TransactionData = txData;
            external.MethodName = "System.Net.HttpWebRequest::GetResponse";
            // IndexOf must be above 0, so a "tr" key at the very start of the text does not count.
            if (txData != null && txData.IndexOf("\"tr\"") > 0)
            {
                ChildHasTracer = true;
            }

            external.Metric = JalveRel.Tool.Time.DiffTicks(start, external.EndTicks);
            // A status of 0 marks the call finished at once, and its time is added to sumExternal
            // now; any other status waits for SetHttpResponse to match it by response hash.
            external.finished = (statusCode == 0);
            if (external.finished) sumExternal += external.Metric;
            ExternalList.Add(external);

            // EndTicks is already set, so FunctionLeave keeps these times; entering and leaving at
            // once places the call in the tree at the current depth.
            FunctionEnter(external);
            FunctionLeave(external);
        }

        public void SetHttpRequest(string url, long start, Exception exception)
        {
            if (ExternalList == null)
            {
                ExternalList = new List<External>();
            }
            External external = new External();
            external.StartTicks = start;
            external.EndTicks = JalveRel.Tool.Time.CurrentTicks;
            external.Url = url;
            external.MethodName = "System.Net.HttpWebRequest::GetResponse";
            external.Metric = JalveRel.Tool.Time.DiffTicks(start, external.EndTicks);
            external.finished = true;
            // With the collector off, no exception is attached. With it on, Exception may still be
            // null when this exception repeats the last one.
            if (Config.error_collector_enabled)
            {
                external.SetException(exception);
                external.Exception = GetUniqueException(exception, " URL " + external.Url, true);
            }
            sumExternal += external.Metric;
            ExternalList.Add(external);

            FunctionEnter(external);
            FunctionLeave(external);
        }

        public void SetHttpResponse(int responseHashCode, int streamHashCode)
        {
            // The first unfinished call with a matching response hash gets its end time and adds
            // its metric. It stays unfinished so SetHttpStream can extend it; no match changes
            // nothing.
            if (ExternalList != null)
            {
                foreach (External external in ExternalList)
                {
                    if (external.finished == false)
                    {
                        if (external.ResponseHashCode == responseHashCode)
                        {
                            external.StreamHashCode = streamHashCode;
                            external.EndTicks = JalveRel.Tool.Time.CurrentTicks;
                            external.Metric = JalveRel.Tool.Time.DiffTicks(external.StartTicks, external.EndTicks);
                            sumExternal += external.Metric;
                            return;
                        }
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
                    if (external.finished == false)
                    {
                        if (external.StreamHashCode == streamHashCode)
                        {
                            // The old metric is taken off before the new one is added, so the call
                            // counts once. Example: 80 ms added at response time and 120 ms at
                            // stream end nets 120 in sumExternal.
                            sumExternal -= external.Metric;
                            external.EndTicks = JalveRel.Tool.Time.CurrentTicks;
                            external.Metric = JalveRel.Tool.Time.DiffTicks(external.StartTicks, external.EndTicks);
                            sumExternal += external.Metric;
                            external.finished = true;
                            return;
                        }
                    }
                }
            }
        }
        #endregion

        public void FunctionEnter(Function function)
        {
            if (function == null)
            {
                return;
            }
            // Level is the depth before the push, so the root is 0 and its direct children are 1.
            function.Sequence = _functionSeq++;
            function.Level = CallStack.Count;
            CallStack.Push(function);
        }
        public void FunctionLeave(Function function)
        {
            if (function == null)
            {
                return;
            }
            // A preset EndTicks, as on external calls, is kept.
            if (function.EndTicks == 0)
            {
                function.EndTicks = JalveRel.Tool.Time.CurrentTicks;
            }
            int functionMetric = JalveRel.Tool.Time.DiffTicks(function.StartTicks, function.EndTicks);
            #region tracer
            // Slow non-DB calls get a stack trace; the two skipped frames leave out this method
            // and its caller.
            if (Config.action_tracer_enabled && function.FunctionType != FunctionType.DB && functionMetric >= Config.action_tracer_stack_trace_threshold)
            {
                function.Stack = JalveRel.Tool.JsonSerialize.From(new StackTrace(2, true));
            }
            // Example: threshold 2000 and 3500 elapsed give 3500/100 = 35; a forced trace 800
            // after start gives 8. Integer division.
            int tracerThreshold = Math.Max(ForceTrace ? 1 : Config.action_tracer_action_threshold, Time.DiffTicks(StartTicks)) / 100;

            // A call is kept if it is the root, if its type is External or above and it ran longer
            // than that threshold, if its type is below External, or if it carries an exception.
            if (function.Level == 0 || (function.FunctionType >= FunctionType.External && functionMetric > tracerThreshold) || (function.FunctionType < FunctionType.External || function.Exception != null))
            {
                CallTree.Add(function);
            }
            #endregion

            // The top is popped in every case; parent and component times update only when it was
            // this call.
            if (CallStack.Count > 0 && CallStack.Pop() == function)
            {
                #region component
                if (CallStack.Count > 0)
                {
                    // The parent's ChildsMetric grows, so its own time is Metric minus
                    // ChildsMetric, as Remainder uses.
                    CallStack.Peek().ChildsMetric += functionMetric;
                }
                if (functionMetric > 0 && !string.IsNullOrEmpty(function.MetricName))
                {
                    // Component times are summed by MetricName for modules, components and Code
                    // calls shallower than level 5.
                    if (function.FunctionType == FunctionType.Module ||
                        function.FunctionType == FunctionType.Component ||
                        (function.FunctionType == FunctionType.Code && function.Level < 5))
                    {
                        Component component;
                        if (Components.TryGetValue(function.MetricName, out component))
                        {
                            component.ChildsMetric += function.ChildsMetric;
                            component.Metric += functionMetric;
                        }
                        else
                        {
                            Components.Add(function.MetricName, new Component(functionMetric, function.ChildsMetric));
                        }
                    }
                }
                #endregion
            }
        }
        /// <summary>
        /// Null once the stack is empty, as after Finish.
        /// </summary>
        public Function CallStackTop
        {
            get { return CallStack.Count > 0 ? CallStack.Peek() : null; }
        }

        public void SendTransactionData(HttpResponse response)
        {
            // Without the id secret no header is written.
            if (string.IsNullOrEmpty(Config.jalverel_id_secret))
            {
                return;
            }
            #region TransactionData
            var sb = new System.Text.StringBuilder(128);
            sb.Append("{\"id\":\"");
            sb.Append(Config.jalverel_id_secret.getAppInstanceId());
            sb.Append("\",");
            if (hasTracer)
            {
                sb.Append("\"tr\":1,");
            }
            sb.Append("\"trId\":\"");
            sb.Append(TracerId);
            sb.Append("\",\"action\":\"");
            sb.Append(ActionName);
            sb.Append("\"");
            // The parent's ";r" value is copied unquoted, as written in the parent id.
            string parentR = TransactionParent.GetParam(";r", ';');
            if (!string.IsNullOrEmpty(parentR))
            {
                sb.Append(",\"r\":");
                sb.Append(parentR);
            }
            sb.Append(",\"time\":{\"duration\":");
            sb.Append(Server);
            sb.Append(",\"qu\":");
            sb.Append(Queue);
            // Each per-kind total appears only if that kind's collection was ever created. Example
            // shape:
            // {"id":"…","trId":"…","action":"WebAction/x","time":{"duration":500,"qu":0,"code":150}}.
            if (SqlList != null)
            {
                sb.Append(",\"db\":");
                sb.Append(sumSQL);
            }
            if (ExternalList != null)
            {
                sb.Append(",\"ex\":");
                sb.Append(sumExternal);
            }
            if (RedisHash != null)
            {
                sb.Append(",\"rds\":");
                sb.Append(sumRedis);
            }
            if (MemcacheHash != null)
            {
                sb.Append(",\"mc\":");
                sb.Append(sumMemcache);
            }
            if (MongoHash != null)
            {
                sb.Append(",\"mon\":");
                sb.Append(sumMongo);
            }
            sb.Append(",\"code\":");
            sb.Append(Code);
            sb.Append("}}");
            #endregion

            try
            {
                // Any failure to set the header is logged at debug level and the response is left
                // as is.
                response.Headers.Add("X-Jalverel-Tx-Data", sb.ToString());
            }
            catch (Exception e)
            {
                Notify.Debug("set response header: " + e.ToString());
            }
        }

        public void SendRUMCookie(HttpResponse response)
        {
            if (string.IsNullOrEmpty(Config.jalverel_id_secret))
            {
                return;
            }
            #region Cookie
            var sb = new System.Text.StringBuilder(128);
            sb.Append("{\"id\":\"");
            sb.Append(Config.jalverel_id_secret.getAppInstanceId());
            sb.Append("\",\"n\":\"");
            sb.Append(ActionName);
            sb.Append("\",\"tid\":\"");
            sb.Append(TracerId);
            sb.Append("\",\"q\":");
            sb.Append(Queue);
            sb.Append(",\"a\":");
            sb.Append(Server);
            sb.Append("}");
            #endregion

            // The JSON is URL-escaped whole before being set as the JALVEREL_DATA cookie.
            string cookieData = sb.ToString();
            try
            {
                response.Headers.Add("Set-Cookie", "JALVEREL_DATA=" + Uri.EscapeDataString(cookieData));
            }
            catch (Exception e)
            {
                Notify.Debug("set rum header: " + e.ToString());
            }
        }

        public void Finish()
        {
            // HttpContext.Current may be null; the stack is still unwound.
            Finish(HttpContext.Current);
        }

        public void Finish(HttpContext context)
        {
            // Each FunctionLeave pops the top, so the loop ends with an empty stack. The root, at
            // level 0, is added to CallTree last.
            while (CallStack.Count > 0)
            {
                Function function = CallStack.Peek();
                FunctionLeave(function);
            }

            if (context == null)
            {
                return;
            }
            
            if (context.Request == null)
            {
                return;
            }
            
            if (context.Response == null)
            {
                return;
            }
            
            // A status of 300 or more set earlier is kept; lower values are replaced by the
            // response's status.
            if (StatusCode < 300)
            {
                StatusCode = context.Response.StatusCode;
            }
            // Request details are gathered only for traced or failed actions. Any exception while
            // reading them is swallowed.
            if (hasTracer || Error != null)
            {
                try
                {
                    HttpRequest request = context.Request;

                    #region Params

                    // Only query-string values are captured, and keys in the ignore list are then
                    // removed.
                    if (Config.capture_params)
                    {
                        HttpParams.Add(request.QueryString);
                        foreach (var key in HttpParams.AllKeys)
                        {
                            if (Config.ignored_params_list != null && Config.ignored_params_list.Contains(key))
                            {
                                HttpParams.Remove(key);
                            }
                        }
                    }
                    CustomParams.Add(request.Headers);
                    CustomParams.Add("httpStatus", StatusCode.ToString());
                    // The forwarded-for header wins over the socket address.
                    var ip = request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                    if (string.IsNullOrEmpty(ip))
                    {
                        ip = request.ServerVariables["REMOTE_ADDR"];
                    }
                    if(!string.IsNullOrEmpty(ip))
                    {
                        CustomParams.Add("IP", ip);
                    }
                    if (ForceTrace)
                    {
                        CustomParams.Add("Force", "Triggered by jalverel network diagnostics tool");
                    }
                    #endregion
                }
                catch { }
            }
        }

        public void addMetricToQueue()
        {
            // Ignored actions are dropped silently.
            if (Ignored)
            {
                return;
            }
            app.AddMetricToQueue(this);
        }

        #region Context
        public static Metric.Action CreateContextAction(JalveRel.IO.Application app)
        {
            return CreateContextAction(HttpContext.Current, app);
        }
        public static string ParentJalverelId(HttpRequest request)
        {
            // The header wins. Otherwise the User-Agent text after "X-Jalverel-Id/" to its end is
            // used; e.g. "App/1 X-Jalverel-Id/abc;def" gives "abc;def". A marker at position 0 is
            // not found.
            string transactionId = request.Headers.Get("X-Jalverel-Id");
            if (string.IsNullOrEmpty(transactionId))
            {
                string userAgent = request.Headers.Get("User-Agent");
                if (!string.IsNullOrEmpty(userAgent))
                {
                    // Mobile Agent Header
                    int headIndex = userAgent.IndexOf("X-Jalverel-Id/");
                    if (headIndex > 0)
                    {
                        transactionId = userAgent.Substring(headIndex + "X-Jalverel-Id/".Length);
                    }
                }

            }
            return transactionId;
        }
        public static Metric.Action CreateContextAction(HttpContext context, JalveRel.IO.Application app)
        {
            // Any earlier action in the same slot is dropped first.
            ClearContextAction(context);
            Metric.Action action = new Action();
            if (context != null)
            {

                context.Items[ContextAction] = action;
            }
            else
            {
                _threadAction = action;
            }
            action.app = app;
            // Config must be set before the header parsing below, which reads action.Config.
            action.Config = app.Config;
            if (context != null)
            {
                if (context.Request != null)
                {
                    try
                    {
                        // "t=" is read as microseconds, divided by 1000 into milliseconds; "s=" is
                        // read as seconds. Any other form leaves the time at now, giving no queue.
                        // A value that fails to parse throws into the catch below, which also
                        // skips reading the parent id.
                        string queueStart = context.Request.Headers["X-Queue-Start"];
                        if (queueStart != null)
                        {
                            DateTime queueDate = System.DateTime.UtcNow;
                            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                            if (queueStart.StartsWith("t="))
                            {
                                queueDate = unixEpoch.AddMilliseconds(Convert.ToDouble(queueStart.Substring(2)) / 1000);
                            }
                            else if (queueStart.StartsWith("s="))
                            {
                                queueDate = unixEpoch.AddSeconds(Convert.ToDouble(queueStart.Substring(2)));
                            }
                            var span = System.DateTime.UtcNow - queueDate;
                            double queue = Math.Round(span.TotalMilliseconds);
                            // Zero or negative results, as from clock skew, leave Queue at 0.
                            // Example: a stamp 250 ms old gives 250.
                            if (queue > 0)
                            {
                                action.Queue = (int)queue;
                            }
                        }
                        string jalverelId = ParentJalverelId(context.Request);
                        // 解析X-Jalverel-Id头，判断是否是本服务器发出的请求，如果是则保存信息到Transaction
                        // X-Jalverel-Id: clientTransactionId;jalverelTransactionId;action;vType;vData
                        if (Strings.is_same_account(action.Config.jalverel_id_secret, jalverelId))
                        {
                            // The parent id is kept only when is_same_account accepts it against
                            // this app's secret.
                            action.TransactionParent = jalverelId;
                        }

                    }
                    catch (Exception e)
                    {
                        Notify.Debug("get headers: " + e.ToString());
                    }
                }
            }
            //保证至少会有一根自己链接桩
            if (string.IsNullOrEmpty(action.TransactionId))
            {
                // Actions without an accepted parent still get a fresh transaction id.
                action.TransactionId = JalveRel.Tool.Time.GUID;
            }
            return action;
        }

        public static Metric.Action GetContextAction()
        {
            return GetContextAction(HttpContext.Current);
        }
        public static Metric.Action GetContextAction(HttpContext context)
        {
            // An action stored without a context is invisible through a context, and the reverse
            // is also true.
            return context != null ? (Metric.Action)context.Items[ContextAction] : _threadAction;
        }
        public static void ClearContextAction()
        {
            ClearContextAction(HttpContext.Current);
        }
        // 取消注册当前Agent上下文
        public static void ClearContextAction(HttpContext context)
        {
            // Clears only the slot the given context selects: the context's item, or this thread's
            // field when context is null.
            if (context != null)
            {
                context.Items.Remove(ContextAction);
            }
            else
            {
                _threadAction = null;
            }
        }
        #endregion
    }
}
