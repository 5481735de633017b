/*
 * Builds the accumulators and JSON text that carry per-action and per-thread performance data.
 * ProfileResult takes raw thread dumps, sorts each into a web, background or agent bucket with a
 * runnable flag, and serialises the three buckets. The SQL, error, general, component and Apdex
 * items hold running totals that are filled through Update and combined through Merge. Each item's
 * ToJson then writes a positional JSON array. DataHelper builds name keys and the error and trace
 * payloads for one action, including a nested call tree that it rebuilds from the action's flat,
 * sorted function list and prunes before output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using JalveRel.Metric;
using JalveRel.Tool;
using static JalveRel.Tool.Constant;

namespace JalveRel.IO.Data
{
    #region DataItem

    /// <summary>
    /// Sorts sampled thread stacks into three ProfileItem buckets (web, background, agent) and
    /// serialises them with the profile's id, time range and sample count.
    /// </summary>
    public class ProfileResult
    {
        /// <summary>
        /// A thread counts as web when any one of its frames equals one of these entries exactly.
        /// The match is on whole lines, so prefixes or partial names never match.
        /// </summary>
        private string[] WebList = new string[] 
        {
            "System.Web/System.Web.HttpApplication::ExecuteStep",
            "System.Web/System.Web.UI.Page::ProcessRequest",
            "System.Web/System.Web.UI.Page::AsyncPageBeginProcessRequest",
            "System.Web/System.Web.HttpApplication.CallHandlerExecutionStep::OnAsyncHandlerCompletion",
            "System.ServiceModel/System.ServiceModel.Dispatcher.SyncMethodInvoker::Invoke",
            "System.ServiceModel/System.ServiceModel.Dispatcher.AsyncMethodInvoker::InvokeBegin",
            "mscorlib/System.Runtime.Remoting.Channels.ChannelServices::DispatchMessage",
        };

        /// <summary>
        /// A single frame that equals one of these entries marks the whole sample as not runnable.
        /// The flag is then handed to the bucket's Update.
        /// </summary>
        private string[] NoneRunnableList = new string[]
        {
            "mscorlib/System.Threading.Thread::Sleep",
            "mscorlib/System.Threading.WaitHandle::WaitAny",
            "mscorlib/System.Threading.WaitHandle::WaitOne",
            "mscorlib/System.Threading.WaitHandle::WaitAll",
            "System.Web/System.Web.UI.Page::PerformPreRenderComplete",
            "System.Web/System.Web.UI.Page.LegacyPageAsyncInfo::OnAsyncHandlerCompletion",
            "System.Web/System.Web.UI.LegacyPageAsyncTask::OnAsyncTaskCompletion",
        };

        /// <summary>
        /// These four public fields are written by ToJson exactly as callers set them; this class
        /// never assigns them.
        /// </summary>
        public long profileId;
        public long beginTime;
        public long endTime;
        public long sampleCount;

        /// <summary>
        /// Each thread type has its own bucket, and each bucket is owned by this instance.
        /// </summary>
        private ProfileItem webStacktraces = new ProfileItem();
        private ProfileItem backgroundStacktraces = new ProfileItem();
        private ProfileItem agentStacktraces = new ProfileItem();

        enum ThreadType
        {
            Web = 0,
            Background = 1,
            Agent = 2,
        }

        /// <summary>
        /// Expects one sample with a "thread_id:" line, then a "stack:" line, then one frame per
        /// line. Anything else is dropped without an error.
        /// </summary>
        public void Update(string list)
        {
            // Blank lines are removed before the split result is indexed, so an input such as
            // "thread_id:7\n\nstack:\nA" still puts "stack:" at index 1.
            String[] arr = list.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // At least one frame is needed after the two header lines. A text with only the
            // headers has length 2 and is ignored.
            if (arr == null || arr.Length <= 2)
            {
                return;
            }
            if (!(arr[1].Equals("stack:")))
            {
                return;
            }
            if (!(arr[0].StartsWith("thread_id:")))
            {
                return;
            }

            // Background is the default when no frame matches either rule below.
            ThreadType stype = ThreadType.Background;
            bool runnable = true;
            // A frame starting with "JalveRel/" wins over Web even when a web frame was seen
            // earlier. Once the type is Web the web list is no longer scanned, but the loop keeps
            // looking for an agent frame until it finds one.
            for (int i = 2; i < arr.Length; ++i)
            {
                if (arr[i].StartsWith("JalveRel/"))
                {
                    stype = ThreadType.Agent;
                    break;
                }
                else if (stype != ThreadType.Web)
                {
                    foreach (string v in WebList)
                    {
                        if (v.Equals(arr[i]))
                        {
                            stype = ThreadType.Web;
                            break;
                        }
                    }
                }
            }
            // The runnable check uses its own loop and stops at the first match. For example, a
            // stack that contains "mscorlib/System.Threading.Thread::Sleep" anywhere is stored as
            // not runnable.
            for (int i = 2; i < arr.Length; ++i)
            {
                foreach (string v in NoneRunnableList)
                {
                    if (v.Equals(arr[i]))
                    {
                        runnable = false;
                        break;
                    }
                }
                if (!runnable)
                {
                    break;
                }
            }

            // The frames start at offset 2, after the two header lines, when the bucket receives
            // them.
            switch (stype)
            {
                case ThreadType.Web:
                    webStacktraces.Update(runnable, arr, 2);
                    break;
                case ThreadType.Background:
                    backgroundStacktraces.Update(runnable, arr, 2);
                    break;
                case ThreadType.Agent:
                    agentStacktraces.Update(runnable, arr, 2);
                    break;
            }
        }

        /// <summary>
        /// The three buckets are first written into one JSON object keyed Web, Background and
        /// Agent. That text is then passed through JsonSerialize.From and put between quotes, so
        /// "stacktraces" travels as a string value, not as a nested object.
        /// </summary>
        public void ToJson(StringBuilder sb)
        {
            // A separate builder is needed because the stacktraces text must be complete before it
            // can be serialised into the outer object.
            StringBuilder sbStacktraces = new StringBuilder(1024 * 64);
            sbStacktraces.Append("{\"Web\":");
            webStacktraces.ToJson(sbStacktraces);
            sbStacktraces.Append(",\"Background\":");
            backgroundStacktraces.ToJson(sbStacktraces);
            sbStacktraces.Append(",\"Agent\":");
            agentStacktraces.ToJson(sbStacktraces);
            sbStacktraces.Append("}");

            // The "threads" and "runnableThreads" fields are always written as the constant 0.
            sb.Append("{\"profileId\":").Append(profileId)
                .Append(",\"beginTime\":").Append(beginTime)
                .Append(",\"endTime\":").Append(endTime)
                .Append(",\"sampleCount\":").Append(sampleCount)
                .Append(",\"threads\":").Append(0)
                .Append(",\"runnableThreads\":").Append(0)
                .Append(",\"stacktraces\":\"")
                .Append(JsonSerialize.From(sbStacktraces.ToString()))
                .Append("\"}");
        }

        /// <summary>
        /// Collects counts from the web bucket only and appends them to a log file as tab-separated
        /// lines. Nothing is written when no entries come back.
        /// </summary>
        public void Learning()
        {
            // The web bucket fills this dictionary; the number 6 is passed through unchanged.
            Dictionary<string, int> ht = new Dictionary<string, int>();
            webStacktraces.Learning(ht, 6);

            // Each entry becomes a line of the form "count<TAB>key". For example, {"A/B": 3} gives
            // "3\tA/B\n". The order follows the dictionary's enumeration.
            StringBuilder sbtmp = new StringBuilder(1024 * 64);
            foreach(KeyValuePair<string, int> d in ht)
            {
                sbtmp.Append(d.Value);
                sbtmp.Append('\t');
                sbtmp.Append(d.Key);
                sbtmp.Append('\n');
            }

            // Failures in logging or in writing the file are reported through Notify.Error and go
            // no further, so a learning pass never throws to its caller.
            try
            {
                if(sbtmp.Length > 0)
                {
                    Notify.Info("Learning data:" + sbtmp.ToString());
                    // The StreamWriter opens in append mode because its second argument is true,
                    // so data from repeated calls piles up in learning.dat under the home
                    // directory's log folder.
                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(Strings.JalveRelHome + @"\log\learning.dat", true))
                    {
                        sw.Write(sbtmp.ToString());
                    }
                }
            }
            catch(Exception e)
            {
                Notify.Error(e.ToString());
            }
        }
    }

    /// <summary>
    /// SQL追踪数据
    /// </summary>
    public class SQLTraceItem
    {
        /// SQL_TRACE_TIME_IN_SECONDS NUMBER(19) NOT NULL,
        public long SQL_TRACE_TIME_IN_SECONDS;

        /// ACTION_METRIC_NAME VARCHAR2(450 CHAR) NOT NULL,
        public string ACTION_METRIC_NAME;

        /// METRIC_NAME VARCHAR2(450 CHAR) NOT NULL,
        public string METRIC_NAME;

        /// REQUEST_URI VARCHAR2(500 CHAR),
        public string REQUEST_URI;

        /// SQL CLOB (2000 CHAR) NOT NULL,
        public string SQL;

        /// CALL_COUNT NUMBER(19) NOT NULL,
        public long CALL_COUNT;

        /// SUM_PERF NUMBER(19) NOT NULL,
        public long SUM_PERF;

        /// MAX_PERF NUMBER(19) NOT NULL,
        public long MAX_PERF;

        /// MIN_PERF NUMBER(19) NOT NULL,
        public long MIN_PERF;

        /// SQL_PARAMS CLOB (1024 CHAR),
        public string SQL_PARAMS;

        /// <summary>
        /// Sets the names, the SQL text and the extra JSON. All counters stay at zero, so the first
        /// call still has to be recorded with Update.
        /// </summary>
        public SQLTraceItem(TAction action, Sql sql)
        {
            ACTION_METRIC_NAME = action.ActionName;
            METRIC_NAME = sql.MetricName;
            REQUEST_URI = action.URI;
            if (ConfigItem.RecordSQL.OBFUSCATED == action.Config.action_tracer_record_sql)
            {
                SQL = sql.ObfuscateStatement;
            }
            else
            {
                SQL = sql.Statement;
            }

            // Builds a small JSON object from the explain plan and the stack. Both are appended as
            // raw JSON text, not as strings, so each must already be valid JSON.
            StringBuilder sb = new StringBuilder(1024);
            sb.Append('{');
            // The flag records whether a member has been written, so a comma goes in only when
            // both members are present. With neither present the result is "{}".
            bool b = false;
            if (!String.IsNullOrEmpty(sql.Explain))
            {
                sb.Append("\"explainPlan\":").Append(sql.Explain);
                b = true;
            }
            if (!String.IsNullOrEmpty(sql.Stack))
            {
                if (b)
                {
                    sb.Append(',');
                }

                sb.Append("\"stacktrace\":").Append(sql.Stack);
                b = true;
            }
            sb.Append('}');

            SQL_PARAMS = sb.ToString();
        }

        /// <summary>
        /// Adds one call's metric to the running totals.
        /// </summary>
        public void Update(Sql sql)
        {
            long perf = sql.Metric;

            ++CALL_COUNT;
            SUM_PERF += perf;
            // The timestamp follows the slowest call. If calls take 50 and then 80, the time
            // becomes that of the 80 call, and a later tie does not move it.
            if (perf > MAX_PERF)
            {
                MAX_PERF = perf;
                SQL_TRACE_TIME_IN_SECONDS = sql.EPOCH;
            }
            // A stored minimum of zero or less counts as unset, so the first positive value always
            // replaces it. For example, 0 then 30 gives 30, and 30 then 10 gives 10.
            if (MIN_PERF <= 0 || perf < MIN_PERF)
            {
                MIN_PERF = perf;
            }
        }

        /// <summary>
        /// Folds another item's totals into this one, which keeps its own names, SQL text and extra
        /// JSON.
        /// </summary>
        public void Merge(SQLTraceItem oldItem)
        {
            CALL_COUNT += oldItem.CALL_COUNT;
            SUM_PERF += oldItem.SUM_PERF;
            // On equal maxima this item keeps its own trace time. Only a strictly larger maximum
            // brings the other item's time along.
            if (oldItem.MAX_PERF > MAX_PERF)
            {
                MAX_PERF = oldItem.MAX_PERF;
                SQL_TRACE_TIME_IN_SECONDS = oldItem.SQL_TRACE_TIME_IN_SECONDS;
            }
            if (oldItem.MIN_PERF < MIN_PERF)
            {
                MIN_PERF = oldItem.MIN_PERF;
            }
        }

        /// <summary>
        /// Writes one positional row whose order is fixed: time, action name, metric name, URI,
        /// SQL, count, sum, max, min and extra JSON. The two metric names go in as they are, while
        /// the URI, SQL and extra JSON are passed through JsonSerialize.From.
        /// </summary>
        public void ToJson(StringBuilder sb)
        {
            sb.Append('[').Append(SQL_TRACE_TIME_IN_SECONDS)
                .Append(",\"").Append(ACTION_METRIC_NAME)
                .Append("\",\"").Append(METRIC_NAME)
                .Append("\",\"").Append(JsonSerialize.From(REQUEST_URI))
                .Append("\",\"").Append(JsonSerialize.From(SQL))
                .Append("\",").Append(CALL_COUNT)
                .Append(',').Append(SUM_PERF)
                .Append(',').Append(MAX_PERF)
                .Append(',').Append(MIN_PERF)
                .Append(",\"").Append(JsonSerialize.From(SQL_PARAMS))
                .Append("\"]");
        }
    }

    /// <summary>
    /// 错误追踪数据
    /// </summary>
    public class ErrorTraceItem
    {
        // ERROR_TIME_IN_SECONDS NUMBER(19) NOT NULL,
        public long ERROR_TIME_IN_SECONDS;

        // ACTION_METRIC_NAME VARCHAR2(450 CHAR) NOT NULL,
        public string ACTION_METRIC_NAME;

        // HTTP_STATUS NUMBER(10),
        public int HTTP_STATUS;

        // EXCEPTION_CLASS_NAME VARCHAR2(250 CHAR) NOT NULL,
        public string EXCEPTION_CLASS_NAME;

        // ERROR_MESSAGE CLOB (2040 CHAR),
        public string ERROR_MESSAGE;

        // COUNT_OF_ERRORS NUMBER(10) NOT NULL,
        public int COUNT_OF_ERRORS;

        // REQUEST_URI VARCHAR2(500 CHAR),
        public string REQUEST_URI;

        // ERROR_PARAMS CLOB (1044 CHAR),
        public string ERROR_PARAMS;

        // TRACE_GUID CLOB (1040 CHAR),
        public string TRACE_GUID;

        /// <summary>
        /// Records only the action's epoch. The other public fields keep their defaults (null or
        /// zero) unless assigned directly, and the error count starts at zero.
        /// </summary>
        public ErrorTraceItem(TAction action)
        {
            ERROR_TIME_IN_SECONDS = action.EPOCH;
        }

        /// <summary>
        /// Each call counts one more occurrence of this error.
        /// </summary>
        public void Update()
        {
            ++COUNT_OF_ERRORS;
        }

        /// <summary>
        /// Only the count is combined; this item keeps its own time, message and other fields.
        /// </summary>
        public void Merge(ErrorTraceItem oldItem)
        {
            COUNT_OF_ERRORS += oldItem.COUNT_OF_ERRORS;
        }

        /// <summary>
        /// The row order is fixed: time, action name, HTTP status, exception class, message, count,
        /// URI, error params and trace GUID. HTTP_STATUS and COUNT_OF_ERRORS are written as bare
        /// numbers, and the action name is not passed through JsonSerialize.From.
        /// </summary>
        public void ToJson(StringBuilder sb)
        {
            sb.Append('[').Append(ERROR_TIME_IN_SECONDS)
                .Append(",\"").Append(ACTION_METRIC_NAME).Append("\",")
                .Append(HTTP_STATUS)
                .Append(",\"").Append(JsonSerialize.From(EXCEPTION_CLASS_NAME))
                .Append("\",\"").Append(JsonSerialize.From(ERROR_MESSAGE)).Append("\",")
                .Append(COUNT_OF_ERRORS)
                .Append(",\"").Append(JsonSerialize.From(REQUEST_URI))
                .Append("\",\"").Append(JsonSerialize.From(ERROR_PARAMS))
                .Append("\",\"").Append(JsonSerialize.From(TRACE_GUID))
                .Append("\"]");
        }
    }

    /// <summary>
    /// A plain counter that is written as a one-element JSON array, for example [12].
    /// </summary>
    public class ErrorCounterItem
    {
        public long COUNT;

        public void Update()
        {
            ++COUNT;
        }

        public void Merge(ErrorCounterItem oldItem)
        {
            COUNT += oldItem.COUNT;
        }

        public void ToJson(StringBuilder sb)
        {
            sb.Append('[').Append(COUNT).Append(']');
        }
    }

    /// <summary>
    /// Keeps count, sum, extremes and sum of squares, so a reader can derive the mean and the
    /// variance from one row.
    /// </summary>
    public class GeneralItem
    {
        public long COUNT;
        public long SUM;
        /// <summary>
        /// Neither Update nor Merge changes CUSTOM_SUM, so ToJson writes whatever value it holds.
        /// </summary>
        public long CUSTOM_SUM;
        public long MAX_VALUE;
        public long MIN_VALUE;
        public long SUM_OF_SQUARES;

        /// <summary>
        /// For example, values 3 and 4 leave COUNT 2, SUM 7, MAX 4, MIN 3 and SUM_OF_SQUARES 25.
        /// </summary>
        public void Update(long perf)
        {
            ++COUNT;
            SUM += perf;
            if (perf > MAX_VALUE)
            {
                MAX_VALUE = perf;
            }
            // As in the other items, a minimum of zero or less counts as unset and is replaced by
            // the next value.
            if (MIN_VALUE <= 0 || perf < MIN_VALUE)
            {
                MIN_VALUE = perf;
            }
            // The square is computed in long arithmetic, as is the running total.
            SUM_OF_SQUARES += perf * perf;
        }

        /// <summary>
        /// Counts and sums are added together, and the extremes are compared one pair at a time.
        /// </summary>
        public void Merge(GeneralItem oldItem)
        {
            COUNT += oldItem.COUNT;
            SUM += oldItem.SUM;
            if (oldItem.MAX_VALUE > MAX_VALUE)
            {
                MAX_VALUE = oldItem.MAX_VALUE;
            }
            if (oldItem.MIN_VALUE < MIN_VALUE)
            {
                MIN_VALUE = oldItem.MIN_VALUE;
            }
            SUM_OF_SQUARES += oldItem.SUM_OF_SQUARES;
        }

        /// <summary>
        /// The row order is count, sum, custom sum, max, min and sum of squares.
        /// </summary>
        public void ToJson(StringBuilder sb)
        {
            sb.Append('[').Append(COUNT)
                .Append(',').Append(SUM)
                .Append(',').Append(CUSTOM_SUM)
                .Append(',').Append(MAX_VALUE)
                .Append(',').Append(MIN_VALUE)
                .Append(',').Append(SUM_OF_SQUARES)
                .Append(']');
        }
    }

    /// <summary>
    /// 子组件数据
    /// </summary>
    public class ComponentItem
    {
        /// count  NUMBER (10) NOT NULL,
        public long COUNT;

        /// sum_perf NUMBER (19) NOT NULL,
        public long SUM_PERF;

        /// sum_exclusive NUMBER (19) NOT NULL,
        public long SUM_PERF_EXCLUSIVE;

        /// MAX_PERF_EXCLUSIVE NUMBER(19) NOT NULL,
        public long MAX_PERF_EXCLUSIVE;

        /// MIN_PERF_EXCLUSIVE NUMBER(19) NOT NULL,
        public long MIN_PERF_EXCLUSIVE;

        /// SUM_PERF_EXCLUSIVE_SQUARES NUMBER(19) NOT NULL
        public long SUM_PERF_EXCLUSIVE_SQUARES;

        /// <summary>
        /// The total time goes only into SUM_PERF. The minimum, maximum and sum of squares track
        /// the exclusive time alone. For example, Update(100, 40) adds 100 to SUM_PERF and 40 to
        /// SUM_PERF_EXCLUSIVE, and adds 1600 to the squares.
        /// </summary>
        public void Update(long perf, long exclusive)
        {
            ++COUNT;
            SUM_PERF += perf;
            SUM_PERF_EXCLUSIVE += exclusive;
            if (exclusive > MAX_PERF_EXCLUSIVE)
            {
                MAX_PERF_EXCLUSIVE = exclusive;
            }
            // A minimum of zero or less counts as unset, so a first exclusive value of 40 becomes
            // the minimum.
            if(MIN_PERF_EXCLUSIVE <= 0 || exclusive < MIN_PERF_EXCLUSIVE)
            {
                MIN_PERF_EXCLUSIVE = exclusive;
            }
            SUM_PERF_EXCLUSIVE_SQUARES += exclusive * exclusive;
        }

        /// <summary>
        /// The minimum is compared directly, so a stored zero on either side is kept as the smaller
        /// value.
        /// </summary>
        public void Merge(ComponentItem oldItem)
        {
            COUNT += oldItem.COUNT;
            SUM_PERF += oldItem.SUM_PERF;
            SUM_PERF_EXCLUSIVE += oldItem.SUM_PERF_EXCLUSIVE;
            if (oldItem.MAX_PERF_EXCLUSIVE > MAX_PERF_EXCLUSIVE)
            {
                MAX_PERF_EXCLUSIVE = oldItem.MAX_PERF_EXCLUSIVE;
            }
            if (oldItem.MIN_PERF_EXCLUSIVE < MIN_PERF_EXCLUSIVE)
            {
                MIN_PERF_EXCLUSIVE = oldItem.MIN_PERF_EXCLUSIVE;
            }
            SUM_PERF_EXCLUSIVE_SQUARES += oldItem.SUM_PERF_EXCLUSIVE_SQUARES;
        }

        /// <summary>
        /// The row order is count, total, exclusive total, exclusive max, exclusive min and
        /// exclusive sum of squares.
        /// </summary>
        public void ToJson(StringBuilder sb)
        {
            sb.Append('[').Append(COUNT)
                .Append(',').Append(SUM_PERF)
                .Append(',').Append(SUM_PERF_EXCLUSIVE)
                .Append(',').Append(MAX_PERF_EXCLUSIVE)
                .Append(',').Append(MIN_PERF_EXCLUSIVE)
                .Append(',').Append(SUM_PERF_EXCLUSIVE_SQUARES)
                .Append(']');
        }
    }

    /// <summary>
    /// Sorts responses into satisfied, tolerating and frustrated against a threshold T that is set
    /// through SetT.
    /// </summary>
    public class ApdexItem
    {
        /// COUNT_SATISFIED
        public long COUNT_SATISFIED;

        /// COUNT_TOLERATING
        public long COUNT_TOLERATING;

        /// COUNT_FRUSTRATED
        public long COUNT_FRUSTRATED;

        /// APDEX_T_IN_MILLIS
        public long APDEX_T_IN_MILLIS;

        /// <summary>
        /// Only later Update calls use the new threshold; counts already taken are not re-sorted.
        /// </summary>
        public void SetT(long t)
        {
            APDEX_T_IN_MILLIS = t;
        }

        /// <summary>
        /// A response with the fault flag set is always frustrated, whatever its time.
        /// </summary>
        public void Update(bool falt, long perf)
        {
            if (falt)
            {
                ++COUNT_FRUSTRATED;
            }
            else
            {
                // With T = 500: 400 is satisfied, 1500 is tolerating because it is above 500 but
                // not above 2000, and 2500 is frustrated. With T still at its default of 0, any
                // positive time above 0 counts as frustrated.
                if (perf <= APDEX_T_IN_MILLIS)
                {
                    ++COUNT_SATISFIED;
                }
                else if (perf > 4 * APDEX_T_IN_MILLIS)
                {
                    ++COUNT_FRUSTRATED;
                }
                else
                {
                    ++COUNT_TOLERATING;
                }
            }
        }

        /// <summary>
        /// Merge adds the three counts and keeps this item's threshold.
        /// </summary>
        public void Merge(ApdexItem oldItem)
        {
            COUNT_SATISFIED += oldItem.COUNT_SATISFIED;
            COUNT_TOLERATING += oldItem.COUNT_TOLERATING;
            COUNT_FRUSTRATED += oldItem.COUNT_FRUSTRATED;
        }

        /// <summary>
        /// The row order is satisfied, tolerating, frustrated and threshold.
        /// </summary>
        public void ToJson(StringBuilder sb)
        {
            sb.Append('[').Append(COUNT_SATISFIED)
                .Append(',').Append(COUNT_TOLERATING)
                .Append(',').Append(COUNT_FRUSTRATED)
                .Append(',').Append(APDEX_T_IN_MILLIS)
                .Append(']');
        }
    }

    /// <summary>
    /// 数据帮助函数
    /// </summary>
    public static class DataHelper
    {
        /// <summary>
        /// Builds a JSON name key such as {"name":"DB/x","parent":"Action/y"}. The key and the
        /// action name are inserted unescaped, and the doubled braces in the format produce literal
        /// braces.
        /// </summary>
        public static string ComponentName(String key, String actionName) 
        {
            return string.Format("{{\"name\":\"{0}\",\"parent\":\"{1}\"}}", key, actionName);
        }

        /// <summary>
        /// Builds the single-field variant of the key, for example {"name":"Foo"}.
        /// </summary>
        public static string GeneralName(String key)
        {
            return string.Format("{{\"name\":\"{0}\"}}", key);
        }

        /// <summary>
        /// Builds two entry-transaction names from a parent string whose first field runs up to the
        /// first ';'.
        /// </summary>
        public static String[] EntryTraceName(String TransactionParent)
        {
            // When there is no ';' (IndexOf returns -1), or the string starts with ';' (index 0),
            // no names are made and an empty array comes back.
            int idxEnd = TransactionParent.IndexOf(';');
            if (idxEnd > 0)
            {
                String nbuFrom = Strings.getAppInstanceId(TransactionParent.Substring(0, idxEnd));
                // The protocol comes from the ";p" parameter. When that parameter is missing or
                // empty, "http" is used.
                String protocol = Strings.GetParam(TransactionParent, ";p", ';');
                if (String.IsNullOrEmpty(protocol))
                {
                    protocol = "http";
                }
                return new String[]
                {
                    string.Format("{{\"name\":\"EntryTransaction/NULL/{0}\"}}", nbuFrom),
                    string.Format("{{\"name\":\"EntryTransaction/{0}/{1}\"}}", protocol, nbuFrom),
                };
            }
            // Callers get an empty array rather than null, so they can loop over the result
            // without a check.
            return new String[0];
        }

        /// <summary>
        /// Writes {"params":{...},"requestParams":{...},"stacktrace":...} for an action that has
        /// failed. action.Error must be set, because its Stack is read without a check and appended
        /// as raw JSON.
        /// </summary>
        public static string GetActionErrorParams(TAction action)
        {
            StringBuilder sb = new StringBuilder(1024 * 16);
            sb.Append('{');

            sb.Append("\"params\":{");
            // The flag is false until the first member is written; after that each later member is
            // preceded by a comma. It is reset for the second object.
            bool f = false;
            foreach (String key in action.CustomParams)
            {
                if (f)
                {
                    sb.Append(',');
                }
                else
                {
                    f = true;
                }
                sb.Append('"').Append(key).Append("\":\"");
                JsonSerialize.Append(sb, action.CustomParams[key].ToString());
                sb.Append('"');
            }
            sb.Append('}');

            // Request keys are passed through JsonSerialize.From, while the custom-parameter keys
            // above are appended as they are.
            sb.Append(",\"requestParams\":{");
            f = false;
            foreach (String key in action.HttpParams.Keys)
            {
                if (f)
                {
                    sb.Append(',');
                }
                else
                {
                    f = true;
                }
                sb.Append('"').Append(JsonSerialize.From(key)).Append("\":\"");
                String d = action.HttpParams[key].ToString();
                // Values longer than 130 characters are cut to the first 128 plus "...". A
                // 200-character value therefore becomes 131 characters, while one of exactly 130
                // is kept whole.
                if (d.Length > 130)
                {
                    d = d.Substring(0, 128) + "...";
                }
                JsonSerialize.Append(sb, d);
                sb.Append('"');
            }
            sb.Append('}');

            // The stack goes in without quotes, so it must already be valid JSON text.
            sb.Append(",\"stacktrace\":");
            sb.Append(action.Error.Stack);

            sb.Append('}');
            return sb.ToString();
        }


        /// <summary>
        /// 请求追踪传输格式:
        /// 请求持续时间, GET参数，POST参数，用户属性，调用堆栈
        /// </summary>
        public static string  GetActionTraceData(TAction action)
        {
            // Builds the four-element array [epoch, {request params}, {custom params and optional
            // entryTrace}, call tree].
            StringBuilder sb = new StringBuilder(1024 * 64);
            sb.Append('[');
            /// Start time of the action.
            sb.Append(action.EPOCH);

            /// 第2个参数(用于解析http的相关重要参数)
            sb.Append(",{");
            // The comma and truncation rules are the same as in GetActionErrorParams.
            bool f = false;
            foreach (String key in action.HttpParams.Keys)
            {
                if (f)
                {
                    sb.Append(',');   
                }
                else
                {
                    f = true;
                }
                sb.Append('"').Append(JsonSerialize.From(key)).Append("\":\"");
                String c = action.HttpParams[key].ToString();
                if (c.Length > 130)
                {
                    c = c.Substring(0, 128) + "...";
                }
                JsonSerialize.Append(sb, c);
                sb.Append('"');
            }
            sb.Append("},{");

            /// 第3个参数 都为自定义参数custom
            f = false;
            // The flag carries on after this loop, so the entryTrace member below gets a leading
            // comma only when custom parameters were written.
            foreach (String key in action.CustomParams)
            {
                if (f)
                {
                    sb.Append(',');
                }
                else
                {
                    f = true;
                }
                sb.Append('"').Append(key).Append("\":\"");
                JsonSerialize.Append(sb, action.CustomParams[key].ToString());
                sb.Append('"');
            }

            // entryTrace is added only when the action has a parent string and the ";e" parameter
            // inside it is not empty.
            if (!String.IsNullOrEmpty(action.TransactionParent))
            {
                String e = Strings.GetParam(action.TransactionParent, ";e", ';');
                if (!String.IsNullOrEmpty(e))
                {
                    if (f)
                    {
                        sb.Append(',');
                    }

                    // applicationId comes from the text before the first ';' in the parent string.
                    // The time object holds the server and queue values, and the optional sums
                    // follow it.
                    sb.Append("\"entryTrace\":{\"applicationId\":\"").Append(JsonSerialize.From(Strings.getAppInstanceId(action.TransactionParent.Substring(0, action.TransactionParent.IndexOf(';')))))
                        .Append("\",\"transactionId\":\"").Append(action.TransactionId)
                        .Append("\",\"externalId\":\"").Append(JsonSerialize.From(e))
                        .Append("\",\"time\":{\"duration\":").Append(action.Server)
                        .Append(",\"qu\":").Append(action.Queue);

                    // Each optional sum is written only when its list or hash exists. A null
                    // SqlList, for example, leaves out "db" entirely instead of writing 0.
                    if (action.SqlList != null)
                    {
                        sb.Append(",\"db\":");
                        sb.Append(action.sumSQL);
                    }
                    if (action.ExternalList != null)
                    {
                        sb.Append(",\"ex\":");
                        sb.Append(action.sumExternal);
                    }
                    if (action.RedisHash != null)
                    {
                        sb.Append(",\"rds\":");
                        sb.Append(action.sumRedis);
                    }
                    if (action.MemcacheHash != null)
                    {
                        sb.Append(",\"mc\":");
                        sb.Append(action.sumMemcache);
                    }
                    if (action.MongoHash != null)
                    {
                        sb.Append(",\"mon\":");
                        sb.Append(action.sumMongo);
                    }
                    // The two closing braces close the "time" object and then the "entryTrace"
                    // object.
                    sb.Append(",\"code\":").Append(action.Code)
                        .Append("}}");
                }
            }

            // This closes the third element, the custom object.
            sb.Append("},");

            // The action's error is copied onto the root function before serialisation, so it
            // appears as the root node's "exception".
            if (action.Error != null)
            {
                action.RootFunction.Exception = action.Error;
            }

            // CallTreeToJson returns "[]" on failure, so the outer array stays well formed.
            sb.Append(CallTreeToJson(action));
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Writes one node and then its children as [start, end, "metric", "url", 1, "class",
        /// "method", {params}, [children]]. It returns false, writing nothing, for a pruned node.
        /// The caller uses that result to decide on commas.
        /// </summary>
        private static bool outputCallTree(TAction action, StringBuilder msg, TreeNode node, int threshold, bool isFirstNode)
        {
            Function f = node.function;

            // A node is pruned only when all of these hold: it is off the key path, its Level is
            // above 5, it is a plain Code function, it takes no longer than the threshold, and it
            // has no exception. Its children are then dropped with it.
            if(!node.isKeyPath && f.Level > 5 && f.FunctionType == FunctionType.Code)
            {
                if ((Time.DiffTicks(f.StartTicks, f.EndTicks) <= threshold) && f.Exception == null)
                {
                    return false;
                }
            }

            // Every node except the first one written at its level is preceded by a comma.
            if(!isFirstNode)
            {
                msg.Append(',');
            }

            msg.Append('[');
            /// 相对方法开始时间 += (call.getStartTime() - getTxorigMS())
            msg.Append(Time.DiffTicks(action.StartTicks, f.StartTicks));

            /// 方法响应时间 += call.getMethodResponsetime()
            msg.Append(',');
            // This second value is also an offset from the action's start, taken at the function's
            // end, not a duration.
            msg.Append(Time.DiffTicks(action.StartTicks, f.EndTicks));

            /// 度量名 += call.getMetricName()
            msg.Append(",\"");
            msg.Append(f.MetricName);

            /// URL += call.getSample()
            msg.Append("\",\"");
            // A URL is written only for HTTP functions. Every other type leaves an empty string.
            if (f.FunctionType == FunctionType.HTTP)
            {
                msg.Append(JsonSerialize.From(((External)f).Url));
            }

            /// Scope += "JalveRel"      固定不可修改
            msg.Append("\",1,\"");
            // The name is split at the first "::". For example, "Ns.Cls::Run" gives class "Ns.Cls"
            // and method "Run". Without "::", or with "::" at index 0, the class is empty and the
            // whole name goes in the method field.
            int idx = f.MethodName.IndexOf("::");
            if (idx > 0)
            {
                /// Class += call.getClassName()
                msg.Append(f.MethodName.Substring(0, idx));

                /// Method += call.getMethodName()
                msg.Append("\",\"");
                msg.Append(f.MethodName.Substring(idx + 2));
            }
            else
            {
                msg.Append("\",\"");
                msg.Append(f.MethodName);
            }

            /// Params : call.getParams()      方法参数
            msg.Append("\",{");
            // This flag stays true while the params object is still empty, and decides whether
            // each later member needs a leading comma.
            bool olf = true;
            if (f.FunctionType == FunctionType.DB && ConfigItem.RecordSQL.OFF != action.Config.action_tracer_record_sql)
            {
                msg.Append("\"sql\":\"");
                Sql functionSql = f as Sql;
                if(ConfigItem.RecordSQL.OBFUSCATED == action.Config.action_tracer_record_sql)
                {
                    msg.Append(JsonSerialize.From(functionSql.ObfuscateStatement));
                }else{
                    msg.Append(JsonSerialize.From(functionSql.Statement));
                }
                msg.Append('"');
                // The stack and the explain plan are appended as raw JSON, unquoted, and only when
                // they are not null.
                if(functionSql.Stack != null)
                {
                    msg.Append(",\"stacktrace\":");
                    msg.Append(functionSql.Stack);
                }
                if (functionSql.Explain != null)
                {
                    msg.Append(",\"explainPlan\":");
                    msg.Append(functionSql.Explain);
                }
                olf = false;
            }
            else if (f.Stack != null)
            {
                msg.Append("\"stacktrace\":");
                msg.Append(f.Stack);
                olf = false;
            }

            // Transaction data from an outgoing HTTP call is attached together with this action's
            // transaction id, and only when it is non-empty. The data itself is appended unquoted.
            if(f.FunctionType == FunctionType.HTTP &&
                ((External)f).TransactionData != null &&
                ((External)f).TransactionData.Length > 0)
            {
                if (!olf)
                {
                    msg.Append(',');
                }
                msg.Append("\"txId\":\"").Append(action.TransactionId).Append("\",\"txData\":");
                msg.Append(((External)f).TransactionData);
                olf = false;
            }

            // For MQ functions the external id is added as a quoted string and is not passed
            // through JsonSerialize.From.
            if(f.FunctionType == FunctionType.MQ && !String.IsNullOrEmpty(((MQ)f).ExternalId))
            {
                if (!olf)
                {
                    msg.Append(',');
                }
                msg.Append("\"externalId\":\"");
                msg.Append(((MQ)f).ExternalId);
                msg.Append('"');
                olf = false;
            }

            // The exception supplies its own JSON text through ToJson.
            if (f.Exception != null)
            {
                if(!olf)
                {
                    msg.Append(',');
                }
                msg.Append("\"exception\":");
                msg.Append(f.Exception.ToJson());
                olf = false;
            }

            // The children array opens here.
            msg.Append("},[");
            if(node.child != null)
            {
                TreeNode child = node.child;
                // This flag stays true until a child is actually written, so a pruned first child
                // does not leave a stray leading comma.
                bool olf2 = true;
                while(child != null)
                {
                    if(outputCallTree(action, msg, child, threshold, olf2))
                    {
                        olf2 = false;
                    }
                    child = child.sibling;
                }
            }

            // The first bracket closes the children array and the second closes this node's row.
            msg.Append("]]");
            return true;
        }
        /// <summary>
        /// Turns the flat CallTree into a child/sibling tree, marks the key paths, and serialises
        /// the tree from its root. On any exception it logs the function list and returns "[]".
        /// </summary>
        private static String CallTreeToJson(TAction action)
        {
            int idx = 0;

            try
            {
                // The list is sorted in place before the tree is built, and the loop below depends
                // on that order to attach each node.
                action.CallTree.Sort();
                // With an empty CallTree this array has length 0. Assigning index 0 then throws,
                // so control goes to the catch and the method returns "[]".
                TreeNode[] arrNode = new TreeNode[action.CallTree.Count];

                // The first function after sorting becomes the root. Nodes that cannot be placed
                // under it are not output.
                arrNode[idx] = new TreeNode();
                TreeNode parent, currNode, lastNode, child;
                TreeNode root = arrNode[idx];
                root.function = action.CallTree[idx];
                currNode = lastNode = root;

                /// Create child/sibling tree and call 
                for (idx = 1; idx < action.CallTree.Count; ++idx)
                {
                    arrNode[idx] = new TreeNode();
                    lastNode = arrNode[idx];
                    lastNode.function = action.CallTree[idx];

                    // A function that starts before the current node ends becomes that node's
                    // child. For example, with A = [0,100] and then B = [10,40], B becomes A's
                    // child.
                    if (lastNode.function.StartTicks < currNode.function.EndTicks)
                    {
                        lastNode.parent = currNode;
                        currNode.child = lastNode;
                    }
                    else
                    {
                        // Otherwise the code walks up the ancestors to the first one whose end is
                        // at or after the new function's end. The new node becomes the next
                        // sibling of that ancestor's child on the path. Continuing the example, C
                        // = [50,90] starts at or after B's end of 40, climbs to A (90 <= 100), and
                        // so becomes B's sibling.
                        child = currNode;
                        parent = currNode.parent;
                        // If no ancestor encloses the function, the loop ends with the node
                        // unattached, and it does not appear in the output.
                        while (parent != null)
                        {
                            if (lastNode.function.EndTicks <= parent.function.EndTicks)
                            {
                                lastNode.parent = parent;
                                child.sibling = lastNode;
                                break;
                            }
                            else
                            {
                                child = parent;
                                parent = parent.parent;
                            }
                        }
                    }

                    // The next function is always compared against the node just placed.
                    currNode = lastNode;
                    // Every non-Code function and all its ancestors are marked as key path, which
                    // protects them from pruning. The climb stops at the first ancestor already
                    // marked, because everything above it was marked earlier.
                    if (lastNode.function.FunctionType != FunctionType.Code)
                    {
                        lastNode.isKeyPath = true;
                        parent = lastNode.parent;
                        while (parent != null && !parent.isKeyPath)
                        {
                            parent.isKeyPath = true;
                            parent = parent.parent;
                        }
                    }
                }

                StringBuilder msg = new StringBuilder(1024 * 32);
                // The pruning threshold is the server time divided by 100, using integer division;
                // a server time of 2000 gives 20. It is compared with the value of Time.DiffTicks.
                outputCallTree(action, msg, root, action.Server / 100, true);
                return msg.ToString();
            }
            catch (Exception ex)
            {
                // The nested try keeps a failure while building the log message from escaping this
                // method. The log records the exception message, the index reached, and each
                // function's sequence, level, start, end and method name.
                try
                {
                    StringBuilder msg = new StringBuilder();
                    msg.Append("got ");
                    msg.Append(ex.Message);
                    msg.Append(" at node[");
                    msg.Append(idx);
                    msg.Append("], data:");

                    for (int i = 0; i < action.CallTree.Count; ++i)
                    {
                        Function f = action.CallTree[i];
                        if (i > 0)
                        {
                            msg.Append(",");
                        }
                        msg.Append("[");
                        msg.Append(f.Sequence);
                        msg.Append(",");
                        msg.Append(f.Level);
                        msg.Append(",");
                        msg.Append(f.StartTicks);
                        msg.Append(",");
                        msg.Append(f.EndTicks);
                        msg.Append(",");
                        msg.Append(f.MethodName);
                        msg.Append("]");
                    }
                    Notify.Error(msg.ToString());
                }
                catch (Exception ex2)
                {
                    Notify.Error("get calltree detail error: " + ex2.ToString());
                }
            }

            // Only the failure path reaches this line; a successful build returns from inside the
            // try.
            return "[]";
        }
    }
    #endregion
}
