using Mivoria.ExternalTRU;
using Xunit;

namespace MivoRia.Tests
{
    public class TraceRouteTests
    {
        [Fact]
        public void TraceOfLoopbackNamesItAndEndsWell()
        {
            var result = TraceRouteUDP.main_func(new[] { "-m", "2", "127.0.0.1" }, 20000);
            Assert.Contains("127.0.0.1", result.Item1);
            Assert.False(result.Item2);
        }

        [Fact]
        public void UnresolvableHostReportsExited()
        {
            var result = TraceRouteUDP.main_func(new[] { "no-such-host.invalid" }, 20000);
            Assert.True(result.Item2);
        }

        [Fact]
        public void ArgumentsOfOnlyQuotesAreDropped()
        {
            // Each "" entry is just two quote characters, and the result must match the plain
            // loopback trace.
            var result = TraceRouteUDP.main_func(new[] { "\"\"", "-m", "2", "\"\"", "127.0.0.1" }, 20000);
            Assert.Contains("127.0.0.1", result.Item1);
            Assert.False(result.Item2);
        }
    }
}
