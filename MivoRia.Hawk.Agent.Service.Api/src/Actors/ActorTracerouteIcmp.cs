/*
 * Runs an ICMP traceroute by passing one command line per test URL, with monitor code 9 and its
 * own result URL, to the base actor's ExecuteAsync.
 */
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Actors
{
    public class ActorTracerouteIcmp : ActorBase
    {
        public ActorTracerouteIcmp(ITestMediator testOrchestrator, IHawkSyntheticNodeServiceConfig hawkSyntheticNodeServiceConfig,
                IErrorAccumulator errorAccumulator,
                ILoggerWrapper loggerWrapper, INetworkMediator networkMediator)
            : base(testOrchestrator, hawkSyntheticNodeServiceConfig, errorAccumulator, loggerWrapper, networkMediator)
        {
        }

        public override void ExecuteAsync(int testInstance = 0, string commandLine = "")
        {
            foreach (var url in this.Test.TestUrls)
            {
                commandLine = " -monitor=9" + string.Format(" -url={0}", url);
                commandLine += string.Format(" -api_url={0}{1}/{2}", "http://127.0.0.1/api/v1/tests/result/", this.Test.TestExecutionId.Value, testInstance.ToString());

                // Post-increment passes the current instance number, which matches the one in the
                // result URL. Starting from 0 with two URLs, they get instances 0 and 1.
                base.ExecuteAsync(testInstance++, commandLine);
            }
        }
    }
}
