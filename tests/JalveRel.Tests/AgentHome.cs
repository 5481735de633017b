using System;
using System.IO;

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

        public static string Log
        {
            get { return File.ReadAllText(System.IO.Path.Combine(Home, "log", "agent.log")); }
        }
    }
}
