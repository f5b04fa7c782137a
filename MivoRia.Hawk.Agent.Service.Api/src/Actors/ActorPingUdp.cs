/*
 * Builds command lines for a UDP ping test and hands one per test URL to the base actor.
 * ValidateParameters checks the optional ping-attempts parameter and stores it as an extra option,
 * and ExecuteAsync then gives each URL its own instance number.
 */
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Actors
{
    public class ActorPingUdp : ActorBase
    {
        public ActorPingUdp(ITestMediator testOrchestrator, IHawkSyntheticNodeServiceConfig hawkSyntheticNodeServiceConfig,
                IErrorAccumulator errorAccumulator,
                ILoggerWrapper loggerWrapper, INetworkMediator networkMediator)
            : base(testOrchestrator, hawkSyntheticNodeServiceConfig, errorAccumulator, loggerWrapper, networkMediator)
        {

        }

        /// <summary>
        /// Returns true only when the ping-attempts parameter is present and parses to an integer
        /// from 0 to 255. For example, "5" sets AdditionalCommandLineOptions to "-ping_attempts=5",
        /// while "300" or "abc" records a 400 error. An absent parameter returns false and adds no
        /// error.
        /// </summary>
        public override bool ValidateParameters()
        {
            var isValid = false;
            var pingAttempts = 0;
            string pingAttemptsParameter = null;

            if (this.Test.Parameters.TryGetValue(Constants.PingAttempts, out pingAttemptsParameter))
            {
                if (int.TryParse(pingAttemptsParameter, out pingAttempts) && pingAttempts >= byte.MinValue && pingAttempts <= byte.MaxValue)
                {
                    AdditionalCommandLineOptions = string.Format("-ping_attempts={0}", pingAttempts);
                    isValid = true;
                }

                if (!isValid)
                {
                    this.ErrorAccumulator.Errors.Add(new ErrorEntry()
                    {
                        code = 400,
                        message = string.Format("{0} the pingAttempts value must be between {1} and {2}", nameof(ValidateParameters),
                                byte.MinValue,
                                byte.MaxValue)
                    });
                }
            }

            return isValid;
        }

        public override void ExecuteAsync(int testInstance = 0, string commandLine = "")
        {
            foreach (var url in this.Test.TestUrls)
            {
                // Each pass rebuilds the command line from scratch, so the result URL carries the
                // execution id and the instance number for this URL only.
                commandLine = " -monitor=11" + string.Format(" -url={0}", url);
                commandLine += string.Format(" -api_url={0}{1}/{2}", "http://127.0.0.1/api/v1/tests/result/", this.Test.TestExecutionId.Value, testInstance.ToString());

                base.ExecuteAsync(testInstance++, commandLine);
            }
        }
    }
}
