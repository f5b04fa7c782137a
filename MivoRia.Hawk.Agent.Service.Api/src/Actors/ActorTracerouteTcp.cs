using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Actors
{
    /// <summary>
    /// An ActorTracerouteTcp object implements the IActor interface to implement functionality required by the HawkSyntheticNodeApiService object.
    /// </summary>
    public class ActorTracerouteTcp : ActorBase
    {
        public ActorTracerouteTcp(ITestMediator testOrchestrator,
                          IHawkSyntheticNodeServiceConfig hawkSyntheticNodeServiceConfig,
                          IErrorAccumulator errorAccumulator,
                          ILoggerWrapper loggerWrapper,
                          INetworkMediator networkMediator)
        : base(testOrchestrator, hawkSyntheticNodeServiceConfig, errorAccumulator, loggerWrapper, networkMediator)
        {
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
                // Each URL gets its own instance number in the callback path, starting from
                // testInstance.
                commandLine = " -monitor=29" +
                              string.Format(" -url={0}", url) +
                              string.Format(" -api_url={0}{1}/{2}",
                                             "http://127.0.0.1/api/v1/tests/result/",
                                             Test.TestExecutionId.Value,
                                             testInstance.ToString());

                // The post-increment keeps each URL's instance number unique within this
                // execution.
                base.ExecuteAsync(testInstance++, commandLine);
            }
        }
    }
}
