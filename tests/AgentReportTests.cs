/*
 * Checks that the running agent reports itself to the platform. It first waits for a successful
 * heartbeat update of the agent's managed object in the server's request log. It then waits for a
 * status measurement and asserts its source and the ranges of its values.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvaTra.Tests
{
    [Collection("agent")]
    public class AgentReportTests
    {
        private readonly AgentFixture agent;

        public AgentReportTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void HeartbeatAndStatusMeasurementReachThePlatform()
        {
            // The log line must match exactly: method, path, status 200 and a response body that
            // echoes the agent id.
            AgentFixture.WaitFor(() => agent.Server.RequestLog.Any(l => l == "PUT /inventory/managedObjects/" + agent.AgentId + " 200 {\"id\":\"" + agent.AgentId + "\"}"), "a heartbeat");
            AgentFixture.WaitFor(() => agent.Server.Measurements.Any(m => (string)m["type"] == "hr_AgentStatus"), "an agent status measurement");
            JObject measurement = agent.Server.Measurements.First(m => (string)m["type"] == "hr_AgentStatus");
            Assert.Equal(agent.AgentId, (string)measurement["source"]["id"]);
            JToken status = measurement["hr_AgentStatus"];
            // CPU load is a percentage, so anything from 0 to 100 inclusive passes.
            Assert.InRange((double)status["sysCPU"]["value"], 0, 100);
            Assert.True((double)status["sysAvblMemory"]["value"] > 0);
            Assert.True((double)status["sysAvblStorage"]["value"] > 0);
            Assert.True((double)status["agentMemory"]["value"] > 0);
            Assert.Equal("GB", (string)status["sysAvblStorage"]["unit"]);
        }
    }
}
