/*
 * Results of one step: its step timing and an ordered list of metrics, with the last one treated
 * as current. OtherData builds its dictionary from StepTiming on the first read and then caches
 * it, so StepTiming must be set before OtherData is read.
 */
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Domain.Entities;
using System.Collections.Generic;
using System.Linq;

namespace MivoRia.Agent.Monitor.Plugins.NtpTestMonitor
{
    internal class StepResults
        : IStepResults
    {
        public StepResults()
        {
        }




        public TimeFrame StepTiming { get; set; }



        #region Metrics 


        public NtpMetrics CurrentMetric
        {
            get
            {
                // Returns null until AddMetric has been called.
                return (_metrics.Count > 0) ? _metrics.Last() : null;
            }
        }


        public NtpMetrics AddMetric()
        {
            var metric = new NtpMetrics();

            _metrics.Add(metric);

            return metric;
        } 


        #endregion



        #region IStepResults


        public IReadOnlyDictionary<string, object> OtherData
        {
            get
            {
                if (_otherData == null)
                {
                    _otherData = new Dictionary<string, object>();
                    // Stores StepTiming as it is at the time of the first read. Later changes to
                    // StepTiming are not reflected.
                    _otherData["common.results.metrics.timeframe.step"] = StepTiming;
                }

                return _otherData;
            }
        }


        public IReadOnlyList<IMetricItem> Metrics
        {
            get { return _metrics; }
        }


        public IPageResult PageResult
        {
            // NTP steps carry no page result.
            get { return null; }
        }



        #endregion


        #region Internal

        private List<NtpMetrics> _metrics = new List<NtpMetrics>();

        private Dictionary<string, object> _otherData; 

        #endregion
    }
}
