/*
 * Runs the NTP monitor plug-in against a loopback SNTP responder whose reply fields each test
 * sets. It checks the recorded timings and server values, and the error code for each failure.
 * NtpResponder binds a UDP port, answers one request on a background thread and closes the socket
 * when disposed. The session tests drive the plug-in's command executor directly: only the status
 * command works without a session, and ending or disposing a session removes it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Plugins.NtpTestMonitor;
using MivoRia.Agent.Monitor.Sdk.Host;
using MivoRia.Agent.Monitor.Sdk.Interfaces;
using MivoRia.Agent.Monitor.Sdk.Support;
using Xunit;

namespace MivoRia.Tests
{
    /// <summary>A one-shot SNTP responder on loopback whose reply the test shapes.</summary>
    internal sealed class NtpResponder : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free loopback port, which the constructor reads back
        /// into Port.
        /// </summary>
        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public NtpResponder(byte mode = 4, byte stratum = 2, double offsetSeconds = 100, bool answer = true)
        {
            Port = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            if (!answer)
            {
                // With answer false the socket stays bound but nothing ever reads it, so the
                // monitor's request goes unanswered.
                return;
            }
            PluginHost.Background(() =>
            {
                IPEndPoint client = null;
                byte[] request = _udp.Receive(ref client);
                byte[] reply = new byte[48];
                // The first byte holds the leap indicator, version and mode. 0x20 puts version 4
                // in bits 3 to 5, and the mode goes in the low three bits, 4 being server mode.
                reply[0] = (byte)(0x20 | mode);
                reply[1] = stratum;
                reply[6] = 0x80;              // root delay 0.5 s
                reply[10] = 0x40;             // root dispersion 0.25 s
                // Copies the request's transmit timestamp, bytes 40 to 47, into the reply's
                // originate timestamp at offset 24, where the client matches it against its own
                // request.
                Array.Copy(request, 40, reply, 24, 8);
                // Counts seconds since the NTP epoch of 1900 and shifts them by offsetSeconds, so
                // the default of 100 makes the server appear 100 seconds ahead of the local clock.
                double server = (DateTime.UtcNow - new DateTime(1900, 1, 1)).TotalSeconds + offsetSeconds;
                // The receive and transmit timestamps are equal, so the server's processing time
                // is zero and the round trip is only the loopback delay.
                WriteTimestamp(reply, 32, server);
                WriteTimestamp(reply, 40, server);
                _udp.Send(reply, reply.Length, client);
            });
        }

        public int Port { get; }

        /// <summary>
        /// Writes a big-endian NTP 64-bit timestamp: whole seconds in the first four bytes, then
        /// the fraction scaled by 2^32 in the next four. For 1.5 seconds, whole is 1 and fraction
        /// is 0x80000000, giving 00 00 00 01 80 00 00 00.
        /// </summary>
        private static void WriteTimestamp(byte[] buffer, int offset, double seconds)
        {
            uint whole = (uint)seconds;
            uint fraction = (uint)((seconds - whole) * 4294967296.0);
            for (int i = 0; i < 4; i++)
            {
                buffer[offset + i] = (byte)(whole >> (24 - 8 * i));
                buffer[offset + 4 + i] = (byte)(fraction >> (24 - 8 * i));
            }
        }

        public void Dispose() => _udp.Close();
    }

    public class NtpMonitorTests
    {
        [Fact]
        public void QueryRecordsTimingsAndServerValues()
        {
            using (var server = new NtpResponder())
            {
                var results = PluginHost.Run(new MonitorPlugin(), $"cp-ntp://127.0.0.1:{server.Port}");
                var metric = PluginHost.Metric(results);

                Assert.Equal("127.0.0.1", metric["common.results.host.name"]);
                Assert.Equal(IPAddress.Loopback, metric["common.results.host.address"]);
                Assert.Equal((ushort)server.Port, metric["common.results.host.address.port"]);
                Assert.False(metric.ContainsKey("cp-ntp.results.error-code"));
                Assert.False(((TimeFrame)metric["common.results.metrics.timeframe.dns"]).IsInvalid);
                Assert.False(((TimeFrame)metric["common.results.metrics.timeframe.receive"]).IsInvalid);
                // The responder's 100-second offset is expected back within one second either way,
                // while the round-trip delay stays near zero on loopback.
                Assert.InRange(((TimeMetric)metric["cp-ntp.results.metrics.time.local-clock-offset"]).Seconds, 99, 101);
                Assert.InRange(((TimeMetric)metric["cp-ntp.results.metrics.time.round-trip-delay"]).Seconds, -1, 1);
                Assert.Equal(0.5, ((TimeMetric)metric["cp-ntp.results.metrics.time.root-delay"]).Seconds);
                Assert.Equal(0.25, ((TimeMetric)metric["cp-ntp.results.metrics.time.root-dispersion"]).Seconds);
                Assert.False(((TimeFrame)PluginHost.Step(results).OtherData["common.results.metrics.timeframe.step"]).IsInvalid);
                Assert.False(((TimeFrame)results.OtherData["common.results.metrics.timeframe.test"]).IsInvalid);
            }
        }
    }

    public class NtpMonitorFailureTests
    {
        private static string ErrorOf(string url)
        {
            // A 300 ms send and receive limit keeps the no-reply case short.
            var capabilities = new Dictionary<string, object> { ["cp-ntp.test.send-recv-timeout"] = new Milliseconds(300) };
            var metric = PluginHost.Metric(PluginHost.Run(new MonitorPlugin(), url, capabilities));
            Assert.False(metric.ContainsKey("cp-ntp.results.metrics.time.local-clock-offset"));
            return (string)metric["cp-ntp.results.error-code"];
        }

        private static string ErrorOf(NtpResponder server)
        {
            // Disposing the responder after the run closes its socket even when the run throws.
            using (server)
            {
                return ErrorOf($"cp-ntp://127.0.0.1:{server.Port}");
            }
        }

        [Fact]
        public void UnresolvableName() =>
            Assert.Equal("cp-ntp.results.error.dns-resolution-failure", ErrorOf("cp-ntp://no-such-host.invalid"));

        [Fact]
        public void NoReplyInTime() =>
            Assert.Equal("cp-ntp.results.error.other-socket-failure", ErrorOf(new NtpResponder(answer: false)));

        /// <summary>
        /// A stratum of 0 in a reply marks a kiss-of-death packet, which has its own error code.
        /// </summary>
        [Fact]
        public void StratumZeroIsKissOfDeath() =>
            Assert.Equal("cp-ntp.results.error.kiss-of-death-code-received", ErrorOf(new NtpResponder(stratum: 0)));

        /// <summary>
        /// Mode 3 is the client mode, so a reply carrying it did not come from a server.
        /// </summary>
        [Fact]
        public void ReplyNotInServerMode() =>
            Assert.Equal("cp-ntp.results.error.invalid-operating-mode", ErrorOf(new NtpResponder(mode: 3)));
    }

    public class CommandExecutorSessionTests
    {
        private static readonly TestMonitorCapabilities NoCapabilities =
            new TestMonitorCapabilities(new Dictionary<string, object>());

        private static ICommandExecutorSession NewExecutor() =>
            PluginHost.Load(new MonitorPlugin()).CreateTestSession(default(System.Threading.CancellationToken));

        [Fact]
        public void CommandsNeedASessionExceptStatus()
        {
            var executor = NewExecutor();
            // The status command answers without a session; any other command sent before a
            // session exists throws InvalidSessionIdException.
            Assert.Equal("ready", ((CommandResponse)executor.ExecuteCommand(new StatusCommand())).Value);
            Assert.Throws<InvalidSessionIdException>(() => executor.ExecuteCommand(new GetCommand(new Uri("cp-ntp://no-such-host.invalid"))));
        }

        [Fact]
        public void NewSessionCommandCreatesAndInitializesTheSession()
        {
            var executor = NewExecutor();
            executor.ExecuteCommand(new NewSessionCommand(NoCapabilities));
            executor.ExecuteCommand(new GetCommand(new Uri("cp-ntp://no-such-host.invalid")));
            var results = ((ICommandExecutorSessionTemporary)executor).EndSession();
            Assert.Equal("cp-ntp.results.error.dns-resolution-failure", PluginHost.Metric(results)["cp-ntp.results.error-code"]);
        }

        [Fact]
        public void EndSessionReturnsResultsAndTheNextCommandNeedsANewSession()
        {
            var executor = NewExecutor();
            var temporary = (ICommandExecutorSessionTemporary)executor;
            // BeginSession on the temporary interface opens a session just as NewSessionCommand
            // does. EndSession returns its results, with one step for the one Get, and removes the
            // session.
            temporary.BeginSession(NoCapabilities);
            executor.ExecuteCommand(new GetCommand(new Uri("cp-ntp://no-such-host.invalid")));
            Assert.Single(temporary.EndSession().MonitorResults[0].StepResults);
            Assert.Throws<InvalidSessionIdException>(() => executor.ExecuteCommand(new GetCommand(new Uri("cp-ntp://x.invalid"))));
        }

        [Fact]
        public void DisposeReleasesTheSession()
        {
            var executor = NewExecutor();
            ((ICommandExecutorSessionTemporary)executor).BeginSession(NoCapabilities);
            ((IDisposable)executor).Dispose();
            Assert.Throws<InvalidSessionIdException>(() => executor.ExecuteCommand(new GetCommand(new Uri("cp-ntp://x.invalid"))));
        }
    }
}
