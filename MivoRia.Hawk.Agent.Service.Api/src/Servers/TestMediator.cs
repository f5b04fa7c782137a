/*
 * Keeps track of test runs for each bearer token in a shared two-level dictionary (token → test id
 * → test), and every read or change of that dictionary happens under a lock on it. AddTest
 * registers a run. AddResults stores each instance's JSON result, marks that instance finished and
 * rewrites a pending log file. GetResultAndRemove drops the run and moves its log to a results
 * directory. The other methods abort runs, report status or report errors. LookupTest is the
 * common lookup step and is only called while the lock is held; it records failed lookups in the
 * error accumulator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

using MivoRia.Hawk.Agent.Service.Api.Actors;

using MivoRia.Hawk.Agent.Service.Api.Interfaces;

using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Servers
{
    public class TestMediator : ITestMediator
    {
        /// <summary>
        /// Its ActiveTests dictionary is also the lock object, so mediators that share this state
        /// object are serialized against each other.
        /// </summary>
        private TestTransactionSharedState _SharedState { get; set; }

        private IErrorAccumulator _ErrorAccumulator { get; set; }

        private ILoggerWrapper _Logger { get; set; }

        public TestMediator(TestTransactionSharedState sharedState, IErrorAccumulator errorAccumulator, ILoggerWrapper loggerWrapper)
        {
            _ErrorAccumulator = errorAccumulator;

            _Logger = loggerWrapper;

            _SharedState = sharedState;
        }

        /// <summary>
        /// The inner dictionary for a token is created when that token's first test is added. A
        /// test whose id is already registered under the token is logged and ignored, so the first
        /// registration is kept.
        /// </summary>
        public void AddTest(string bearerToken, ITest test)
        {
            if (test == null)
            {
                _Logger.Error(() => "test is null");

                return;
            }

            // Checking for the token and adding it happen under one lock, so two concurrent first
            // adds for a token cannot each create their own inner dictionary.
            lock (_SharedState.ActiveTests)
            {
                IDictionary<ITestId, ITest> tests = null;

                if (!_SharedState.ActiveTests.TryGetValue(bearerToken, out tests))
                {
                    tests = new Dictionary< ITestId, ITest>();

                    _SharedState.ActiveTests.Add(bearerToken, tests);
                }

                if (tests.ContainsKey(test.TestExecutionId))
                {
                    _Logger.Error(() => string.Format("testId {0} is not unique", test.TestExecutionId.Value.ToString()));

                    return;
                }

                tests.Add(test.TestExecutionId, test);
            }
        }

        /// <summary>
        /// The test is found by comparing id values across every token, so no bearer token is
        /// needed. testInstance must be a valid index into both JsonResults and ProcessIds.
        /// </summary>
        public void AddResults(ITestId testId, int testInstance, string results)
        {
            if (testId == null)
            {
                _Logger.Error(() => "test is null");

                return;
            }

            ITest test = null;

            lock (_SharedState.ActiveTests)
            {
                test = _SharedState.ActiveTests
                    .SelectMany(bt => bt.Value)
                    .Where(t => t.Key.Value == testId.Value)
                    .Select(a => a.Value)
                    .FirstOrDefault();

                if (test == null)
                {
                    _Logger.Error(() => string.Format("testId {0} is unknown", testId));

                    return;
                }

                test.JsonResults[testInstance] = results;

                // -1 marks the instance as finished. GetResults counts -1 as completed, and
                // AreTestInstancesRunning skips ids that are not positive.
                test.ProcessIds[testInstance] = -1;
            }

            // The test ends when every instance has posted its result.
            if (test.JsonResults.Count(r => r != null) == test.TestUrls.Count)
            {
                // For example, with three TestUrls and results stored at indexes 0, 1 and 2, the
                // non-null count reaches 3 and EndTime is set.
                test.EndTime = DateTime.UtcNow;
            }

            // The name is built as snsvctest.exe_<machine>_<StartTime as 17 digits>_<id>.log, so
            // the path stays the same across calls. Each call overwrites the file with the test's
            // current state.
            test.TestPath = Path.Combine(
                "/var/meldalor/hawk/syntheticnode/apisvc/pending",
                Path.GetFileName("/opt/mivoria/bin/snsvctest.exe") + "_" +
                Environment.MachineName + "_" + test.StartTime.ToString("yyyyMMddHHmmssfff") + "_" +
                test.TestExecutionId.Value.ToString() + ".log"
                );

            // File work runs outside the shared lock so slow disk writes do not block other
            // callers; the test's own lock lets one of its instances write the file at a time.
            lock (test)
            using (StreamWriter file = File.CreateText(test.TestPath))
            {
                // The whole test object is serialized, including its results so far and its
                // process ids.
                JsonSerializer serializer = new JsonSerializer();

                serializer.Serialize(file, test);
            }
        }

        /// <summary>
        /// Returns null when the lookup fails. Otherwise it returns the test's own JsonResults list
        /// rather than a copy, after removing the test, so a second call for the same id fails.
        /// </summary>
        public IList<string> GetResultAndRemove(string bearerToken, ITestId testId)
        {
            IList<string> results = null;

            ITest test = null;

            lock (_SharedState.ActiveTests)
            {
                IDictionary<ITestId, ITest> tests = null;

                if (!LookupTest(bearerToken, testId, out tests, out test))
                {
                    return results;
                }

                results = test.JsonResults;

                tests.Remove(testId);
            }

            // If deleting the pending file fails, the error is logged and the final results file
            // is still written.
            try
            {
                if (test.TestPath != null)
                {
                    File.Delete(test.TestPath);
                }
            }
            catch (Exception e)
            {
                _Logger.Error(() => string.Format("Could not find the pending test results at: {0}", test.TestPath), e);
            }

            // The final copy uses the same file name as the pending file, but in the test_results
            // directory.
            test.TestPath = Path.Combine(
                "/var/meldalor/hawk/syntheticnode/apisvc/test_results",
                Path.GetFileName("/opt/mivoria/bin/snsvctest.exe") + "_" + 
                Environment.MachineName + "_" + test.StartTime.ToString("yyyyMMddHHmmssfff") + "_" + 
                test.TestExecutionId.Value.ToString() + ".log"
                );

            using (StreamWriter file = File.CreateText(test.TestPath))
            {
                JsonSerializer serializer = new JsonSerializer();

                serializer.Serialize(file, test);
            }

            return results;
        }

        /// <summary>
        /// When the lookup fails, the returned errors already include the entry LookupTest just
        /// added. Otherwise two entries are appended: codes 1 and 2 when no instance produced a
        /// result, and codes 3 and 4 when only some did.
        /// </summary>
        public IList<ErrorEntry> GetErrors(string bearerToken, ITestId testId)
        {
            ITest test = null;

            lock (_SharedState.ActiveTests)
            {
                IDictionary<ITestId, ITest> tests = null;

                if (!LookupTest(bearerToken, testId, out tests, out test))
                {
                    return _ErrorAccumulator.GetErrors();
                }
            }

            IList<ErrorEntry> errors = _ErrorAccumulator.GetErrors();

            ErrorEntry error1 = null;

            ErrorEntry error2 = null;

            if (test.JsonResults == null || test.JsonResults.Count(r => r != null) == 0)
            {
                error1 = new ErrorEntry()
                {
                    code = 1,

                    message = "error: none of the tests completed"
                };

                _Logger.Warning(error1);

                error2 = new ErrorEntry()
                {
                    code = 2,

                    message = string.Join(", ", test.TestUrls)
                };

                _Logger.Warning(error2);

                // Concat and ToList build a new list, so the accumulator's own list gets none of
                // these entries.
                errors = errors.Concat(new List<ErrorEntry>() { error1, error2 }).ToList();
            }
            else if (test.JsonResults.Count(r => r != null) < test.TestUrls.Count())
            {
                error1 = new ErrorEntry()
                {
                    code = 3,

                    message = "warning: not all tests completed"
                };

                _Logger.Warning(error1);

                error2 = new ErrorEntry()
                {
                    code = 4,

                    message = test.TestUrls
                        .Where((item, index) => test.JsonResults[index] == null)
                        .Aggregate((a, b) => string.Format("{0}, {1}", a, b))
                };

                _Logger.Warning(error2);

                errors = errors.Concat(new List<ErrorEntry>() { error1, error2 }).ToList();
            }

            return errors;
        }

        /// <summary>
        /// The test is removed under the lock and its processes are killed outside it. Neither the
        /// pending log file nor the results file is touched.
        /// </summary>
        public void AbortAsynchronousTest(string bearerToken, ITestId testId)
        {
            ITest test = null;

            int[] processIds = null;

            lock (_SharedState.ActiveTests)
            {
                IDictionary<ITestId, ITest> tests = null;

                if (!LookupTest(bearerToken, testId, out tests, out test))
                {
                    return;
                }

                processIds = test.ProcessIds;

                tests.Remove(testId);
            }

            foreach (int pid in processIds)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process with that id is
                    // running, and Kill throws InvalidOperationException when the process has
                    // already exited. Both cases are ignored, so the loop continues with the next
                    // pid.
                    using (Process process = Process.GetProcessById(pid))
                    {
                        process.Kill();
                    }
                }
                catch (ArgumentException)
                {
                    // If the process behind the test pid is gone then we are done
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Returns an empty list when the token is null or unknown. For process ids [1234, -1, 0],
        /// RunningTests is 1 and CompletedTests is 1; an id of 0 falls into neither count.
        /// </summary>
        public IEnumerable<ITestStatus> GetResults(string bearerToken)
        {
            IEnumerable<TestStatus> results = new List<TestStatus>();

            lock (_SharedState.ActiveTests)
            {
                IDictionary<ITestId, ITest> tests = null;

                // The null check comes first because a null key cannot be passed to a dictionary
                // lookup.
                if (bearerToken == null || !_SharedState.ActiveTests.TryGetValue(bearerToken, out tests) || tests == null)
                {
                    return results;
                }

                // The projection is copied into a list while the lock is held, so the caller
                // enumerates a snapshot rather than the shared dictionary.
                results = tests
                    .Select(test =>
                        new TestStatus()
                        {
                            TestId = test.Value.TestExecutionId.Value.ToString(),

                            TestType = test.Value.TestType,

                            RunningTests = test.Value.ProcessIds == null ? 0 : test.Value.ProcessIds.Count(p => p > 0),

                            CompletedTests = test.Value.ProcessIds == null ? 0 : test.Value.ProcessIds.Count(p => p == -1)
                        }
                        ).ToList();
            }

            return results;
        }

        /// <summary>
        /// Returns false when the lookup fails. Otherwise the processes are checked outside the
        /// lock, and the result is true if at least one positive pid has not exited according to
        /// ProcessHasExited for the test executable.
        /// </summary>
        public bool AreTestInstancesRunning(string bearerToken, ITestId testId)
        {
            ITest test = null;

            lock (_SharedState.ActiveTests)
            {
                IDictionary<ITestId, ITest> tests = null;

                if (!LookupTest(bearerToken, testId, out tests, out test))
                {
                    return false;
                }
            }

            int runningCount = 0;

            foreach (int pid in test.ProcessIds)
            {
                if (pid > 0 && !OsDependentWork.ProcessHasExited(pid, "/opt/mivoria/bin/snsvctest.exe"))
                {
                    ++runningCount;
                }
            }

            return runningCount > 0;
        }

        /// <summary>
        /// Callers must hold the ActiveTests lock. A null testId is only logged, while an unknown
        /// token or id is logged and also added to the accumulator with code 1. Here the id is
        /// matched by the dictionary's key equality, whereas AddResults compares id values.
        /// </summary>
        private bool LookupTest(string bearerToken, ITestId testId, out IDictionary<ITestId, ITest> tests, out ITest test)
        {
            tests = null;

            test = null;

            if (testId == null)
            {
                _Logger.Error(() => "testId is null");

                return false;
            }

            if (!_SharedState.ActiveTests.TryGetValue(bearerToken, out tests))
            {
                ErrorEntry error1 = new ErrorEntry()
                {
                    code = 1,

                    message = string.Format("error: the bearerToken {0} is not valid", bearerToken)
                };

                _Logger.Error(error1);

                _ErrorAccumulator.Errors.Add(error1);

                return false;
            }

            if (!tests.TryGetValue(testId, out test))
            {
                ErrorEntry error2 = new ErrorEntry()
                {
                    code = 1,

                    message = string.Format("error: the testId {0} is not valid", testId.Value)
                };

                _Logger.Error(error2);

                _ErrorAccumulator.Errors.Add(error2);

                return false;
            }

            return true;
        }
    }
}
