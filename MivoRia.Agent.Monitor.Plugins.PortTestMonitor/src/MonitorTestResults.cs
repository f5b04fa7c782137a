/*
 * Keeps the ordered list of steps for one monitor run; AddStep appends a new step, which then
 * becomes CurrentStep until another is added.
 */
namespace MivoRia.Agent.Monitor.Plugins.PortTestMonitor
{
    using Domain.Entities;
    using System.Collections.Generic;
    using System.Linq;

    internal class MonitorTestResults : IMonitorTestResults
    {
        private List<StepResults> _stepResults = new List<StepResults>();
        /// <summary>
        /// Null when no step has been added yet.
        /// </summary>
        public StepResults CurrentStep => _stepResults.Count <= 0 ? null : _stepResults.Last();
        public IReadOnlyDictionary<string, object> OtherData => null;
        public IReadOnlyList<IStepResults> StepResults => _stepResults;
        public StepResults AddStep()
        {
            var stepResults = new StepResults();

            _stepResults.Add(stepResults);

            return stepResults;
        }
    }
}
