using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Actors
{
    /// <summary>
    /// An ActorPingTcp object implements the IActor interface to implement functionality required by the HawkSyntheticNodeApiService object.
    /// </summary>
    public class ActorPingTcp : ActorBase
    {
        public ActorPingTcp(ITestMediator testOrchestrator,
                    IHawkSyntheticNodeServiceConfig hawkSyntheticNodeServiceConfig,
                    IErrorAccumulator errorAccumulator,
                    ILoggerWrapper loggerWrapper,
                    INetworkMediator networkMediator)
        : base(testOrchestrator, hawkSyntheticNodeServiceConfig, errorAccumulator, loggerWrapper, networkMediator)
        {
        }


        /// <summary>
        /// Validate the parameters.  Most of the semantics are good.  This 'thing' is public is
        /// absolutely needs to be private.  It needs to be automatically called when Execute() is called,
        /// before Execute() does anything at all.
        /// </summary>
        /// <returns></returns>
        public override bool ValidateParameters()
        {
            // With no pingAttempts parameter this returns false without recording an error, so an
            // absent parameter and an invalid one look the same to a caller that checks only the
            // return value.
            bool isOK = false;
            int pingAttempts = 0;
            string value = null;

            if (Test.Parameters.TryGetValue(Constants.PingAttempts, out value))
            {
                // The value must fit in a byte, 0 to 255. For example, "300" and "-1" are both
                // rejected.
                if (int.TryParse(value, out pingAttempts) && pingAttempts >= byte.MinValue && pingAttempts <= byte.MaxValue)
                {
                    AdditionalCommandLineOptions = "-ping_attempts=" + pingAttempts;
                    isOK = true;
                }

                if (!isOK)
                {
                    ErrorAccumulator.Errors.Add(new ErrorEntry
                    {
                        code = 400,
                        message = string.Format("{0} " +
                                                "the pingAttempts value must be between {1} and {2}",
                                                nameof(ValidateParameters), byte.MinValue, byte.MaxValue)
                    });
                }
            }
            return isOK;
        }


        /// <summary>
        /// Execute test instances represented in the TestUrls collection of the Test singleton.
        /// Implements the IActor.Execute method.
        /// Delegates the execution to IHawkRestApiProxy object.
        /// WARNING: The IActorCreator must call Initialize method on the proxy object used by ExecuteAsync method, before calling ExecuteAsync.
        /// </summary>
        /// <param name="testInstance"> Order of the test instance to be executed that is used to generate the result ID.</param>
        /// <param name="commandLine">Command line options.</param>
        public override void ExecuteAsync(int testInstance = 0, string commandLine = "")
        {
            foreach (var url in Test.TestUrls)
            {
                // Each URL is run as a separate process. The result ID is the execution ID
                // followed by the instance number, so results from several URLs never share a
                // callback path.
                commandLine = " -monitor=11" +
                              string.Format(" -url={0}", url) +
                              string.Format(" -api_url={0}{1}/{2}",
                                             "http://127.0.0.1/api/v1/tests/result/",
                                             Test.TestExecutionId.Value,
                                             testInstance.ToString());

                // The post-increment passes the current number and advances it, so instances are
                // numbered 0, 1, 2 and so on in TestUrls order.
                base.ExecuteAsync(testInstance++, commandLine);
            }
        }
    }
}
