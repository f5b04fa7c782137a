/*
 * Declares operations on tests looked up by bearer token and test id: adding tests, reading
 * results and errors, aborting, listing statuses and checking running instances. AddResults alone
 * takes no token, only the test id and an instance number.
 */
using System.Collections.Generic;
using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface ITestMediator
    {
        void AddTest(string bearerToken, ITest test);
        void AddResults(ITestId testId, int testInstance, string results);
        IList<string> GetResultAndRemove(string bearerToken, ITestId testId);
        IList<ErrorEntry> GetErrors(string bearerToken, ITestId testId);
        void AbortAsynchronousTest(string bearerToken, ITestId testId);
        IEnumerable<ITestStatus> GetResults(string bearerToken);
        bool AreTestInstancesRunning(string bearerToken, ITestId testId);
    }
}
