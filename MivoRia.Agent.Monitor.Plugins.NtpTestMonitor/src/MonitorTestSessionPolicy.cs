/*
 * Turns the desired capabilities into session settings. Each of the four settings is read by its
 * key and applied only if present and of the expected type. Otherwise the default stays in place:
 * a 30-second maximum step time, a 3000 ms send/receive timeout and the default DNS strategy and
 * test id.
 */
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Sdk.DataTypes;
using MivoRia.Agent.Monitor.Sdk.Interfaces;
using System.Collections.Generic;


namespace MivoRia.Agent.Monitor.Plugins.NtpTestMonitor
{
    internal class MonitorTestSessionPolicy
    {
        public MonitorTestSessionPolicy(ITestMonitorCapabilities desiredCapabilities)
        {
            // A null capabilities object would throw here. TestSessionBase.Initialize rejects null
            // before this constructor is called.
            IReadOnlyDictionary<string, object> dict = desiredCapabilities.Capabilities;

            object valueObject;

            if (dict.TryGetValue("common.test-id", out valueObject) &&
                (valueObject is TestId))
            {
                TestId = (TestId)valueObject;
            }

            if (dict.TryGetValue("common.test.max-step-time", out valueObject) &&
                (valueObject is Seconds))
            {
                MaxStepTime = (Seconds)valueObject;
            }

            if (dict.TryGetValue("common.test.dns-addr-select-strategy", out valueObject) &&
                (valueObject is DnsAddressSelectionStrategy))
            {
                DnsAddressSelectionStrategy = (DnsAddressSelectionStrategy)valueObject;
            }

            // A value of the wrong type is silently ignored. For example, a plain int 5000 under
            // this key leaves the timeout at 3000 ms; only a Milliseconds value replaces it.
            if (dict.TryGetValue("cp-ntp.test.send-recv-timeout", out valueObject) &&
                (valueObject is Milliseconds))
            {
                SendAndReceiveTimeout = (Milliseconds)valueObject;
            }
        }



        /// <summary>
        /// Has no initializer, so it starts at default(DnsAddressSelectionStrategy), the same value
        /// as the constant below.
        /// </summary>
        public DnsAddressSelectionStrategy DnsAddressSelectionStrategy { get; private set; }

        public TestId TestId { get; private set; }

        public Seconds MaxStepTime { get; private set; } = DefaultMaxStepTime;

        public Milliseconds SendAndReceiveTimeout { get; private set; } = DefaultSendAndReceiveTimeout;



        #region Within Class 


        private const DnsAddressSelectionStrategy DefaultDnsAddressSelectionStrategy =
            default(DnsAddressSelectionStrategy);

        private static readonly Milliseconds DefaultSendAndReceiveTimeout = new Milliseconds(3000);

        private static readonly Seconds DefaultMaxStepTime = new Seconds(30);


        #endregion
    }
}
