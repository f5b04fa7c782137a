// Stand-in for the agent host's services that the test engine hands to its plug-ins.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MivoRia.Agent.Monitor.Domain.Configuration;
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Sdk.Interfaces;
using MivoRia.Agent.Monitor.Sdk.Interfaces.WebDriver.Commands;
using MivoRia.Agent.Monitor.Sdk.Support;

namespace MivoRia.Agent.Monitor.Sdk.Host
{
    public class HostContext : ITestMonitorHostContext
    {
        public ILoggerServices Logger { get; } = new ConsoleLoggerServices();

        public ITimingProvider TimingProvider { get; } = new TimingProvider();
    }

    public class ConsoleLoggerServices : ILoggerServices
    {
        public ILog GetLogger(Type type) => new ConsoleLog(type.Name);
    }

    public class ConsoleLog : ILog
    {
        private readonly string _name;

        public ConsoleLog(string name)
        {
            _name = name;
        }

        public bool IsErrorEnabled => true;

        public void Error(string message) => Write("ERROR", message);

        public void Debug(string message) => Write("DEBUG", message);

        public void Info(string message) => Write("INFO", message);

        private void Write(string level, string message) =>
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {_name}: {message}");
    }

    /// <summary>Timestamps from a monotonic clock, in ticks of 100 ns.</summary>
    public class TimingProvider : ITimingProvider
    {
        public Timestamp GetTimestamp() =>
            Timestamp.FromTimeValue((long)(Stopwatch.GetTimestamp() * (10000000.0 / Stopwatch.Frequency)));

        public TimeFrame TimeExecution(Action action)
        {
            Timestamp begin = GetTimestamp();
            action();
            return TimeFrame.FromTimestamps(begin, GetTimestamp());
        }
    }

    public class DnsResolverProvider : IDnsResolverProvider
    {
        private readonly ITimingProvider _timing;

        public DnsResolverProvider(ITimingProvider timing)
        {
            _timing = timing;
        }

        /// <summary>An address literal is parsed without a lookup; Dns's own exceptions pass through.</summary>
        public Tuple<TimeFrame, IPAddress> TimedResolveHost(string hostNameOrAddress, DnsAddressSelectionStrategy strategy)
        {
            IPAddress address = null;
            TimeFrame frame = _timing.TimeExecution(() =>
            {
                if (hostNameOrAddress == null || !IPAddress.TryParse(hostNameOrAddress, out address))
                {
                    IPAddress[] addresses = Dns.GetHostAddresses(hostNameOrAddress);
                    address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                        ?? addresses.FirstOrDefault();
                    if (address == null)
                    {
                        throw new SocketException((int)SocketError.HostNotFound);
                    }
                }
            });
            return Tuple.Create(frame, address);
        }
    }

    /// <summary>Sockets whose asynchronous calls run on the thread pool; a failure faults the task with the socket's or stream's own exception.</summary>
    public class SocketServicesProvider : ISocketServicesProvider
    {
        public ITcpClient CreateTcpClient() => new TcpClientWrapper();

        public IUdpClient CreateUdpClient() => new UdpClientWrapper();

        public ISslStream CreateSslStream(IStream innerStream, bool leaveInnerStreamOpen,
            RemoteCertificateValidationCallback validationCallback,
            LocalCertificateSelectionCallback selectionCallback, EncryptionPolicy encryptionPolicy) =>
            new SslStreamWrapper(new SslStream(((StreamWrapper)innerStream).Inner, leaveInnerStreamOpen,
                validationCallback, selectionCallback, encryptionPolicy));
    }

    public class TcpClientWrapper : ITcpClient
    {
        private readonly TcpClient _client = new TcpClient();

        public void Connect(IPEndPoint remoteEP) => _client.Connect(remoteEP);

        public int SendTimeout { set { _client.SendTimeout = value; } }

        public int ReceiveBufferSize { set { _client.ReceiveBufferSize = value; } }

        public int ReceiveTimeout { set { _client.ReceiveTimeout = value; } }

        public IStream GetStream() => new StreamWrapper(_client.GetStream());

        public int Available => _client.Available;

        public void Close() => _client.Close();
    }

    public class StreamWrapper : IStream
    {
        public StreamWrapper(Stream inner)
        {
            Inner = inner;
        }

        public Stream Inner { get; }

        public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            Run(() => Inner.Read(buffer, offset, count));

        public Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            Run(() => { Inner.Write(buffer, offset, count); return 0; });

        public Task FlushAsync(CancellationToken cancellationToken) => Task.Run(() => Inner.Flush());

        public void Close() => Inner.Close();

        /// <summary>Runs the stream call on the thread pool; a socket timeout is reported as TimedOut.</summary>
        private static Task<T> Run<T>(Func<T> call) => Task.Run(() =>
        {
            try
            {
                return call();
            }
            catch (IOException ex) when (SocketErrors.IsTimeout(ex.InnerException))
            {
                throw new IOException(ex.Message, SocketErrors.TimedOut());
            }
        });
    }

    public class SslStreamWrapper : StreamWrapper, ISslStream
    {
        public SslStreamWrapper(SslStream inner) : base(inner)
        {
        }

        public void AuthenticateAsClient(string targetHost, X509CertificateCollection clientCertificates,
            SslProtocols enabledSslProtocols, bool checkCertificateRevocation) =>
            ((SslStream)Inner).AuthenticateAsClient(targetHost, clientCertificates, enabledSslProtocols, checkCertificateRevocation);
    }

    public class UdpClientWrapper : IUdpClient
    {
        private readonly UdpClient _client = new UdpClient();

        public void Connect(IPEndPoint endPoint) => _client.Connect(endPoint);

        public Socket Client => _client.Client;

        public int Available => _client.Available;

        public Task<UdpReceiveResult> ReceiveAsync() => Task.Run(() =>
        {
            IPEndPoint remote = null;
            try
            {
                byte[] data = _client.Receive(ref remote);
                return new UdpReceiveResult(data, remote);
            }
            catch (SocketException ex) when (SocketErrors.IsTimeout(ex))
            {
                throw SocketErrors.TimedOut();
            }
        });

        public Task<int> SendAsync(byte[] datagram, int bytes) => Task.Run(() => _client.Send(datagram, bytes));

        public void Close() => _client.Close();
    }

    /// <summary>Mono reports a socket timeout as WouldBlock; the host reports it as TimedOut.</summary>
    internal static class SocketErrors
    {
        public static bool IsTimeout(Exception ex) =>
            ex is SocketException && ((SocketException)ex).SocketErrorCode == SocketError.WouldBlock;

        public static SocketException TimedOut() => new SocketException((int)SocketError.TimedOut);
    }

    public class TestMonitorCapabilities : ITestMonitorCapabilities
    {
        public TestMonitorCapabilities(IDictionary<string, object> capabilities)
        {
            Capabilities = new Dictionary<string, object>(capabilities);
        }

        public IReadOnlyDictionary<string, object> Capabilities { get; }
    }

    public class CommandResponse : IWebDriverCommandResponse
    {
        public CommandResponse(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class NewSessionCommand : INewSessionCommand
    {
        private readonly ITestMonitorCapabilities _capabilities;

        public NewSessionCommand(ITestMonitorCapabilities capabilities)
        {
            _capabilities = capabilities;
        }

        public IWebDriverCommandResponse Execute(IWebDriverSession session)
        {
            ((WebDriverSessionBase)session).Initialize(_capabilities);
            return new CommandResponse(null);
        }
    }

    public class GetCommand : IWebDriverCommand
    {
        private readonly Uri _url;

        public GetCommand(Uri url)
        {
            _url = url;
        }

        public IWebDriverCommandResponse Execute(IWebDriverSession session)
        {
            ((WebDriverSessionBase)session).Get(_url);
            return new CommandResponse(null);
        }
    }

    public class StatusCommand : IStatusCommand
    {
        public IWebDriverCommandResponse Execute(IWebDriverSession session) =>
            new CommandResponse(session == null ? "ready" : "busy");
    }
}
