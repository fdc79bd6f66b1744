using System.Threading;
using SensorPulse.Services;
using Xunit;

namespace SensorPulse.Tests.Benchmarks
{
    public class NetworkPingServiceTests
    {
        [Fact]
        public void Ping_Loopback_ReceivesReplies()
        {
            var result = new NetworkPingService().PingAsync("127.0.0.1", 2, CancellationToken.None).GetAwaiter().GetResult();

            Assert.True(result.Success, result.Error);
            Assert.Equal(2, result.Sent);
            Assert.Equal(2, result.Received);
        }

        [Fact]
        public void Ping_BlankHost_FailsWithoutProbing()
        {
            var result = new NetworkPingService().PingAsync("  ", 3, CancellationToken.None).GetAwaiter().GetResult();

            Assert.False(result.Success);
            Assert.Equal(0, result.Sent);
        }
    }
}
