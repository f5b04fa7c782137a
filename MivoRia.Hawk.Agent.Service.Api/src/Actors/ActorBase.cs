using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MivoRia.Hawk.Agent.Service.Api.Actors
{
    /// <summary>
    /// Primary implementation for all ActorBase implementations.  
    /// </summary>
   public abstract class ActorBase: IActor
    {
        /// <summary>
        /// Limit concurrent test executions.
        /// </summary>
        private static Semaphore _ConcurrentTestSemaphore = null;
        private static readonly object _ConcurrentTestSemaphoreLock = new object();


        /// <summary>
        /// The length of time to attempt to acquire _ConcurrentTestSemaphore.
        /// </summary>
        private static int _MaximumTestExecutionQueueWaitTime;

        //
        //  PUBLIC PROPERTIES
        //

        public ITest Test { get; set; }

        //
        //  PROTECTED PROPERTIES
        //

        protected ITestMediator TestMediator { get; set; }


        protected IHawkSyntheticNodeServiceConfig HawkSyntheticNodeServiceConfig { get; set; }

        protected IErrorAccumulator ErrorAccumulator { get; set; }


        protected ILoggerWrapper Logger { get; set; }

        protected INetworkMediator NetworkMediator { get; set; }


        /// <summary>
        /// DNS trace URLs skip proxy options entirely. A network-settings request overrides any
        /// proxy values in the job. Otherwise only proxy values that were actually supplied are
        /// passed.
        /// </summary>
        private string _ProxyConfigCommandLineOptions
        {
            get
            {

                // An empty result adds no proxy arguments, which leaves the test executable's own
                // defaults in effect.
                string proxyConfigCommandLineOptions = "";

                //For the DNS Trace tests, proxies don't matter so we don't add anything here.
                if (!Test.TestUrl.Contains(Constants.CpHostProxy))
                {
                    //If the request asked that we use the ND's network setting, we ignore the values of any common timer proxy options that may be present in the job request.
                    if (Test.UseNetworkSettingsFile)
                    {
                        proxyConfigCommandLineOptions = " -common_proxy_use_network_settings_file=1";
                    }
                    //Otherwise, we check to make sure there are some proxy settings in the request.
                    else if (Test.HasProxyConfig)
                    {
                        //We only supply options that the job request actually supplied values for.
                        //This allows the test exectuable's factory defaults to apply when the job request omits options.
                        if (!string.IsNullOrEmpty(NetworkMediator.CommonHttpProxyServerHost)) { proxyConfigCommandLineOptions = $" -CommonHttpProxyServerHost={QuoteArgument(NetworkMediator.CommonHttpProxyServerHost)}"; }
                        // This appends, so if the host is empty only the port option appears. Both
                        // values are quoted so spaces or quotes cannot split the argument.
                        if (!string.IsNullOrEmpty(NetworkMediator.CommonHttpProxyServerHostPort)) { proxyConfigCommandLineOptions += $" -CommonHttpProxyServerHostPort={QuoteArgument(NetworkMediator.CommonHttpProxyServerHostPort)}"; }
                    }
                }

                return proxyConfigCommandLineOptions;
            }
        }
        public bool WantMockupData { get; internal set; }

        public string CommandLine { get; set; }

        public string AdditionalCommandLineOptions { get; set; }



        ////////////////////////////////////////////////////////////////////////////////////////////////////
        #region CONSTRUCTORS
        public ActorBase(ITestMediator testOrchestrator, IHawkSyntheticNodeServiceConfig hawkSyntheticNodeServiceConfig, IErrorAccumulator errorAccumulator, ILoggerWrapper loggerWrapper, INetworkMediator networkMediator)
        {
            TestMediator = testOrchestrator;
            HawkSyntheticNodeServiceConfig = hawkSyntheticNodeServiceConfig;
            ErrorAccumulator = errorAccumulator;
            Logger = loggerWrapper;
            NetworkMediator = networkMediator;

            // The semaphore and wait time are static and set by the first actor constructed, under
            // a lock so that actors built at once make one semaphore. Later changes to the
            // settings have no effect while the process runs.
            lock (_ConcurrentTestSemaphoreLock)
            if (_ConcurrentTestSemaphore == null)
            {
                //The default semaphore-limit is 2  (just a nice, low temporary value).  
                int maximumConcurrentlyExecutingTests;
                // The setting key is looked up exactly as spelled here, so the config file must
                // use the same spelling. A missing or non-numeric value falls back to 2.
                if (!int.TryParse(System.Configuration.ConfigurationManager.AppSettings["MaxmimumConcurrentlyExecutingTests"], out maximumConcurrentlyExecutingTests))
                {
                    maximumConcurrentlyExecutingTests = Constants.DefaultMaximumConcurrentlyExecutingTests;
                }
                // Initial count equals the maximum, so every slot starts free. For example, a
                // setting of 4 lets four test processes run while a fifth waits.
                _ConcurrentTestSemaphore = new Semaphore(maximumConcurrentlyExecutingTests, maximumConcurrentlyExecutingTests);

                //The default queue wait time is 300 seconds (5 mins)
                if (!int.TryParse(System.Configuration.ConfigurationManager.AppSettings["MaximumTestExecutionQueueWaitTime"], out _MaximumTestExecutionQueueWaitTime))
                {
                    // The wait time is in milliseconds, and so is any configured value. The
                    // default 300000 ms is five minutes.
                    _MaximumTestExecutionQueueWaitTime = Constants.DefaultMaximumTestExecutionQueueWaitTime;
                }
            }          
        }
        #endregion CONSTRUCTORS           

        /// <summary>
        ///  Initializes the actor.
        /// </summary>
        /// <param name="bearerToken"></param>
        /// <param name="test"></param>
        /// <param name="wantMockupData"></param>
        public IActor Initialize(string bearerToken, Models.Test test, bool wantMockupData)
        {
            Test = test;
            WantMockupData = wantMockupData;

            // The parameters are validated before the test is registered; a failure gives no
            // actor and leaves no test behind.
            if (!ValidateParameters())
            {
                return null;
            }

            // Registers the test with the mediator before anything runs, so it can be found while
            // executing.
            TestMediator.AddTest(bearerToken, test);
            return this;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////
        #region UTILITY FUNCTIONS
        /// <param name="testInstance"></param>
        /// <param name="commandLine"></param>
        public IActor Execute(int testInstance = 0, string commandLine = "")
        {
            Logger.Debug(() => "Execute called");

            // Mockup mode launches no process and never touches the semaphore; the result is
            // filled immediately.
            if (WantMockupData)
            {
                Logger.Debug(() => "Returning mockup data");

                Test.JsonResults = new string[] { GetMockupString() };
            }
            else if (Test.IsAsync)
            {
                ExecuteAsync(testInstance, commandLine);
            }
            else
            {
                ExecuteSync(testInstance, commandLine);
            }

            return this;
        }


        public virtual bool ValidateParameters()
        {
            Logger.Debug(() => "Default parameter validator called");

            // Derived actors that accept parameters must override this, otherwise any parameter
            // makes validation fail.
            return Test.Parameters.Count == 0;  //By default, we expect no parameters.
        }


        /// <param name="testInstance"></param>
        /// <param name="commandLine"></param>
        public virtual void ExecuteAsync(int testInstance, string commandLine)
        {
            #pragma warning disable 4014
            // Fire-and-forget: the task is not awaited, so its exceptions never reach the caller.
            // Warning 4014 is suppressed for that reason.
            InterludeExecuteAsync(testInstance, commandLine);
            #pragma warning restore 4014
        }

        /// <param name="testInstance"></param>
        /// <param name="commandLine"></param>
        public virtual bool ExecuteSync(int testInstance, string commandLine)
        {
            Logger.Debug(() => "Unimplemented ExecuteSync() called");

            return false;
        }

        /// <param name="testInstance"></param>
        /// <param name="commandLine"></param>
        private async Task InterludeExecuteAsync(int testInstance, string commandLine)
        {
            // Not awaited. InternalExecuteAsync runs synchronously up to its first await, which
            // comes after the blocking WaitOne, so this call can block the caller for up to the
            // queue wait time.
            InternalExecuteAsync(testInstance, commandLine);
            await Task.Yield();
        }
        #endregion UTILITY FUNCTIONS


        ////////////////////////////////////////////////////////////////////////////////////////////////////
        #region HELPERS
        /// <summary>
        /// This method calls the test executable.  
        /// </summary>
        /// <param name="testInstance"></param>
        /// <param name="commandLine"></param>
        private async Task InternalExecuteAsync(int testInstance, string commandLine)
        {
            //Acquire the mutex which controls the testing load
            if (_ConcurrentTestSemaphore.WaitOne(_MaximumTestExecutionQueueWaitTime))
            {
                //We released the mutex whether success of failure.
                try
                {
                    Logger.Debug(() => $"testInstance={testInstance}, commandLine={commandLine}");

                    // Yields once a slot is held, so the launch and the wait for exit continue off
                    // the caller's thread.
                    await Task.Yield();

                    // Start time is UTC and is also used to build unique log file names.
                    Test.StartTime = DateTime.UtcNow;

                    //We start the test in the Hawk bin directory so that it can find all of the support files it needs.
                    var temporaryWorkingDirectory = "/opt/mivoria/bin";

                    ProcessStartInfo processStartInfo = null;
                    try
                    {
                        processStartInfo = new ProcessStartInfo
                        {
                            FileName = "/opt/mivoria/bin/snsvctest.exe",
                            Arguments = $"{commandLine} {AdditionalCommandLineOptions} {_ProxyConfigCommandLineOptions}",
                            WorkingDirectory = temporaryWorkingDirectory,
                            CreateNoWindow = true,
                            UseShellExecute = false,
                        };
                    }
                    catch (Exception e)
                    {
                        //Add error to Error Collection
                        var error = new ErrorEntry()
                        {
                            code = 500,
                            message = $"Unable to create ProcessStartInfo: {e.Message}"
                        };
                        ErrorAccumulator.Errors.Add(error);

                        Logger.Error(error, e);
                        return;
                    }



                    try
                    {
                        // Passed by ref so the helper can alter the start info. A failure here is
                        // logged but the test still launches.
                        OsDependentWork.SetEnvVars(ref processStartInfo);
                    }
                    catch (Exception e)
                    {
                        //Add error to Error Collection
                        var error = new ErrorEntry()
                        {
                            code = 500,
                            message = $"OsDependentWork.SetEnvVars exeception: {e.Message}"
                        };
                        ErrorAccumulator.Errors.Add(error);

                        Logger.Error(error, e);
                    }



                    try
                    {
                        //We store the test process id in the Test model so that we can later terminate the test upon request
                        Logger.Info(() => $"Executing {processStartInfo.FileName} {processStartInfo.Arguments}");

                        using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                        {
                            p.StartInfo = processStartInfo;

                            p.Start();

                            // ProcessIds must already have a slot at testInstance; the stored id
                            // lets a running test be terminated later.
                            Test.ProcessIds[testInstance] = p.Id;

                            // Blocks until the process exits, so the semaphore slot is held for
                            // the whole run.
                            p.WaitForExit();
                        }
                    }
                    catch (Exception e)
                    {
                        // On launch failure the instance's result is cleared and its process id is
                        // set to -1 to mark that nothing is running.
                        Test.JsonResults[testInstance] = null;
                        Test.ProcessIds[testInstance] = -1;

                        //Add error to Error Collection
                        var error = new ErrorEntry()
                        {
                            code = 500,
                            message = $"Unable to launch test: {e.Message}"
                        };
                        ErrorAccumulator.Errors.Add(error);

                        Logger.Error(error, e);
                        return;
                    }
                }
                finally
                {
                    // Reached only after a successful WaitOne, including via the early returns, so
                    // each acquire is paired with exactly one release.
                    _ConcurrentTestSemaphore.Release();  //Release the lock;
                }
            }
            else
            {
                // On timeout the test never runs and its ProcessIds slot is left unchanged; only
                // an error is recorded.
                var error = new ErrorEntry()
                {
                    code = 500,
                    message = $"Timed out after waiting {_MaximumTestExecutionQueueWaitTime / 1000} seconds to execute: " +
                              $"testInstance={testInstance}, commandLine={commandLine}"
                };
                ErrorAccumulator.Errors.Add(error);

                Logger.Warning(error);
            }
        }
        #endregion HELPERS

        /// <summary>
        /// The mockup resource prefix of each test type; a null value means that test type has no
        /// mockup resource.
        /// </summary>
        private static Dictionary<string, string> _MockupData = new Dictionary<string, string>()
        {
            { "dns-trace", "MockupData_DnsTrace_" },
            { "ping", null },
            { "ping-tcp", "MockupData_PingTcp_" },
            { "ping-udp", null },
            { "sno", "MockupData_SingleObject_" },
            { "tr", null },
            { "tr-tcp", "MockupData_TracerouteTcp_" },
            { "tr-udp", null },
        };

        /// <param name="temporaryWorkingDirectory"></param>
        /// <param name="testInstance"></param>
        private string MoveLogFile(string temporaryWorkingDirectory, int testInstance)
        {
            var logDirectoryPathName = Path.Combine(temporaryWorkingDirectory, "log");

            //We look for an arbitrary log file in the Test's log directory
            var candidateLogFiles = Directory.GetFiles(logDirectoryPathName, "*.log", SearchOption.TopDirectoryOnly);
            var logFileName = Path.GetFileName(candidateLogFiles[0]);   //There should only ever be one file in there, so we take the first one found.

            //We move it to the directory containing the test executable.
            //We will append a suffix to make it unique
            if (logFileName != null)
            {
                var index = logFileName.LastIndexOf('_');
                // The prefix keeps everything up to and including the last underscore; with no
                // underscore, LastIndexOf gives -1 and the prefix is empty.
                var prefix = logFileName.Substring(0, index + 1);
                var testStartTime = Test.StartTime.ToString("yyyyMMddHHmmssfff");
                // The new name is the prefix, a 17-digit timestamp, then the instance number. For
                // example, "snsvc_1.log" for instance 2 becomes "snsvc_" + timestamp + "2.log".
                var newLogFileName = $"{prefix}{testStartTime}{testInstance}{Path.GetExtension(logFileName)}";

                var srcPath = Path.Combine(logDirectoryPathName, logFileName);
                var destPath = Path.Combine("/opt/mivoria/bin", "log", newLogFileName);

                // The delay grows by 100 ms per retry: 0, 100, ... 900 ms across ten tries, 4.5
                // seconds in total.
                int sleepTime = 100;  //Wait 100 ms longer on each retry to avoid sharing violation.
                int retry = 0;
                FileStream fsSrc = null;

                try
                {
                    while (fsSrc == null && retry < 10)
                    {
                        try
                        {
                            fsSrc = File.Open(srcPath, FileMode.Open,FileAccess.Read);
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            var error = new ErrorEntry()
                            {
                                code = 500,
                                message = $"Reading log file UnauthorizedAccessException: {e.Message}"
                            };

                            Logger.Error(error, e);     //This may not be an error condition, but rather a sharing violation, so we just log an error

                            //We let the file close in case of a sharing violation
                            Task.Delay(sleepTime * retry++).Wait();
                        }
                        catch (FileNotFoundException e)
                        {
                            var error = new ErrorEntry()
                            {
                                code = 500,
                                message = $"Reading log file FileNotFoundException: {e.Message}"
                            };
                            Logger.Error(error, e);     //This may not be an error condition, but rather a sharing violation, so we just log an error

                            //We let the file close in case of a sharing violation
                            Task.Delay(sleepTime * retry++).Wait();
                        }
                        catch (IOException e)
                        {
                            var error = new ErrorEntry()
                            {
                                code = 500,
                                message = $"Reading log file IOException: {e.Message}"
                            };
                            Logger.Error(error, e);     //This may not be an error condition, but rather a sharing violation, so we just log an error

                            //We let the file close in case of a sharing violation
                            Task.Delay(sleepTime * retry++).Wait();
                        }
                        catch (Exception e)
                        {
                            var error = new ErrorEntry()
                            {
                                code = 500,
                                message = $"Reading log file exeception: {e.Message}"
                            };
                            // Any other exception is treated as a real filesystem error: it is
                            // recorded and no further retries are made.
                            ErrorAccumulator.Errors.Add(error);

                            Logger.Error(error, e);   //Filesystem error; return

                            return null;
                        }
                    }

                    // All ten opens failed, so no log is copied and null is returned.
                    if (retry == 10)
                    {
                        return null;
                    }

                    try
                    {
                        // FileMode.Create overwrites an existing file with the same name at the
                        // destination.
                        using (FileStream fsDest = File.Open(destPath, FileMode.Create, FileAccess.Write))
                        {
                            var task = fsSrc.CopyToAsync(fsDest);
                            task.Wait();
                        }

                        return destPath;
                    }
                    catch (Exception e)
                    {
                        var error = new ErrorEntry()
                        {
                            code = 500,
                            message = $"Writing log file exeception: {e.Message}"
                        };
                        ErrorAccumulator.Errors.Add(error);

                        Logger.Error(error, e);   //Filesystem error; return

                        return null;
                    }
                }
                finally
                {
                    if (fsSrc != null)
                    {
                        fsSrc.Dispose();
                        fsSrc = null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches the WARN lines logged when a result could not be posted back to the API.
        /// </summary>
        private static Regex _LogFileCommunicationErrors = new Regex(
            @".*WARN[:].*(ApiRealTimeSummaryJob[.]DoWebRequest - WebException|ApiRealTimeSummaryJob[.]ValidateWebResponse.*failure).*");

        /// <summary>
        /// Captures the last two path segments after "result/" in the api_url line, which hold the
        /// test id and the instance.
        /// </summary>
        private static Regex _TestIdAndTestInstance = new Regex(
            @".*api[_]url.*[=].*http[:][/][/].*result[/](?<testId>.*)[/](?<testInstance>.*)");

        /// <param name="logFilePathName"></param>
        private bool DoesLogFileContainConnectionErrors(string logFilePathName)
        {

            var logFileText = File.ReadAllText(logFilePathName);

            if (_LogFileCommunicationErrors.Matches(logFileText).Count > 0)
            {
                //Generic error if we fail to parse the log file for the next two errors
                var error = new ErrorEntry()
                {
                    code = 500,
                    message = $"This machine has too much work to accomplish right now. Try again later."
                };
                ErrorAccumulator.Errors.Add(error);

                Logger.Error(error);


                //Extract testId and testInstance from the log file
                var matches = _TestIdAndTestInstance.Matches(logFileText);
                // This assumes the api_url line is present in the log whenever a communication
                // error matched.
                var testId = matches[0].Groups["testId"].Value;
                var testInstance = matches[0].Groups["testInstance"].Value;


                //We indicate an error -  lost test result
                error = new ErrorEntry()
                {
                    code = 500,
                    message = $"Lost test results for test: {testId}. testInstance: {testInstance}."
                };
                ErrorAccumulator.Errors.Add(error);

                Logger.Error(error);

                return true;
            }

            return false;
        }

        private string GetMockupString()
        {
            // The resource name is the test type's prefix followed by "Success".
            string prefix;
            _MockupData.TryGetValue(Test.TestType, out prefix);
            return MivoRia.Hawk.Agent.Service.Api.Properties.Resources.ResourceManager.GetString(prefix + "Success");
        }

        /// <summary>
        /// Quotes an argument so that backslashes are doubled only before a quote or at the end.
        /// For example, a\"b becomes "a\\\"b" and c:\dir\ becomes "c:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (var c in value ?? string.Empty)
            {
                if (c == '\\') { backslashes++; continue; }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

    }
}
