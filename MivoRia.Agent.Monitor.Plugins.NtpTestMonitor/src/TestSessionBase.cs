/*
 * Shared base for the NTP sessions. The constructor stamps the test's begin time into a new
 * TestResults. Initialize turns the capabilities into a MonitorTestSessionPolicy. Get records the
 * URL and adds a step holding one empty metric, which derived classes fill after calling base.Get.
 * EndSession stamps the end time and hands over the results. After EndSession the session holds no
 * results, so Get and CurrentStep must not be called again.
 */
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Sdk.DataTypes;
using MivoRia.Agent.Monitor.Sdk.Interfaces;
using MivoRia.Agent.Monitor.Sdk.Support;
using System;

namespace MivoRia.Agent.Monitor.Plugins.NtpTestMonitor
{
    internal abstract class TestSessionBase :
        WebDriverSessionBase
    {
        protected TestSessionBase(MonitorContext context)
            : base("Mivoria Network Time Protocol (NTP) Text Monitor", context.LoggerServices, default(ResourceManagementStrategy))
        {
            _context = context;

            // The test's begin time is taken when the session is constructed, not when Initialize
            // runs.
            _results = TestResults.Create(CurrentTimestamp);
        }



        public virtual TestResults EndSession()
        {
            _results.SetEndTime(CurrentTimestamp);

            TestResults results = _results;
            // Clearing the field passes ownership of the results to the caller; the session keeps
            // no reference.
            _results = null;

            return results;
        }


        public override void Initialize(ITestMonitorCapabilities desiredCapabilities)
        {
            if (desiredCapabilities == null)
            {
                throw new ArgumentNullException("desiredCapabilities");
            }

            // Replaces any earlier policy, so calling Initialize again resets every setting from
            // the new capabilities.
            _policy = new MonitorTestSessionPolicy(desiredCapabilities);
        }




        ////////////////////////////////////////////////////////// 
        // Implement the WebDriverSessionBase class.

        public override Uri CurrentUrl
        {
            get { return CurrUrl; }
        }


        public override void Get(Uri url)
        {
            CurrUrl = url;

            // Every Get adds a new step with exactly one metric. CurrentStep and CurrentMetric
            // then return these new entries.
            StepResults stepResults = _results.AddStep();

            stepResults.AddMetric();
        }


        #region Accessible to Derived


        protected MonitorContext Context
        {
            get { return _context; }
        }


        protected NtpMetrics CurrentMetric
        {
            get
            {
                // Assumes Get has already added a step. Before the first Get, CurrentStep is null.
                return CurrentStep.CurrentMetric;
            }
        }


        protected StepResults CurrentStep
        {
            get
            {
                return _results.CurrentStep;
            }
        }


        protected Timestamp CurrentTimestamp
        {
            get
            {
                return _context.CurrentTimestamp;
            }
        }


        protected Uri CurrUrl { get; set; }


        protected MonitorTestSessionPolicy Policy
        {
            get { return _policy; }
        }


        protected TestResults Results
        {
            get { return _results;}
        }



        #endregion


        #region Internal

        private MonitorContext _context;

        private MonitorTestSessionPolicy _policy;

        private TestResults _results; 

        #endregion
    }
}
