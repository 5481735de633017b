/*
 * Checks that the agent returns the same Application for a repeated name and logs its creation in
 * the shared home's agent log.
 */
using JalveRel.IO;
using Xunit;

namespace JalveRel.Tests
{
    public class AgentTests : AgentHome
    {
        [Fact]
        public void GetApplicationReadsSettingsAndWritesTheLog()
        {
            Application app = Agent.Instance.GetApplication("agent-test");
            Assert.Same(app, Agent.Instance.GetApplication("agent-test"));
            Assert.Contains("create application: agent-test", AgentHome.Log);
        }
    }
}
