/*
 * Checks the profiler side of the agent. Text thread dumps are folded into per-category call trees
 * and a learning file, profile starts are checked and refused while one is running, and a list of
 * the application's own methods is written only once. Files are read back from the log folder
 * under Home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using JalveRel.IO;
using JalveRel.IO.Data;
using Xunit;

namespace JalveRel.Tests
{
    public class ProfileTests : AgentHome
    {
        /// <summary>
        /// Thread dumps in the format the native profiler hands to ProfileService: a thread line,
        /// "stack:", then "Assembly/Type::Method" frames from the root.
        /// </summary>
        const string WebSample = "thread_id:1\nstack:\nSystem.Web/System.Web.HttpApplication::ExecuteStep\nShop/Shop.Cart::Buy\nShop/Shop.Db::Query\n";
        /// <summary>
        /// Same path as WebSample but ending in Thread::Sleep, which counts in a tree node's second
        /// number instead of its first.
        /// </summary>
        const string WaitingSample = "thread_id:2\nstack:\nSystem.Web/System.Web.HttpApplication::ExecuteStep\nShop/Shop.Cart::Buy\nmscorlib/System.Threading.Thread::Sleep\n";
        /// <summary>
        /// A stack rooted in the agent's own harvest loop, expected under Agent rather than Web.
        /// </summary>
        const string AgentSample = "thread_id:3\nstack:\nJalveRel/JalveRel.IO.HarvestService::DoWork\n";

        [Fact]
        public void SamplesFoldIntoTreesAndLearningLines()
        {
            ProfileResult result = new ProfileResult();
            // Two web samples and one waiting sample give ExecuteStep and Buy the counts 2 and 1,
            // Query 2 and 0, and Sleep 0 and 1.
            result.Update(WebSample);
            result.Update(WebSample);
            result.Update(WaitingSample);
            result.Update(AgentSample);
            // This dump has no stack: line, so it adds nothing; if it were counted, Buy would
            // reach 4 in the learning file instead of 3.
            result.Update("thread_id:4\nnot a stack\nShop/Shop.Cart::Buy\n");
            StringBuilder sb = new StringBuilder();
            result.ToJson(sb);
            // The result's JSON holds the trees as a string under stacktraces, which is pulled out
            // before comparing.
            string json = JalveRel.Tool.JsonDeserializer.Deserialize(sb.ToString(), 3) is IDictionary<string, object> d ? (string)d["stacktraces"] : null;
            Assert.StartsWith("{\"Web\":{\"cpuTime\":0,\"threadTraces\":[[[\"System.Web.HttpApplication\",\"ExecuteStep\",0],2,1,[[[\"Shop.Cart\",\"Buy\",0],2,1,[[[\"Shop.Db\",\"Query\",0],2,0,[]],[[\"System.Threading.Thread\",\"Sleep\",0],0,1,[]]]]]]]}", json);
            Assert.Contains("\"Agent\":{\"cpuTime\":0,\"threadTraces\":[[[\"JalveRel.IO.HarvestService\",\"DoWork\",0],1,0,[]]]}", json);

            // The file is deleted first so that the lines read back come only from this Learning
            // call.
            string learned = Path.Combine(Home, "log", "learning.dat");
            File.Delete(learned);
            result.Learning();
            string[] lines = File.ReadAllLines(learned);
            // Each line is a count, a tab, then the frame: Buy is on all three web stacks and
            // Query on two. Frames from System assemblies and mscorlib, including Thread::Sleep,
            // are left out.
            Assert.Contains("3\tShop/Shop.Cart::Buy", lines);
            Assert.Contains("2\tShop/Shop.Db::Query", lines);
            Assert.DoesNotContain(lines, l => l.Contains("System."));
        }

        [Fact]
        public void StartProfileChecksItsArguments()
        {
            ProfileService profile = new ProfileService();
            // Rejected cases: no profileId, a duration that is not a number, and no argument
            // dictionary at all.
            Assert.False(profile.StartProfile(null, null, "", new Dictionary<string, object> { { "duration", 1 }, { "interval", 10 } }));
            Assert.False(profile.StartProfile(null, null, "", new Dictionary<string, object> { { "profileId", 1 }, { "duration", "x" }, { "interval", 10 } }));
            Assert.False(profile.StartProfile(null, null, "", null));
            Assert.True(profile.StartProfile(null, null, "", new Dictionary<string, object> { { "profileId", 5 }, { "duration", 0 }, { "interval", 50 } }));
            // A running server profile is not replaced.
            Assert.False(profile.StartProfile(null, null, "", new Dictionary<string, object> { { "profileId", 6 }, { "duration", 0 }, { "interval", 50 } }));
            // WaitStop lets the running profile finish, and after that a new one is accepted.
            profile.WaitStop();
            Assert.True(profile.StartProfile(null, null, "", new Dictionary<string, object> { { "profileId", 6 }, { "duration", 0 }, { "interval", 50 } }));
            profile.WaitStop();
        }

        [Fact]
        public void UserCodeListHoldsOnlyTheApplicationsOwnMethods()
        {
            Application app = Agent.Instance.GetApplication("usercode-test");
            // The harvest service is read from a private field, and its non-public DoUserCode is
            // invoked by reflection.
            object harvest = WebTests.Field(app, "harvestService");
            string file = Path.Combine(Home, "log", "usercode-test.code");
            harvest.GetType().GetMethod("DoUserCode", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(harvest, null);
            string[] lines = File.ReadAllLines(file);
            Assert.Contains("JalveRel.Tests/JalveRel.Tests.ProfileTests::UserCodeListHoldsOnlyTheApplicationsOwnMethods", lines);
            // Excluded are agent and framework assemblies, generated names containing <, and
            // method names containing __. Every line that reaches the Substring check must contain
            // ::, or Substring(-1) throws.
            Assert.DoesNotContain(lines, l => l.StartsWith("JalveRel/") || l.StartsWith("mscorlib/") || l.StartsWith("System") || l.Contains("<") || l.Substring(l.IndexOf("::")).Contains("__"));
            // ToString, which this class only inherits, must not be listed under it.
            Assert.DoesNotContain(lines, l => l.Contains("::ToString") && l.StartsWith("JalveRel.Tests/JalveRel.Tests.ProfileTests"));
            // An existing list is never rewritten.
            File.WriteAllText(file, "kept");
            harvest.GetType().GetMethod("DoUserCode", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(harvest, null);
            Assert.Equal("kept", File.ReadAllText(file));
        }
    }
}
