/*
 * Runs the TCP, TLS and UDP port monitor plug-in against loopback peers and checks its timing
 * phases, sent and received sizes, response data and error codes. TcpResponder accepts one
 * connection, reads once, optionally replies and holds the connection open until disposed.
 * PortTest builds the capabilities with a 500 ms network timeout and returns the single metric
 * set. The TLS tests make a self-signed certificate and start openssl s_server for each test. The
 * failure tests cover refused, unresolvable, silent, slow-reading and cancelled cases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Domain.Entities;
using MivoRia.Agent.Monitor.Plugins.PortTestMonitor;
using MivoRia.Agent.Monitor.Sdk.Host;
using MivoRia.Agent.Monitor.Sdk.Interfaces;
using Xunit;

namespace MivoRia.Tests
{
    /// <summary>A loopback TCP server that answers the first read with a fixed reply, or never.</summary>
    internal sealed class TcpResponder : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly ManualResetEventSlim _done = new ManualResetEventSlim();

        public TcpResponder(byte[] reply)
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // The background thread serves exactly one client and reads only once, up to 4096
            // bytes, so any later data stays unread. It keeps the connection open until Dispose
            // sets _done, so the monitor never sees the peer close.
            PluginHost.Background(() =>
            {
                using (TcpClient client = _listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    stream.Read(new byte[4096], 0, 4096);
                    if (reply != null)
                    {
                        stream.Write(reply, 0, reply.Length);
                    }
                    _done.Wait();
                }
            });
        }

        public int Port { get; }

        public void Dispose()
        {
            // Setting _done first lets the serving thread close its client before the listener
            // stops.
            _done.Set();
            _listener.Stop();
        }
    }

    internal static class PortTest
    {
        public static IReadOnlyDictionary<string, object> Run(string url, string send = null,
            bool ignoreSslErrors = false, CancellationToken token = default(CancellationToken))
        {
            // A 500 ms limit keeps the timeout cases short. send-data-bytes is set only when send
            // is given; without it the test only connects.
            var capabilities = new Dictionary<string, object>
            {
                ["common.test.network-send-recv-timeout"] = new Milliseconds(500),
                ["common.test.flag.ignore-ssl-errors"] = ignoreSslErrors
            };
            if (send != null)
            {
                capabilities["common.test.send-data-bytes"] = Encoding.UTF8.GetBytes(send);
            }
            return PluginHost.Metric(PluginHost.Run(new MonitorPlugin(), url, capabilities, token));
        }

        public static IReadOnlyDictionary<string, object> RunAgainst(byte[] reply, string send = "ping")
        {
            using (var server = new TcpResponder(reply))
            {
                return Run($"cp-tcp://127.0.0.1:{server.Port}", send);
            }
        }

        public static bool Valid(IReadOnlyDictionary<string, object> metric, string phase) =>
            metric.ContainsKey("common.results.metrics.timeframe." + phase) &&
            !((TimeFrame)metric["common.results.metrics.timeframe." + phase]).IsInvalid;
    }

    public class PortTcpTests
    {
        [Fact]
        public void ExchangeRecordsTimingsSizesAndTextEncoding()
        {
            // The é in the body is one byte in ISO-8859-1, and the asserts expect the plug-in to
            // report the charset named in the Content-type header.
            byte[] reply = Encoding.GetEncoding("iso-8859-1").GetBytes(
                "HTTP/1.0 200 OK\r\nContent-type: text/html; charset=iso-8859-1\r\n\r\n<p>caf\u00e9</p>");
            var metric = PortTest.RunAgainst(reply, "GET / HTTP/1.0\r\n\r\n");

            Assert.False(metric.ContainsKey("common.results.error-code"));
            Assert.True(PortTest.Valid(metric, "connect") && PortTest.Valid(metric, "send") && PortTest.Valid(metric, "receive"));
            Assert.False(metric.ContainsKey("common.results.metrics.timeframe.ssl"));
            // The request "GET / HTTP/1.0" plus two CRLF pairs is 14 + 4 = 18 bytes.
            Assert.Equal(18, metric["cp-tcp.results.metrics.send-size"]);
            Assert.Equal(reply.Length, metric["cp-tcp.results.metrics.recv-size"]);
            var data = (EncodedDataBuffer)metric["cp-tcp.results.metrics.response-data"];
            Assert.Equal("iso-8859-1", data.EncodingWebName);
            Assert.Equal(reply, data.Data);
            Assert.EndsWith("<p>caf\u00e9</p>", data.ToString());
        }

        [Fact]
        public void XmlAndJsonRepliesAreUtf8Text()
        {
            // With no header naming a charset, XML and JSON bodies are expected back as UTF-8
            // text.
            foreach (string text in new[] { "<?xml version=\"1.0\"?><a/>", "{\"a\":1}" })
            {
                var data = (EncodedDataBuffer)PortTest.RunAgainst(Encoding.UTF8.GetBytes(text))["cp-tcp.results.metrics.response-data"];
                Assert.Equal("utf-8", data.EncodingWebName);
                Assert.Equal(text, data.ToString());
            }
        }

        [Fact]
        public void BinaryReplyIsKeptRawWithOnlyTheBytesRead()
        {
            byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nServer: context-srv\r\nContent-Type: application/octet-stream\r\n\r\n\u0001\u0002");
            var metric = PortTest.RunAgainst(reply);
            // An octet-stream reply is recorded as raw bytes, compared byte for byte with what was
            // sent.
            Assert.Equal(reply, metric["cp-tcp.results.metrics.response-data"]);

            // Eight bytes with no header also stay binary, and the recorded data is exactly the
            // eight bytes read, not the whole read buffer.
            byte[] eight = { 1, 2, 3, 4, 5, 6, 7, 8 };
            Assert.Equal(eight, PortTest.RunAgainst(eight)["cp-tcp.results.metrics.response-data"]);
        }

        [Fact]
        public void WithoutSendDataTheTestOnlyConnects()
        {
            // Nothing is sent, so the responder stays blocked in its read and never writes its one
            // byte. The receive size is therefore 0 and no response data is recorded.
            var metric = PortTest.RunAgainst(new byte[] { 1 }, send: null);
            Assert.True(PortTest.Valid(metric, "connect"));
            Assert.False(metric.ContainsKey("common.results.metrics.timeframe.send"));
            Assert.Equal(0, metric["cp-tcp.results.metrics.recv-size"]);
            Assert.False(metric.ContainsKey("cp-tcp.results.metrics.response-data"));
        }
    }

    public class PortTlsTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Process _server;
        private readonly int _port;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own temporary folder, a
        /// one-day self-signed certificate for CN=localhost and its own s_server. Waiting for req
        /// to exit makes sure the key and certificate exist before the server starts.
        /// </summary>
        public PortTlsTests()
        {
            Directory.CreateDirectory(_folder);
            Openssl("req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=localhost").WaitForExit();
            _server = Serve("", out _port);
        }

        private Process Serve(string options, out int port)
        {
            // The probe listener asks the system for a free port and releases it at once so
            // openssl can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The -www option makes s_server answer each request with an HTTP 200 status page,
            // which the accepted case checks for.
            Process server = Openssl($"s_server -accept 127.0.0.1:{port} -cert cert.pem -key key.pem -www -quiet {options}");
            // Polls by connecting until the server accepts. WaitForExit(100) pauses 100 ms between
            // tries and returns early if openssl quits. After 100 failed tries the filter no
            // longer matches, so the SocketException reaches the test.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return server;
                }
                catch (SocketException) when (attempt < 100)
                {
                    server.WaitForExit(100);
                }
            }
        }

        /// <summary>
        /// Runs openssl in the test's folder, so the relative key.pem and cert.pem paths resolve
        /// there.
        /// </summary>
        private Process Openssl(string arguments) => Process.Start(new ProcessStartInfo("openssl", arguments)
        {
            WorkingDirectory = _folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });

        [Fact]
        public void SelfSignedCertificateFailsUnlessSslErrorsAreIgnored()
        {
            // The host name is localhost to match the certificate's CN, so the refused case turns
            // on the self-signed issuer rather than on a name mismatch.
            string url = $"cp-tcps://localhost:{_port}";
            var refused = PortTest.Run(url, "GET / HTTP/1.0\r\n\r\n");
            Assert.Equal("common.results.error.secure-authentication-failure", refused["common.results.error-code"]);

            var accepted = PortTest.Run(url, "GET / HTTP/1.0\r\n\r\n", ignoreSslErrors: true);
            Assert.False(accepted.ContainsKey("common.results.error-code"));
            Assert.True(PortTest.Valid(accepted, "ssl") && PortTest.Valid(accepted, "receive"));
            Assert.StartsWith("HTTP/1.0 200", ((EncodedDataBuffer)accepted["cp-tcp.results.metrics.response-data"]).ToString());
        }

        [Fact]
        public void ServerOfferingOnlyTls10IsRefused()
        {
            // -tls1 limits this server to TLS 1.0, and SECLEVEL=0 lets openssl use its old
            // ciphers. Ignoring certificate errors does not help here, so the refusal is over the
            // protocol version.
            Process tls10 = Serve("-tls1 -cipher DEFAULT@SECLEVEL=0", out int port);
            try
            {
                Assert.Equal("common.results.error.secure-authentication-failure",
                    PortTest.Run($"cp-tcps://localhost:{port}", "GET / HTTP/1.0\r\n\r\n", ignoreSslErrors: true)["common.results.error-code"]);
            }
            finally
            {
                tls10.Kill();
            }
        }

        public void Dispose()
        {
            _server.Kill();
            Directory.Delete(_folder, true);
        }
    }

    public class PortUdpTests
    {
        [Fact]
        public void EchoReplyIsRecorded()
        {
            using (var echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)echo.Client.LocalEndPoint).Port;
                // A one-shot echo that returns the first datagram to its sender.
                PluginHost.Background(() =>
                {
                    IPEndPoint peer = null;
                    byte[] datagram = echo.Receive(ref peer);
                    echo.Send(datagram, datagram.Length, peer);
                });
                var metric = PortTest.Run($"cp-udp://127.0.0.1:{port}", "{\"hello\":1}");
                Assert.False(metric.ContainsKey("common.results.error-code"));
                // The 11-byte JSON payload comes back whole, and UDP results use the same cp-tcp
                // metric names.
                Assert.Equal(11, metric["cp-tcp.results.metrics.recv-size"]);
                Assert.Equal("{\"hello\":1}", metric["cp-tcp.results.metrics.response-data"].ToString());
            }
        }
    }

    public class PortFailureTests
    {
        [Fact]
        public void RefusedPort()
        {
            // A port released right after being bound has no listener, so the connect is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Equal("common.results.error.unknown-connect-failure",
                PortTest.Run($"cp-tcp://127.0.0.1:{port}", "x")["common.results.error-code"]);
        }

        /// <summary>Sockets whose TCP connect is refused; counts the clients closed.</summary>
        private sealed class RefusingSockets : SocketServicesProvider, ISocketServicesProvider, ITcpClient
        {
            public int Closed;

            /// <summary>
            /// Explicitly reimplements the interface method so that the plug-in gets this object as
            /// its TCP client instead of a real one.
            /// </summary>
            ITcpClient ISocketServicesProvider.CreateTcpClient() => this;

            /// <summary>
            /// Every connect fails as refused, so the client is never used for data and GetStream
            /// is not expected to be reached.
            /// </summary>
            public void Connect(IPEndPoint remoteEP) => throw new SocketException((int)SocketError.ConnectionRefused);

            public int SendTimeout { set { } }

            public int ReceiveBufferSize { set { } }

            public int ReceiveTimeout { set { } }

            public IStream GetStream() => throw new NotSupportedException();

            public int Available => 0;

            /// <summary>
            /// Counts each Close; the test expects exactly one after the failed connect.
            /// </summary>
            public void Close() => Closed++;
        }

        [Fact]
        public void RefusedConnectClosesItsClient()
        {
            var sockets = new RefusingSockets();
            // Port 9 is never contacted, because Connect throws first.
            var metric = PluginHost.Metric(PluginHost.Run(new MonitorPlugin(), "cp-tcp://127.0.0.1:9", sockets: sockets));
            Assert.Equal("common.results.error.unknown-connect-failure", metric["common.results.error-code"]);
            Assert.Equal(1, sockets.Closed);
        }

        [Fact]
        public void UnresolvableName() =>
            Assert.Equal("common.results.error.dns-resolution-failure",
                PortTest.Run("cp-tcp://no-such-host.invalid:80", "x")["common.results.error-code"]);

        [Fact]
        public void ServerThatNeverAnswers()
        {
            using (var server = new TcpResponder(null))
            {
                Assert.Equal("common.results.error.recv-timeout",
                    PortTest.Run($"cp-tcp://127.0.0.1:{server.Port}", "x")["common.results.error-code"]);
            }
        }

        [Fact]
        public void SendThatTimesOut()
        {
            using (var server = new TcpResponder(null))
            {
                // 64 << 20 is 67,108,864 bytes. The responder reads at most 4096 and then stops
                // reading, so the socket buffers fill and the send cannot finish within 500 ms.
                Assert.Equal("common.results.error.send-timeout",
                    PortTest.Run($"cp-tcp://127.0.0.1:{server.Port}", new string('x', 64 << 20))["common.results.error-code"]);
            }
        }

        [Fact]
        public void CancelledSession() =>
            Assert.Equal("common.results.error.other.too-much-time",
                PortTest.Run("cp-tcp://127.0.0.1:9", "x", token: new CancellationToken(true))["common.results.error-code"]);
    }
}
