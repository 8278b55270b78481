using Xunit;

namespace WhisperOfTheWorld.Tests
{
    public class ConsoleCommandTests
    {
        [Fact]
        public void StatusReportsTheAuthorityAndTheLocalPlayer()
        {
            using var run = new HostRun();
            string shown = run.Type("wow_status");
            Assert.Contains("authority: True", shown);
            Assert.Contains("[local] Hilde id=4242 biome=Meadows", shown);
        }
    }
}
