// Stand-in for the agent SDK's interfaces (MivoRia.Agent.Monitor.Sdk.*).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MivoRia.Agent.Monitor.Domain.Configuration;
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Domain.Entities;
using MivoRia.Agent.Monitor.Sdk.Interfaces;
using MivoRia.Agent.Monitor.Sdk.Interfaces.WebDriver.Commands;

namespace MivoRia.Agent.Monitor.Sdk.Interfaces
{
    public interface ITestMonitor
    {
        string Name { get; }

        string[] SchemeIds { get; }

        ICommandExecutorSession CreateTestSession(CancellationToken cancellationToken);

        void Initialize(ITestMonitorHostContext hostContext);
    }

    public interface IRequiresProvider<T>
    {
        T Provider { get; set; }
    }

    public interface ITestMonitorHostContext
    {
        ILoggerServices Logger { get; }

        ITimingProvider TimingProvider { get; }
    }

    public interface ILoggerServices
    {
        ILog GetLogger(Type type);
    }

    public interface ITimingProvider
    {
        Timestamp GetTimestamp();

        TimeFrame TimeExecution(Action action);
    }

    public interface ITestMonitorCapabilities
    {
        IReadOnlyDictionary<string, object> Capabilities { get; }
    }

    public interface IDnsResolverProvider
    {
        Tuple<TimeFrame, IPAddress> TimedResolveHost(string hostNameOrAddress, DnsAddressSelectionStrategy strategy);
    }

    public interface ISocketServicesProvider
    {
        ITcpClient CreateTcpClient();

        IUdpClient CreateUdpClient();

        ISslStream CreateSslStream(IStream innerStream, bool leaveInnerStreamOpen,
            RemoteCertificateValidationCallback validationCallback,
            LocalCertificateSelectionCallback selectionCallback, EncryptionPolicy encryptionPolicy);
    }

    public interface ITcpClient
    {
        void Connect(IPEndPoint remoteEP);

        int SendTimeout { set; }

        int ReceiveBufferSize { set; }

        int ReceiveTimeout { set; }

        IStream GetStream();

        int Available { get; }

        void Close();
    }

    public interface IUdpClient
    {
        void Connect(IPEndPoint endPoint);

        Socket Client { get; }

        int Available { get; }

        Task<UdpReceiveResult> ReceiveAsync();

        Task<int> SendAsync(byte[] datagram, int bytes);

        void Close();
    }

    public interface IStream
    {
        Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);

        Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);

        Task FlushAsync(CancellationToken cancellationToken);

        void Close();
    }

    public interface ISslStream : IStream
    {
        void AuthenticateAsClient(string targetHost, X509CertificateCollection clientCertificates,
            SslProtocols enabledSslProtocols, bool checkCertificateRevocation);
    }

    public interface ICommandExecutorSession
    {
        IWebDriverCommandResponse ExecuteCommand(IWebDriverCommand command);
    }

    public interface ICommandExecutorSessionTemporary
    {
        IWebDriverSession BeginSession(ITestMonitorCapabilities desiredCapabilities);

        ITestResults EndSession();
    }

    public interface IWebDriverSession
    {
    }
}

namespace MivoRia.Agent.Monitor.Sdk.Interfaces.WebDriver.Commands
{
    public interface IWebDriverCommand
    {
        IWebDriverCommandResponse Execute(IWebDriverSession session);
    }

    public interface IWebDriverCommandResponse
    {
    }

    public interface IStatusCommand : IWebDriverCommand
    {
    }

    public interface INewSessionCommand : IWebDriverCommand
    {
    }
}

namespace MivoRia.Agent.Monitor.Sdk.DataTypes
{
    public sealed class WebDriverSessionId
    {
        public static readonly WebDriverSessionId InvalidId = new WebDriverSessionId("invalid");

        private readonly string _id;

        private WebDriverSessionId(string id)
        {
            _id = id;
        }

        public override string ToString() => _id;
    }
}

namespace MivoRia.Agent.Monitor.Sdk.Support
{
    using MivoRia.Agent.Monitor.Sdk.DataTypes;

    public class InvalidSessionIdException : Exception
    {
        public InvalidSessionIdException(string source, WebDriverSessionId sessionId)
            : base($"{source}: no session for the command (session id {sessionId})")
        {
            Source = source;
        }
    }

    /// <summary>Base of a plug-in's test session: its name, its logger and the three navigation members.</summary>
    public abstract class WebDriverSessionBase : IWebDriverSession, IDisposable
    {
        protected WebDriverSessionBase(string name, ILoggerServices loggerServices, ResourceManagementStrategy strategy)
        {
            Name = name;
            Log = loggerServices.GetLogger(GetType());
        }

        public string Name { get; }

        protected ILog Log { get; }

        public abstract void Initialize(ITestMonitorCapabilities desiredCapabilities);

        public abstract Uri CurrentUrl { get; }

        public abstract void Get(Uri url);

        public void Dispose()
        {
        }

        protected void LogInfoException(Func<Tuple<string, Exception>> messageAndException)
        {
            Tuple<string, Exception> entry = messageAndException();
            Log.Info($"{entry.Item1} - {entry.Item2}");
        }
    }
}
