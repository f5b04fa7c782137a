/*
 * Page-level results: an ordered list of steps, with the newest step treated as current. Steps are
 * only ever appended, never removed.
 */
using MivoRia.Agent.Monitor.Domain.Entities;
using System.Collections.Generic;
using System.Linq;


namespace MivoRia.Agent.Monitor.Plugins.NtpTestMonitor
{
    internal class MonitorTestResults
        : IMonitorTestResults
    {
        public StepResults AddStep()
        {
            var step = new StepResults();

            _stepResults.Add(step);

            return step;
        }



        #region IMonitorTestResults


        public StepResults CurrentStep
        {
            get
            {
                // Returns the last step added, or null before the first AddStep call.
                return (_stepResults.Count > 0) ? _stepResults.Last() : null;
            }
        }


        public IReadOnlyDictionary<string, object> OtherData
        {
            // This page reports no extra data.
            get { return null; }
        }


        public IReadOnlyList<IStepResults> StepResults
        {
            get { return _stepResults; }
        }

        #endregion



        #region Internal


        private List<StepResults> _stepResults = new List<StepResults>();


        #endregion
    }
}
