/*
 * Status record of a test id and type, with running and completed instance counts.
 */
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  public class TestStatus : ITestStatus
  {
    public string TestId { get; set; }

    public string TestType { get; set; }

    public int RunningTests { get; set; }

    public int CompletedTests { get; set; }
  }
}
