/*
 * Runs the agent's web path end to end inside the test process. It hosts the example site's pages
 * in an ASP.NET domain through SiteHost and drives private harvest cycles against a local
 * Collector. It also checks RUM script injection into a RenderStream, queue time from the
 * X-Queue-Start header, and config application with naming rules. SiteHost lives in its own
 * domain, so the test reaches it through a proxy, and WebTests reads private agent state by
 * reflection through Field.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using JalveRel.IO;
using JalveRel.Metric;
using JalveRel.Module;
using JalveRel.Stubs;
using JalveRel.Tool;
using Xunit;

namespace JalveRel.Tests
{
    /// <summary>
    /// The example site's pages in an ASP.NET host inside the test process; its Global.asax hands
    /// the HttpApplication to HttpBegin, as the profiler does.
    /// </summary>
    public class SiteHost : MarshalByRefObject
    {
        /// <summary>
        /// Runs one request through HttpRuntime in the host's domain and returns the rendered
        /// response text; the query is passed without a leading "?".
        /// </summary>
        public string Get(string page, string query)
        {
            StringWriter writer = new StringWriter();
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, query, writer));
            return writer.ToString();
        }

        /// <summary>
        /// What a login to the collector would switch on.
        /// </summary>
        public void EnableAgent()
        {
            Agent.Instance.GetApplication(Strings.GetAppName()).Config.agent_enabled = true;
        }

        /// <summary>
        /// Sleeps half a second before reading, then serializes the private Data of the
        /// application's processService with an empty dictionary.
        /// </summary>
        public string Upload()
        {
            Thread.Sleep(500);
            object process = WebTests.Field(Agent.Instance.GetApplication(Strings.GetAppName()), "processService");
            return ((JalveRel.IO.Data.PerformanceData)WebTests.Field(process, "Data")).ToJson(new ConcurrentDictionary<string, long>());
        }
    }

    public class WebTests : AgentHome
    {
        /// <summary>
        /// Reads a private instance field by name; if no such field exists, GetField returns null
        /// and the call throws.
        /// </summary>
        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>
        /// Builds, finishes and queues one context action with Server set to 5, then clears the
        /// context and waits 300 ms before the caller's next harvest.
        /// </summary>
        static void Queue(Application app, string name)
        {
            TAction action = TAction.CreateContextAction(null, app);
            action.ActionName = name;
            action.Server = 5;
            action.Finish(null);
            action.addMetricToQueue();
            TAction.ClearContextAction(null);
            Thread.Sleep(300);
        }

        [Fact]
        public void RequestsThroughHttpBeginAreRecorded()
        {
            // CreateApplicationHost loads SiteHost from the site's bin folder, so the pages and
            // every built dll are copied into a fresh temp site.
            string site = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            string build = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(Path.Combine(build, "site")))
                File.Copy(file, Path.Combine(site, Path.GetFileName(file)));
            foreach (string file in Directory.GetFiles(build, "*.dll"))
                File.Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)));

            SiteHost host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);
            // This first request comes before EnableAgent, and the Default.aspx count asserted
            // below is 1, so it is not recorded.
            host.Get("Default.aspx", "");
            host.EnableAgent();
            Assert.Contains("Hello from the example site, bob.", host.Get("Default.aspx", "name=bob"));
            // The query's parameter name holds an encoded double quote, which the error's params
            // assertion below expects escaped.
            host.Get("Error.aspx", "a%22b=1");
            string upload = host.Upload();
            Assert.Contains("[{\"name\":\"WebAction/URI/Default.aspx\"},[1,", upload);
            // The failing request is counted in the third Apdex slot.
            Assert.Contains("{\"name\":\"Apdex/URI/Error.aspx\"},[0,0,1,", upload);
            Assert.Contains("{\"name\":\"Errors/Type:System.InvalidOperationException/WebAction/URI/Error.aspx\"},[1]", upload);
            Assert.Contains("the example page failed on purpose", upload);
            // The parameter name is escaped like its value inside the error's params.
            Assert.Contains("\\\"requestParams\\\":{\\\"a\\\\\\\"b\\\":\\\"1\\\"}", upload);
            // HttpModule must also be usable as a standard IHttpModule.
            Assert.IsAssignableFrom<IHttpModule>(new HttpModule());
        }

        [Fact]
        public void HarvestLogsInUploadsUsesIdsAndMergesAfterAFailure()
        {
            // Binding to port 0 and stopping the listener yields a free local port for the
            // Collector.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string data = Path.Combine(Path.GetTempPath(), "collector-" + Guid.NewGuid().ToString("N"));
            Collector collector = new Collector(data, port);
            collector.Start();
            // Ini.Clear drops cached settings so the harvest reads the new nbs.port.
            new Ini(Path.Combine(AgentHome.Home, "JalveRel.ini")).Write("nbs.port", port.ToString());
            Ini.Clear();

            Application app = Agent.Instance.GetApplication("harvest-test");
            object harvest = Field(app, "harvestService");
            // Harvest is private and is invoked directly; the first cycle logs in, which enables
            // the agent and sets the id secret to "1#" plus the config id.
            MethodInfo cycle = harvest.GetType().GetMethod("Harvest", BindingFlags.Instance | BindingFlags.NonPublic);
            cycle.Invoke(harvest, null);
            Assert.True(app.Config.agent_enabled);
            Assert.Equal("1#" + app.Config.id, app.Config.jalverel_id_secret);

            // Four cycles each carry one queued action, and the third runs while the collector is
            // stopped.
            Queue(app, "URI/a");
            cycle.Invoke(harvest, null);
            Queue(app, "URI/a");
            cycle.Invoke(harvest, null);
            collector.Stop();
            Queue(app, "URI/a");
            cycle.Invoke(harvest, null);
            collector.Start();
            Queue(app, "URI/a");
            cycle.Invoke(harvest, null);

            // Only three uploads reach record.txt. The first names the action, the second refers
            // to it by id 1, and the third carries a count of 2 because the failed cycle's data is
            // merged in.
            string[] uploads = File.ReadAllLines(Path.Combine(data, "record.txt")).Where(l => l.Contains("upload perfMetrics")).ToArray();
            Assert.Equal(3, uploads.Length);
            Assert.Contains("\"actions\":[[{\"name\":\"WebAction/URI/a\"},[1,", uploads[0]);
            // Physical memory is the working set of this process, not that plus its private bytes.
            long physical = long.Parse(System.Text.RegularExpressions.Regex.Match(uploads[0], "PhysicalUsed\"},\\[1,(\\d+),").Groups[1].Value);
            // The upper bound is 1.5 times this process's working set, in megabytes.
            Assert.InRange(physical, 1, System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 * 3 / 2 / 1048576);
            Assert.Contains("\"actions\":[[1,[1,", uploads[1]);
            Assert.Contains("\"actions\":[[1,[2,", uploads[2]);
            collector.Stop();
        }

        [Fact]
        public void RumScriptGoesAfterTheHeadTagOfALaterWrite()
        {
            // The config's secret "1#9" supplies id '9' to the injected script.
            TAction action = new TAction();
            action.Config = new ConfigItem("rum-test");
            action.Config.rum_script = "window.r={};(function(){})";
            action.Config.jalverel_id_secret = "1#9";
            action.ActionName = "URI/page";
            MemoryStream output = new MemoryStream();
            RenderStream stream = new RenderStream(action, output, Encoding.UTF8);
            byte[] first = Encoding.UTF8.GetBytes("<!DOCTYPE html>\n<html>");
            byte[] second = Encoding.UTF8.GetBytes("xx<HEAD lang=\"en\"><title>t</title></head><body>yy");
            // The first write has no head tag and passes through unchanged.
            stream.Write(first, 0, first.Length);
            // Offset 2 and length minus 4 drop "xx" and "yy", leaving a write that starts with an
            // upper-case HEAD tag; the script goes right after that tag's ">".
            stream.Write(second, 2, second.Length - 4);
            // A later "<HEAD " is written as is, since the script is injected once.
            stream.Write(second, 2, 6);
            string html = Encoding.UTF8.GetString(output.ToArray());
            // The agent setup is placed inside the rum script, after "(function(){", and closes
            // with "};" before the script's final "})".
            Assert.StartsWith("<!DOCTYPE html>\n<html><HEAD lang=\"en\"><script>window.r={};(function(){ty_rum.agent={id:'9',n:'WebAction/URI/page',", html);
            Assert.EndsWith("};})</script><title>t</title></head><body><HEAD ", html);
        }

        [Theory]
        [InlineData("t={0}000", 5000)]
        [InlineData("s={0}", 5000)]
        [InlineData("{0}", 0)]
        public void QueueStartGivesTheQueueTime(string format, int queue)
        {
            // With the header sent 5000 ms ago, "t=" is read as microseconds (milliseconds plus
            // "000") and "s=" as seconds with three decimals. A bare number yields a queue time
            // asserted from 0.
            TAction action = new TAction();
            action.Config = new ConfigItem("queue-test");
            long sent = Time.TotalMilliseconds - 5000;
            string value = string.Format(format, format.StartsWith("s=") ? (sent / 1000.0).ToString("F3", System.Globalization.CultureInfo.InvariantCulture) : sent.ToString());
            action.setCrossAppHeader(new System.Collections.Specialized.NameValueCollection { { "X-Queue-Start", value } });
            // The extra 4000 ms allow for slow test runs.
            Assert.InRange(action.Queue, queue, queue + 4000);
        }

        [Fact]
        public void ConfigApplyAndNamingRules()
        {
            // The naming rules travel as one JSON string inside the config map, so they are
            // serialized with JsonSerialize.From first.
            ConfigItem config = new ConfigItem("apply-test");
            string rules = "[{\"name\":\"Greeting\",\"match\":{\"method\":1,\"match\":2,\"value\":\"/Default\",\"params\":[{\"type\":1,\"name\":\"name\",\"match\":0}]},\"split\":{\"uri\":\"1\",\"urlParams\":\"name\"}}]";
            config.Apply((IDictionary<string, object>)JsonDeserializer.Deserialize(
                "{\"enabled\":true,\"applicationId\":\"4\",\"appSessionKey\":\"k\",\"apdex_t\":300,\"actionApdex\":{\"WebAction/URI/slow\":900,\"bad\":\"x\"}," +
                "\"config\":{\"nbs.quantile\":\"[50,90]\",\"nbs.action_tracer.record_sql\":\"raw\",\"nbs.naming.rules\":\"" + JsonSerialize.From(rules) + "\"}}", 10));
            Assert.True(config.agent_enabled);
            Assert.Equal("k", config.SessionKey);
            // Per-action apdex overrides the global apdex_t of 300, and the non-numeric "bad"
            // entry does not stop Apply.
            Assert.Equal(900, config.ApdexT("WebAction/URI/slow"));
            Assert.Equal(300, config.ApdexT("WebAction/URI/other"));
            Assert.Equal(ConfigItem.RecordSQL.RAW, config.action_tracer_record_sql);
            // A malformed value stops the keys after it.
            Assert.ThrowsAny<FormatException>(() => config.Apply((IDictionary<string, object>)JsonDeserializer.Deserialize(
                "{\"config\":{\"nbs.mq.enabled\":\"maybe\",\"nbs.quantile\":\"[99]\"}}", 10)));
            // Percent values [50,90] are stored as fractions, and the [99] after the failing key
            // was never applied.
            Assert.Equal(new[] { 0.5, 0.9 }, config.quartileList);

            // The Greeting rule needs the "name" parameter and splits on the URI and that
            // parameter; a request without it, or on another path, gets null.
            Assert.Equal("Greeting/Default.aspx?name=bob", config.GetActionNameByRules(new HttpRequest("", "http://h/Default.aspx", "name=bob"), "/Default.aspx"));
            Assert.Null(config.GetActionNameByRules(new HttpRequest("", "http://h/Default.aspx", "x=1"), "/Default.aspx"));
            Assert.Null(config.GetActionNameByRules(new HttpRequest("", "http://h/Other.aspx", "name=bob"), "/Other.aspx"));
        }
    }
}
