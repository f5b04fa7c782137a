/*
 * Holds the result tree for one test: TestResults owns a single MonitorTestResults, which holds
 * the steps, and each StepResults holds its PortTcpMetrics items. New steps and metrics are
 * appended and the last one is always the current one, which is how CurrentStep and CurrentMetric
 * find the item being filled.
 */
namespace MivoRia.Agent.Monitor.Plugins.PortTestMonitor
{
    using global::MivoRia.Agent.Monitor.Domain.DataTypes;
    using global::MivoRia.Agent.Monitor.Domain.Entities;
    using System.Collections.Generic;
    using System.Linq;

    internal class StepResults : IStepResults
    {
        private Dictionary<string, object> _otherData;

        /// <summary>
        /// Null until AddMetric has been called on this step.
        /// </summary>
        public PortTcpMetrics CurrentMetric => _metrics.Count <= 0 ? null : _metrics.Last();

        public TimeFrame StepTiming { get; set; }

        public IReadOnlyDictionary<string, object> OtherData
        {
            get
            {
                if (_otherData == null)
                {
                    _otherData = new Dictionary<string, object>();
                }

                // Rewritten on every read, so the step timing reported is whatever StepTiming
                // holds at that moment.
                _otherData["common.results.metrics.timeframe.step"] = StepTiming;

                return _otherData;
            }
        }

        readonly List<PortTcpMetrics> _metrics = new List<PortTcpMetrics>();

        public IReadOnlyList<IMetricItem> Metrics => _metrics;

        public IPageResult PageResult => null;

        public PortTcpMetrics AddMetric()
        {
            var metric = new PortTcpMetrics();

            _metrics.Add(metric);

            return metric;
        }
    }

    internal class TestResults : ITestResults
    {
        /// <summary>
        /// Null until a step has been added through AddStep.
        /// </summary>
        public StepResults CurrentStep => CurrentMonitorResults.CurrentStep;

        public static TestResults Create(Timestamp testBeginTimestamp)
        {
            return new TestResults(testBeginTimestamp);
        }

        private List<IMonitorTestResults> _pageResults;
        private Timestamp _testBeginTimestamp;
        private Timestamp _testEndTimestamp;

        public IReadOnlyDictionary<string, object> OtherData
        {
            get
            {
                // The test time frame is computed once on the first read, so SetEndTime must run
                // before OtherData is first read, or the frame keeps the default end timestamp.
                if (_otherData == null)
                {
                    _otherData = new Dictionary<string, object>();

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
                    // Wraps the one CurrentMonitorResults instance; the list is created once and
                    // always has that single entry.
                    _pageResults = new List<IMonitorTestResults> {CurrentMonitorResults};
                }

                return _pageResults;
            }
        }

        private TestResults(Timestamp testBeginTimestamp)
        {
            _testBeginTimestamp = testBeginTimestamp;
        }

        public StepResults AddStep()
        {
            return CurrentMonitorResults.AddStep();
        }

        public void SetEndTime(Timestamp testEndTimestamp)
        {
            _testEndTimestamp = testEndTimestamp;
        }

        public MonitorTestResults CurrentMonitorResults { get;  private set; } =  new MonitorTestResults();
        private Dictionary<string, object> _otherData;
    }
}
