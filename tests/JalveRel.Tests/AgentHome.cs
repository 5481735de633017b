using System;
using System.Collections.Concurrent;
using System.IO;
using JalveRel.IO;
using JalveRel.IO.Data;
using JalveRel.Metric;

namespace JalveRel.Tests
{
    /// <summary>
    /// One agent home for the whole test run: JALVEREL_NET_HOME must be set before the agent
    /// reads its first setting, so every test class derives from this one.
    /// </summary>
    public abstract class AgentHome
    {
        public static readonly string Home;

        static AgentHome()
        {
            Home = Create();
        }

        private static string Create()
        {
            string home = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jalverel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(System.IO.Path.Combine(home, "log"));
            File.WriteAllText(System.IO.Path.Combine(home, "JalveRel.ini"),
                "nbs.agent_log_file_name=" + System.IO.Path.Combine(home, "log", "agent.log") + "\n" +
                "nbs.agent_log_level=DEBUG\n" +
                "nbs.host=127.0.0.1\nnbs.port=9\nnbs.ssl=False\n" +
                "local.delay=3600\n" +
                "local.computername=test-host\n");
            Environment.SetEnvironmentVariable("JALVEREL_NET_HOME", home);
            return home;
        }

        /// <summary>
        /// A transaction on this thread, as a request starts one: named by URI, with tracing
        /// across applications on under the secret "1#3".
        /// </summary>
        protected static TAction Transaction(string name)
        {
            ConfigItem config = new ConfigItem(name) { jalverel_id_secret = "1#3", transaction_tracer_enabled = true };
            TAction action = TAction.CreateContextAction(null, new Application(name) { Config = config });
            action.ActionName = "URI/" + name;
            action.NamingLevel = TAction.NameLevel.ByURI;
            return action;
        }

        /// <summary>
        /// Finishes the transaction and gives the upload text it makes.
        /// </summary>
        protected static string Upload(TAction action)
        {
            action.Server = 2000;
            action.Finish(null);
            TAction.ClearContextAction(null);
            PerformanceData data = new PerformanceData();
            data.SetAction(action);
            return data.ToJson(new ConcurrentDictionary<string, long>());
        }

        public static string Log
        {
            get { return File.ReadAllText(System.IO.Path.Combine(Home, "log", "agent.log")); }
        }
    }
}
