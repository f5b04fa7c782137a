/*
 * Turns the desired-capabilities dictionary into typed settings for a port test session, starting
 * each property from a built-in default. The constructor looks up one key per setting and
 * overrides the default only when the key exists and its value has exactly the expected type, so a
 * missing or wrongly typed entry is silently ignored. TestSessionBase builds one instance in
 * Initialize and exposes it as Policy.
 */
namespace MivoRia.Agent.Monitor.Plugins.PortTestMonitor
{

    using System.Net.Security;
   
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;
    using MivoRia.Agent.Monitor.Domain.DataTypes;
    using MivoRia.Agent.Monitor.Sdk.DataTypes;
    using MivoRia.Agent.Monitor.Sdk.Interfaces;

    internal class MonitorTestSessionPolicy
    {
        /// <summary>
        /// Defaults used when no capability overrides them: a 3000 ms send/receive timeout, a 30 s
        /// step limit, and the HTTP and HTTPS ports.
        /// </summary>
        private static readonly Milliseconds DefaultSendAndReceiveTimeout = new Milliseconds(3000);
        private static readonly Seconds DefaultMaxStepTime = new Seconds(30);
        private static readonly IPPort DefaultPortSetting = IPPort.Http;
        private static readonly IPPort DefaultSecurePortSetting = IPPort.Https;

        private const DnsAddressSelectionStrategy DefaultDnsAddressSelectionStrategy = DnsAddressSelectionStrategy.Default;
        private const EncryptionPolicy DefaultEncryptionPolicySetting = EncryptionPolicy.RequireEncryption;
        private const bool DefaultIgnoreSslErrorsSetting = false;
        /// <summary>
        /// Read buffer size in bytes when no int capability supplies one.
        /// </summary>
        private const int DefaultReadBufferSize = 4096;
        private const bool DefaultSecureCheckCertificateRevocationSetting = true;
        /// <summary>
        /// Only TLS 1.1 and TLS 1.2 are allowed unless a capability supplies another SslProtocols
        /// value.
        /// </summary>
        private const SslProtocols DefaultSecureProtocolsSetting = SslProtocols.Tls11 | SslProtocols.Tls12;

        public X509Certificate2Collection Certificates { get; private set; } = null;
        public IPPort DefaultPort { get; private set; } = DefaultPortSetting;
        public EncryptionPolicy DefaultEncryptionPolicy { get; private set; }
        public bool DefaultSecureCheckCertificateRevocation { get; private set; } = DefaultSecureCheckCertificateRevocationSetting;
        public IPPort DefaultSecurePort { get; private set; } = DefaultSecurePortSetting;
        public SslProtocols DefaultSecureProtocols { get; private set; } = DefaultSecureProtocolsSetting;
        public DnsAddressSelectionStrategy DnsAddressSelectionStrategy { get; private set; } = DefaultDnsAddressSelectionStrategy;
        /// <summary>
        /// False both when Certificates is null, because the lifted comparison of a null count with
        /// 0 is false, and when the collection is empty.
        /// </summary>
        public bool HasCertificates => Certificates?.Count > 0;
        public bool IgnoreSslErrors { get; private set; } = DefaultIgnoreSslErrorsSetting;
        public Seconds MaxStepTime { get; private set; } = DefaultMaxStepTime;
        public int ReadBufferSize { get; private set; } = DefaultReadBufferSize;
        public Milliseconds SendAndReceiveTimeout { get; private set; } = DefaultSendAndReceiveTimeout;
        /// <summary>
        /// Left at the type's default unless the test-id capability is present.
        /// </summary>
        public TestId TestId { get; private set; }
        public byte[] SendData { get; private set; } = null;

        public MonitorTestSessionPolicy(ITestMonitorCapabilities desiredCapabilities)
        {
            // desiredCapabilities must not be null here; TestSessionBase.Initialize checks that
            // before constructing the policy.
            var capabilities = desiredCapabilities.Capabilities;

            // Each lookup reuses the same out variable; the type test guards the cast, so a value
            // of another type leaves the current default in place.
            if (capabilities.TryGetValue("common.test.auth-certificates", out object value) &&
                value is X509Certificate2Collection)
                Certificates = (X509Certificate2Collection) value;

            if (capabilities.TryGetValue("common.test.dns-addr-select-strategy", out value) &&
                value is DnsAddressSelectionStrategy)
                DnsAddressSelectionStrategy = (DnsAddressSelectionStrategy) value;

            if (capabilities.TryGetValue("common.test-id", out value) &&
                value is TestId)
                TestId = (TestId) value;

            if (capabilities.TryGetValue("common.test.flag.ignore-ssl-errors", out value) &&
                value is bool)
                IgnoreSslErrors = (bool) value;

            if (capabilities.TryGetValue("common.test.max-step-time", out value) &&
                value is Seconds)
                MaxStepTime = (Seconds) value;

            if (capabilities.TryGetValue("common.test.network-check-cert-revocation", out value) &&
                value is bool)
                DefaultSecureCheckCertificateRevocation = (bool) value;

            if (capabilities.TryGetValue("common.test.network-encryption-policy", out value) &&
                value is EncryptionPolicy)
                DefaultEncryptionPolicy = (EncryptionPolicy) value;

            if (capabilities.TryGetValue("common.test.network-port", out value) && value is IPPort)
                DefaultPort = (IPPort) value;

            // The value must be a boxed int exactly: a long 8192, for example, fails the type test
            // and the size stays at 4096.
            if (capabilities.TryGetValue("common.test.network-read-buffer-size", out value) &&
                value is int)
                ReadBufferSize = (int) value;

            if (capabilities.TryGetValue("common.test.network-secure-port", out value) &&
                value is IPPort)
                DefaultSecurePort = (IPPort) value;

            if (capabilities.TryGetValue("common.test.network-secure-protocols", out value) &&
                value is SslProtocols)
                DefaultSecureProtocols = (SslProtocols) value;

            if (capabilities.TryGetValue("common.test.network-send-recv-timeout", out value) &&
                value is Milliseconds)
                SendAndReceiveTimeout = (Milliseconds) value;

            // SendData stays null when no byte array is supplied.
            if (capabilities.TryGetValue("common.test.send-data-bytes", out value) &&
                value is byte[])
                SendData = (byte[]) value;
        }
    }
}
