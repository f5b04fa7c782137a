/*
 * Implements the test REST handlers, turning each request into a Results envelope. Queries and
 * deletions go through the test mediator, keyed by bearer token and execution id. Async starts
 * build a Test and an ActorFactory that is given the mediator, config, error accumulator, logger
 * and network mediator. Errors come either from the mediator for one test or from the shared error
 * accumulator. GetErrors drains the accumulator, so each accumulator-backed response reports what
 * was collected since the previous drain.
 */
using System.Collections.Generic;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Actors;
using MivoRia.Hawk.Agent.Service.Api.Extensions;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  public class TestsModel : ITestsModel
  {
    private ITestMediator _TestMediator { get; set; }

    private IHawkSyntheticNodeServiceConfig _HawkSyntheticNodeServiceConfig { get; set; }

    private IErrorAccumulator _ErrorAccumulator { get; set; }

    private ILoggerWrapper _Logger { get; set; }

    private INetworkMediator _NetworkMediator { get; set; }

    public TestsModel(
      ITestMediator testOrchestrator,
      IHawkSyntheticNodeServiceConfig hawkSyntheticNodeServiceConfig,
      IErrorAccumulator errorAccumulator,
      ILoggerWrapper loggerWrapper,
      INetworkMediator networkMediator)
    {
      _TestMediator = testOrchestrator;
      _HawkSyntheticNodeServiceConfig = hawkSyntheticNodeServiceConfig;
      _ErrorAccumulator = errorAccumulator;
      _Logger = loggerWrapper;
      _NetworkMediator = networkMediator;
    }

    public IResults GetTests(string bearerToken)
    {
      // web-service/Nancy/handlers_autoweave/10_naws_get_tests.md

      _Logger.Info(() => { return "GET /tests"; });

      IEnumerable<ITestStatus> results = _TestMediator.GetResults(bearerToken);
      // Results sit under the key "dictionary", as in GetTest and DeleteTest. An empty accumulator
      // drains to a one-entry success list with code 0.
      return new Results
      {
        results = new Dictionary<string, object>
        {
          { "dictionary", results }
        },
        errors = _ErrorAccumulator.GetErrors()
      };
    }

    public IResults GetTest(string bearerToken, ITestId testExecutionId)
    {
      // web-service/Nancy/handlers_autoweave/11_naws_get_test.md
      _Logger.Info(() => { return string.Format("GET /tests/{0}", testExecutionId.Value); });

      Results results = null;

      // While any instance of this execution still runs, the reply is code 202 with no results
      // dictionary, and nothing is taken from the mediator.
      if (_TestMediator.AreTestInstancesRunning(bearerToken, testExecutionId))
      {
        results = new Results
        {
          errors = new List<ErrorEntry> {
            new ErrorEntry {
              message = "There are still test instances running.",
              code = 202
            }
          }
        };
      }
      else
      {
        // Errors are read first, then results are fetched through GetResultAndRemove, so a
        // finished GET hands back both together.
        IList<ErrorEntry> errors = _TestMediator.GetErrors(bearerToken, testExecutionId);
        IList<string> jsons = _TestMediator.GetResultAndRemove(bearerToken, testExecutionId);
        results = new Results
        {
          results = new Dictionary<string, object>
          {
            { "dictionary", jsons }
          },
          errors = errors
        };
      }

      return results;
    }

    public IResults DeleteTest(string bearerToken, ITestId testExecutionId)
    {
      // web-service/Nancy/handlers_autoweave/12_naws_delete_test.md

      _Logger.Info(() => { return string.Format("DELETE /tests/{0}", testExecutionId.Value); });

      IList<ErrorEntry> errors = _TestMediator.GetErrors(bearerToken, testExecutionId);

      // Errors were read before the abort request, so they reflect the state prior to it.
      _TestMediator.AbortAsynchronousTest(bearerToken, testExecutionId); // Even if no aynchronous test is running

      return new Results
      {
        results = new Dictionary<string, object>
        {
          { "dictionary", "" }
        },
        errors = errors
      };
    }

    public IResults TestAsync(string bearerToken, IDictionary<string, string> parameters)
    {
      // web-service/Nancy/handlers_autoweave/13_naws_post_test.md

      _Logger.Info(() => { return string.Format("POST /tests/async: parameters={0}", parameters.ItemsToString("{0}=\"{1}\" ")); });

      // The same Test object goes to the factory and is read afterwards for TestUrls, so whatever
      // the factory sets on it shapes the reply.
      Models.Test testInstance = new Models.Test();

      IActorFactory actorFactory = new ActorFactory(testInstance, _TestMediator, _HawkSyntheticNodeServiceConfig, _ErrorAccumulator, _Logger, _NetworkMediator);
      actorFactory.Initialize(bearerToken, parameters, isAsync: true);
      IActor actor = actorFactory.CreateActor(bearerToken);

      if (actor != null)
      {
        // With one or more URLs, the reply gives the execution id and testsScheduled "1". Two URLs
        // still give "1". With zero URLs, it gives an empty id and "0".
        return new Results
        {
          results = new Dictionary<string, object>
          {
            { "testExecutionId", (testInstance.TestUrls.Count > 0 ? actor.Test.TestExecutionId.Value.ToString() : "") },
            { "testsScheduled", string.Format("{0}", (testInstance.TestUrls.Count > 0 ? "1" : "0")) }
          },
          errors = _ErrorAccumulator.GetErrors()
        };
      }
      else
      {
        // With no actor, the reply carries an empty "dictionary" plus the drained accumulator
        // errors.
        return new Results
        {
          results = new Dictionary<string, object>
          {
            { "dictionary", "" }
          },
          errors = _ErrorAccumulator.GetErrors()
        };
      }
    }

    public int PostTestResult(ITestId testExecutionId, int testInstance, string result)
    {
      // web-service/Nancy/handlers_prepend/02_noraw_post_test_result.md

      _Logger.Info(() => { return string.Format("POST /tests/result/{0}/{1}", testExecutionId.Value, testInstance.ToString()); });

      // Stores one instance's result under the execution id. No bearer token is involved, and 200
      // is returned once the call completes.
      _TestMediator.AddResults(testExecutionId, testInstance, result);

      return (int) System.Net.HttpStatusCode.OK;
    }
  }
}
