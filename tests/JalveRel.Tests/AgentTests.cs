using JalveRel.IO;
using JalveRel.Tool;
using Xunit;

namespace JalveRel.Tests
{
    public class AgentTests : AgentHome
    {
        [Fact]
        public void GetApplicationReadsSettingsAndWritesTheLog()
        {
            string home = AgentHome.Home;
            Application app = Agent.Instance.GetApplication("agent-test");
            Assert.Same(app, Agent.Instance.GetApplication("agent-test"));
            Assert.Equal("test-host", Strings.HostName());
            Assert.Equal("127.0.0.1", Ini.GetString("nbs.host", ""));
            Assert.Contains("create application: agent-test", AgentHome.Log);
            Assert.Equal(home, Strings.JalveRelHome);
        }
    }
}
