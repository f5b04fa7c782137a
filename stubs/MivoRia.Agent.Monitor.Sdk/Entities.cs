// Stand-in for the agent SDK's result entities (MivoRia.Agent.Monitor.Domain.Entities).
using System.Collections.Generic;

namespace MivoRia.Agent.Monitor.Domain.Entities
{
    public interface IMetricItem
    {
        IReadOnlyDictionary<string, object> MetricData { get; }
    }

    public interface IPageResult
    {
    }

    public interface IStepResults
    {
        IReadOnlyDictionary<string, object> OtherData { get; }

        IReadOnlyList<IMetricItem> Metrics { get; }

        IPageResult PageResult { get; }
    }

    public interface IMonitorTestResults
    {
        IReadOnlyDictionary<string, object> OtherData { get; }

        IReadOnlyList<IStepResults> StepResults { get; }
    }

    public interface ITestResults
    {
        IReadOnlyDictionary<string, object> OtherData { get; }

        IReadOnlyList<IMonitorTestResults> MonitorResults { get; }
    }
}
