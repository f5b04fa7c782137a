/*
 * Summarises one test as strings for its id and type, with running and completed counts.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface ITestStatus
    {
        string TestId { get; set; }
        string TestType { get; set; }
        int RunningTests { get; set; }
        int CompletedTests { get; set; }
    }
}
