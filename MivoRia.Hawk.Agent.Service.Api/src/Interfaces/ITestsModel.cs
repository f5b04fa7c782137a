/*
 * Every operation except PostTestResult takes a bearer token and returns an IResults.
 * PostTestResult takes only the execution id, an instance number and the result, and returns a
 * plain int.
 */
using System.Collections.Generic;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface ITestsModel
    {
        IResults GetTests(string bearerToken);
        IResults GetTest(string bearerToken, ITestId testExecutionId);
        IResults DeleteTest(string bearerToken, ITestId testExecutionId);
        IResults TestAsync(string bearerToken, IDictionary<string, string> parameters);
        int PostTestResult(ITestId testExecutionId, int testInstance, string result);
    }
}
