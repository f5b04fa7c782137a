/*
 * Base for port test sessions built on WebDriverSessionBase. The constructor starts a TestResults
 * stamped with the begin time, and Initialize builds the policy from the capabilities. Each Get
 * records the URL and opens a new step with one empty metric, and EndSession stamps the end time
 * and hands the results over.
 */
namespace MivoRia.Agent.Monitor.Plugins.PortTestMonitor
{
    using MivoRia.Agent.Monitor.Domain.DataTypes;
    using MivoRia.Agent.Monitor.Sdk.DataTypes;
    using MivoRia.Agent.Monitor.Sdk.Interfaces;
    using MivoRia.Agent.Monitor.Sdk.Support;
    using MivoRia.Agent.Monitor.Plugins.NtpTestMonitor;
    using System;

    internal abstract class TestSessionBase
        : WebDriverSessionBase
    {
        private MonitorContext _context;
        private MonitorTestSessionPolicy _policy;
        private TestResults _results;

        protected MonitorContext Context => _context;

        protected PortTcpMetrics CurrentMetric => CurrentStep.CurrentMetric;

        protected StepResults CurrentStep => _results.CurrentStep;

        protected Timestamp CurrentTimestamp => _context.CurrentTimestamp;

        protected Uri ProtectedCurrentUrl { get; set; }

        protected MonitorTestSessionPolicy Policy => _policy;

        protected TestResults Results => _results;

        public virtual TestResults EndSession()
        {
            // The end time is set before the hand-off so the test time frame later read from
            // OtherData includes it.
            _results.SetEndTime(CurrentTimestamp);

            var results = _results;

            // The results are given away here, so Get, CurrentStep and CurrentMetric have nothing
            // to work on after EndSession.
            _results = null;

            return results;
        }

        public override void Initialize(ITestMonitorCapabilities desiredCapabilities)
        {
            if (desiredCapabilities == null)
            {
                throw new ArgumentNullException(nameof(desiredCapabilities));
            }

            _policy = new MonitorTestSessionPolicy(desiredCapabilities);
        }

        public override Uri CurrentUrl => ProtectedCurrentUrl;

        public override void Get(Uri url)
        {
            ProtectedCurrentUrl = url;
            // Each Get adds one step and one metric, which CurrentStep and CurrentMetric then
            // point to.
            _results.AddStep().AddMetric();
        }

        protected TestSessionBase(MonitorContext context)
            : base(Constants.MonitorName, context.LoggerServices, ResourceManagementStrategy.Default)
        {
            _context = context;

            _results = TestResults.Create(CurrentTimestamp);
        }
    }
}
