/*
 * Holds one application's agent settings: the constructor sets defaults, then Apply overwrites
 * them key by key from top-level values plus a nested "config" map. Property setters and helpers
 * turn string settings into lists, naming rules and quantile fractions. Per-action Apdex
 * thresholds fall back to a single default. A snapshot of the runtime environment is taken at
 * construction and emitted by ToJson together with the host and application name, and equality
 * goes by application name alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using JalveRel.Tool;
using System.Web.Hosting;
using System.Collections.Concurrent;
using System.Web;
namespace JalveRel.IO
{
    public class ConfigItem : IEqualityComparer<ConfigItem>
    {
        public enum RecordSQL { OFF, OBFUSCATED, RAW };
        /// <summary>
        /// Per-action thresholds that override apdex_t; Apply replaces the whole map rather than
        /// editing it.
        /// </summary>
        private ConcurrentDictionary<string, int> Apdexs = new ConcurrentDictionary<string, int>();
        #region field
        public string app_name;
        public string id;
        public string SessionKey;
        public int dataSentInterval;
        /// <summary>
        /// Default threshold, 500 until Apply reads "apdex_t"; ApdexT returns it for any key
        /// without its own entry.
        /// </summary>
        int apdex_t;
        public bool agent_enabled;

        public bool auto_action_naming;
        public bool ignore_static_resources;
        public List<string> ignored_params_list;
        public List<string> urls_captured_list;
        List<ActionNameRule> action_name_rules;

        public int ExceptionFromLogCount;//最多获取日志中的异常个数
        #endregion field

        /// <summary>
        /// Assigning empty strings to ignored_params and urls_captured runs their setters, so both
        /// lists start empty rather than null. buildEnv runs last to fill Environments.
        /// </summary>
        public ConfigItem(string appName)
        {
            app_name = appName;
            apdex_t = 500;
            agent_enabled = false;
            auto_action_naming = true;
            capture_params = true;
            error_collector_enabled = true;
            action_tracer_enabled = true;
            ignore_static_resources = true;
            action_tracer_action_threshold = 500;
            action_tracer_stack_trace_threshold = 500;
            action_tracer_record_sql = RecordSQL.OBFUSCATED;
            action_tracer_slow_sql = true;
            action_tracer_slow_sql_threshold = 500;
            mq_enabled = false;
            rum_enabled = false;
            rum_mix_enabled = false;
            rum_script = "";
            rum_sample_ratio = 1.0;
            urls_captured = "";
            error_collector_ignored_status_codes = new List<string>();
            ignored_params = "";
            transaction_tracer_enabled = false;

            ExceptionStack_Enabled = false;
            ExceptionFromLogCount = int.Parse(Ini.GetString("nbs.exception.loger_max", "0")); //获取日志中的最大个数
            buildEnv();
        }

        /// <summary>
        /// Re-reads ExceptionFromLogCount from the ini setting. ProcessService.HarvestData calls
        /// this after each harvest, so a changed setting applies from the next interval.
        /// </summary>
        public void ResetData()
        {
            ExceptionFromLogCount = int.Parse(Ini.GetString("nbs.exception.loger_max", "0"));
        }

        public string quantile { get; set; }
        public double[] quartileList { get; set; }

        /// <summary>
        /// Example: with Apdexs holding {"/home": 200}, ApdexT("/home") returns 200 and
        /// ApdexT("/other") returns apdex_t, which is 500 by default. The Count test skips the
        /// lookup when no per-action values were sent.
        /// </summary>
        public int ApdexT(string key)
        {
            int apdext;
            if (Apdexs.Count > 0 && Apdexs.TryGetValue(key, out apdext))
            {
                return apdext;
            }
            else
                return apdex_t;

        }
       
        #region ignore
  
        public bool capture_params { get; set; }
        /// <summary>
        /// Write-only: " a,,b " is trimmed, split on commas and stripped of empty entries, giving
        /// ["a", "b"] in ignored_params_list.
        /// </summary>
        public string ignored_params { set { ignored_params_list = new List<string>(value.Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)); } }
        #endregion ignore

        #region error_collector
        public bool error_collector_enabled { get; set; }
        public List<string> error_collector_ignored_status_codes { get; set; }
        #endregion error_collector

        #region tracer / sql

        public bool action_tracer_enabled { get; set; }
        public int action_tracer_stack_trace_threshold { get; set; }
        public RecordSQL action_tracer_record_sql { get; set; }
        public int action_tracer_action_threshold { get; set; }
        public bool action_tracer_slow_sql { get; set; }
        public int action_tracer_slow_sql_threshold { get; set; }
        #endregion 

        #region jalverel_id
        public string jalverel_id_secret { get; set; }
        #endregion jalverel_id

        #region transaction Tracer
        public bool transaction_tracer_enabled { get; set; }
        #endregion

        #region rum
        public bool rum_enabled { get; set; }
        public bool rum_mix_enabled { get; set; }
        public string rum_script { get; set; }
        public double rum_sample_ratio { get; set; }
        #endregion

        #region mq
        public bool mq_enabled { get; set; }
        #endregion

        #region action name rules
        public string urls_captured
        {
            // Write-only: the literal text backslash followed by n is turned into a real newline
            // before splitting. That escape and a real line break both separate entries, and empty
            // lines are dropped.
            set { urls_captured_list = new List<string>(value.Trim().Replace("\\n", "\n").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)); }
        }
        #endregion action name rules

        #region config data
        public bool ExceptionStack_Enabled { get; set; }
        /// <summary>
        /// A JSON object body without braces, built by buildEnv; ToJson wraps it as the "env"
        /// value.
        /// </summary>
        public string Environments;
        #endregion



        #region private

        /// <summary>
        /// Each Append begins by closing the previous value's quote, so the text reads
        /// ".NET":"…","OS":"…" and so on, and the final quote is added after the plugin list. Any
        /// exception leaves Environments empty and is logged, so ToJson still has a string to
        /// insert.
        /// </summary>
        public void buildEnv()
        {
            try
            {
                StringBuilder sb = new StringBuilder(1024 * 4);

                sb.Append("\".NET\":\"").Append(Environment.Version.ToString());
                // IntPtr.Size is 8 in a 64-bit process, so the OS text gets " x64"; otherwise it
                // gets " x86".
                sb.Append("\",\"OS\":\"").Append(Environment.OSVersion.ToString() + (IntPtr.Size == 8 ? " x64" : " x86"));
                sb.Append("\",\"APP_POOL_ID\":\"").Append(Environment.GetEnvironmentVariable("APP_POOL_ID", EnvironmentVariableTarget.Process));
                sb.Append("\",\"CommandLine\":\"").Append(JsonSerialize.From(Environment.CommandLine));
                sb.Append("\",\"SiteName\":\"").Append(JsonSerialize.From(HostingEnvironment.SiteName));
                sb.Append("\",\"PhysicalPath\":\"").Append(JsonSerialize.From(HostingEnvironment.ApplicationPhysicalPath));
                sb.Append("\",\"VirtualPath\":\"").Append(JsonSerialize.From(HostingEnvironment.ApplicationVirtualPath));
                sb.Append("\",\"ApplicationID\":\"").Append(HostingEnvironment.ApplicationID);

                sb.Append("\",\"Plugin List\":\"");
                System.Reflection.Assembly[] assemblys = System.AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblys.Length; i++)
                {
                    System.Reflection.AssemblyName assemblyName = assemblys[i].GetName();
                    if (i > 0) sb.Append(",");

                    sb.Append(JsonSerialize.From(assemblyName.Name));
                    sb.Append("(");
                    sb.Append(assemblyName.Version.ToString());
                    sb.Append(")");
                }
                sb.Append("\"");
               
                Environments = sb.ToString();
            }
            catch (Exception e)
            {
                Environments = string.Empty;
                Notify.Error(e.ToString());
            }
        }

        /// <summary>
        /// Null, empty or "[]" clears the rules. Otherwise the JSON array is read as dictionaries,
        /// and only entries carrying all three of "name", "match" and "split" become ActionNameRule
        /// objects; the rest are skipped. If parsing throws, the error is logged and the previous
        /// rule list stays in place.
        /// </summary>
        public void SetActionNameRules(string rules)
        {
            if (string.IsNullOrEmpty(rules) || rules.Equals("[]"))
            {
                action_name_rules = null;
                return;
            }

            try
            {
                IList list = JsonDeserializer.Deserialize(rules, 10) as IList;
                List<ActionNameRule> l = new List<ActionNameRule>();
                foreach (IDictionary<string, object> d in list)
                {
                    object s, m, p;
                    if (d.TryGetValue("name", out s) && d.TryGetValue("match", out m) && d.TryGetValue("split", out p))
                    {
                        ActionNameRule r = new ActionNameRule(s, m, p);
                        l.Add(r);
                    }
                }

                action_name_rules = l;
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
        }

        /// <summary>
        /// Rules are tried in the order they arrived and the first non-null name wins. A null
        /// result means no rule matched or none are set.
        /// </summary>
        public string GetActionNameByRules(HttpRequest request, string url)
        {
            if (action_name_rules != null)
            {
                foreach (ActionNameRule r in action_name_rules)
                {
                    string s = r.GetActionName(request, url);
                    if (s != null) return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Each element is read as a whole percentage and divided by 100, so "[50,90,99]" gives
        /// {0.5, 0.9, 0.99}. Values must rise strictly: "[90,50]" throws at the second element.
        /// Both fields are assigned only after the whole array parses, so on any error the previous
        /// quantile and quartileList are kept. Null, empty or "[]" clears both.
        /// </summary>
        void SetQuantile(string q)
        {
            if (string.IsNullOrEmpty(q) || q.Equals("[]"))
            {
                quantile = null;
                quartileList = null;
                return;
            }

            try
            {
                IList list = JsonDeserializer.Deserialize(q, 2) as IList;
                double[] l = new double[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    l[i] = int.Parse(list[i].ToString()) / 100.0;
                    if (i > 0 && l[i] <= l[i - 1])
                        throw new Exception(q + " is invalid");
                }

                quantile = q;
                quartileList = l;
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
            }
        }
        #endregion private

        #region IEqualityComparer
        /// <summary>
        /// Two items are equal when their application names match, whatever their other settings.
        /// GetHashCode uses the same name, so the pair stays consistent.
        /// </summary>
        public bool Equals(ConfigItem a, ConfigItem b)
        {
            return a.app_name == b.app_name;
        }

        public int GetHashCode(ConfigItem obj)
        {
            return obj.app_name.GetHashCode();
        }

        public string ToJson()
        {
            // The output has the shape {"host":"…",
            // "appName":["…"],"language":"ASP.NET","agentVersion":"…","config":{},"env":{…}}. Host
            // and app name are escaped through JsonSerialize.From, and Environments is inserted as
            // is. The buffer is pre-sized to Environments plus 1024 characters for the fixed
            // parts.
            StringBuilder result = new StringBuilder(Environments.Length+1024);
            result.Append("{\"host\":\"").Append(JsonSerialize.From(Strings.HostName()));
            result.Append("\", \"appName\":[\"").Append(JsonSerialize.From(app_name));
            result.Append("\"],\"language\":\"ASP.NET\",\"agentVersion\":\"").Append(Constant.AGENT_VERSION);
            result.Append("\",\"config\":{},\"env\":{").Append(Environments);
            result.Append("}}");

            return result.ToString();
        }
        #endregion IEqualityComparer
        #region config

        /// <summary>
        /// Only keys present in the dictionary change a setting; missing keys keep their current
        /// values. Keys are applied in the order written, and parse errors from Boolean.Parse,
        /// int.Parse or Enum.Parse are not caught here. A bad value therefore ends the call with
        /// earlier keys already applied.
        /// </summary>
        public void Apply(IDictionary<string, object> data)
        {
            object obj;
            if (data.TryGetValue("enabled", out obj))
            {
                agent_enabled = Boolean.Parse(obj.ToString());
            }
            if (data.TryGetValue("applicationId", out obj))
            {
                id = obj.ToString();
            }
            if (data.TryGetValue("jalverelIdSecret", out obj))
            {
                jalverel_id_secret = obj.ToString();
            }
            if (data.TryGetValue("appSessionKey", out obj))
            {
                SessionKey = obj.ToString();
            }

            if (data.TryGetValue("dataSentInterval", out obj))
            {
                dataSentInterval = int.Parse(obj.ToString());
            }

            if (data.TryGetValue("apdex_t", out obj))
            {
                apdex_t = int.Parse(obj.ToString());
            }

            if (data.TryGetValue("actionApdex", out obj))
            {
                IDictionary<string, object> p = obj as IDictionary<string, object>;
                // Replaces the whole map, filled aside and then swapped in so lookups meanwhile see
                // the old one; entries whose value is not an integer are dropped one by one without
                // failing the rest.
                ConcurrentDictionary<string, int> apdexs = new ConcurrentDictionary<string, int>();
                foreach (KeyValuePair<string, object> k in p)
                {
                    try
                    {
                        apdexs.TryAdd(k.Key, int.Parse(k.Value.ToString()));
                    }
                    catch
                    {
                    }
                }
                Apdexs = apdexs;

            }



            // From here on, data refers to the nested "config" map, whose keys carry the "nbs."
            // prefix.
            if (data.TryGetValue("config", out obj))
            {
                data = obj as IDictionary<string, object>;
                if (data.TryGetValue("nbs.auto_action_naming", out obj))
                {
                    auto_action_naming = Boolean.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.capture_params", out obj))
                {
                    capture_params = Boolean.Parse(obj.ToString());
                }
                // Goes through the ignored_params setter, which rebuilds ignored_params_list.
                if (data.TryGetValue("nbs.ignored_params", out obj))
                {
                    ignored_params = obj.ToString();
                }
                if (data.TryGetValue("nbs.error_collector.enabled", out obj))
                {
                    error_collector_enabled = Boolean.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.action_tracer.enabled", out obj))
                {
                    action_tracer_enabled = Boolean.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.action_tracer.action_threshold", out obj))
                {
                    action_tracer_action_threshold = int.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.action_tracer.record_sql", out obj))
                {
                    action_tracer_record_sql = (RecordSQL)Enum.Parse(typeof(RecordSQL), obj.ToString().ToUpper());
                }
                if (data.TryGetValue("nbs.action_tracer.slow_sql", out obj))
                {
                    action_tracer_slow_sql = Boolean.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.action_tracer.slow_sql_threshold", out obj))
                {
                    action_tracer_slow_sql_threshold = int.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.action_tracer.stack_trace_threshold", out obj))
                {
                    action_tracer_stack_trace_threshold = int.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.transaction_tracer.enabled", out obj))
                {
                    transaction_tracer_enabled = Boolean.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.rum.enabled", out obj))
                {
                    rum_enabled = Boolean.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.rum.mix_enabled", out obj))
                {
                    rum_mix_enabled = Boolean.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.rum.sample_ratio", out obj))
                {
                    rum_sample_ratio = double.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.rum.script", out obj))
                {
                    rum_script = obj.ToString();
                }
                if (data.TryGetValue("nbs.ignore_static_resources", out obj))
                {
                    ignore_static_resources = Boolean.Parse(obj.ToString());
                }
                if (data.TryGetValue("nbs.mq.enabled", out obj))
                {
                    mq_enabled = Boolean.Parse(obj.ToString());
                }
                // SetActionNameRules and SetQuantile log their own failures, so a bad rule or
                // quantile string does not stop the remaining keys.
                if (data.TryGetValue("nbs.naming.rules", out obj))
                {
                    SetActionNameRules(obj.ToString());
                }
                if (data.TryGetValue("nbs.quantile", out obj))
                {
                    SetQuantile(obj.ToString());
                }
                if (data.TryGetValue("nbs.error_collector.ignored_status_codes", out obj))
                {
                    // Commas separate the codes and empty entries are dropped: "404,,500" gives
                    // ["404", "500"]. The list is replaced, not extended.
                    error_collector_ignored_status_codes = new List<string>(obj.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }
                if (data.TryGetValue("nbs.exception.stack_enabled", out obj))
                {
                    ExceptionStack_Enabled = Boolean.Parse(obj.ToString());
                }


            }
        }
        #endregion config

    }
}
