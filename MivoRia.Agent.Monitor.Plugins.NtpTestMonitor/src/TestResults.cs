/*
 * Results of one whole test, with exactly one page (CurrentPage). AddStep and CurrentStep pass
 * straight through to that page. The test's time frame runs from the begin timestamp given to
 * Create to the one passed to SetEndTime. The frame is computed on the first read of OtherData and
 * then cached, so SetEndTime must be called before that read. The constructor is private, so
 * Create is the only way to build an instance.
 */
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Domain.Entities;
using System.Collections.Generic;

namespace MivoRia.Agent.Monitor.Plugins.NtpTestMonitor
{
    internal class TestResults
        : ITestResults
    {
        public static TestResults Create(Timestamp testBeginTimestamp)
        {
            return new TestResults(testBeginTimestamp);
        }



        public StepResults AddStep()
        {
            return CurrentPage.AddStep();
        }


        public void SetEndTime(Timestamp testEndTimestamp)
        {
            _testEndTimestamp = testEndTimestamp;
        }



        #region ITestResults


        public StepResults CurrentStep
        {
            get
            {
                return CurrentPage.CurrentStep;
            }
        }

   
        public IReadOnlyDictionary<string, object> OtherData
        {
            get
            {
                if (_otherData == null)
                {
                    _otherData = new Dictionary<string, object>();
                    // If OtherData is read before SetEndTime, the end timestamp is still its
                    // default value, and the cached frame keeps it.
                    _otherData["common.results.metrics.timeframe.test"] = 
                        TimeFrame.FromTimestamps(_testBeginTimestamp, _testEndTimestamp);
                }

                return _otherData;
            }
        }


        public IReadOnlyList<IMonitorTestResults> MonitorResults
        {
            get
            {
                if (_pageResults == null)
                {
                    // Wraps the single page in a one-element list, created on first read.
                    _pageResults = new List<IMonitorTestResults> { CurrentPage };
                }

                return _pageResults;
            }
        }

        #endregion



        #region Internal 


        private TestResults(Timestamp testBeginTimestamp)
        {
            _testBeginTimestamp = testBeginTimestamp;
        }



        public MonitorTestResults CurrentPage { get; private set; } = new MonitorTestResults();

        private Dictionary<string, object> _otherData;

        private List<IMonitorTestResults> _pageResults;

        private Timestamp _testBeginTimestamp;

        private Timestamp _testEndTimestamp;


        #endregion
    }
}
