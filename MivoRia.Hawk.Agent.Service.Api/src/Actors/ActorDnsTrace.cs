/*
 * Runs the DNS trace test once for each endpoint URL, launching the test executable through the
 * base actor for each host name and skipping URLs whose host is an IP address. Skipped URLs are
 * reported as code-0 entries in the error accumulator and then dropped from the test's URL list.
 * One more entry is added if nothing ran. Each launch gets its own test instance number, which
 * also ends the api_url path passed to the executable.
 */
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace MivoRia.Hawk.Agent.Service.Api.Actors
{
    /// <summary>
    /// DNS trace actor and its implementation.
    /// </summary>
    public class ActorDnsTrace : ActorBase
    {


        public ActorDnsTrace(ITestMediator testOrchestrator, IHawkSyntheticNodeServiceConfig hawkSyntheticNodeServiceConfig, IErrorAccumulator errorAccumulator, ILoggerWrapper loggerWrapper, INetworkMediator networkMediator) :
            base(testOrchestrator, hawkSyntheticNodeServiceConfig, errorAccumulator, loggerWrapper, networkMediator)
        {  
        }

        /// <param name="testInstance"></param>
        /// <param name="commandLine"></param>
        public override void ExecuteAsync(int testInstance = 0, string commandLine = "")
        {
            bool testExecuted = false;
            var endpointUrls = Test.TestUrls;   //The dns-trace test has multiple endpoint urls.

            var removalList = new List<string>();
            foreach(var endpointUrl in endpointUrls) 
            {
                var uri = new Uri(endpointUrl);

                if (IPAddress.TryParse(uri.Host, out IPAddress parsedIpAddress))
                {
                    //We don't execute any DNS trace operations agains IP addresses, 
                    //so we remove any relating endpointUrl from our list.
                    var error = new ErrorEntry()
                    {
                        code = 0,
                        message = $"Found IP address {parsedIpAddress.ToString()}. No DNS trace test will be executed for this IP address."
                    };
                    ErrorAccumulator.Errors.Add(error);

                    Logger.Info(error);

                    removalList.Add(endpointUrl);

                }
                else
                {
                
                    commandLine = $" -monitor=10" + 
                                  $" -url={QuoteArgument(endpointUrl)}" +
                                  $" -api_url=http://127.0.0.1/api/v1/tests/result/{Test.TestExecutionId.Value}/{testInstance.ToString()}";

                    // Post-increment passes the same instance number that was put in api_url, and
                    // the next host name gets the next number. Skipped IP addresses use no number,
                    // so with instances starting at 0, the second host name runs as instance 1.
                    base.ExecuteAsync(testInstance++, commandLine);

                    testExecuted = true;
                }
            }


            // Removal waits until the loop ends so the list isn't changed while it is being
            // enumerated.
            foreach(var removalEntry in removalList)
            {
                Test.TestUrls.Remove(removalEntry);
            }

            if(!testExecuted)
            {
                var error = new ErrorEntry()
                {
                    code = 0,
                    message = $"All of the endpoint URLs were IP addresses. No DNS trace tests were executed."
                };
                ErrorAccumulator.Errors.Add(error);

                Logger.Info(error);
            }
        }

        /// <summary>
        /// Wraps the value in double quotes so it stays one argument. A backslash run before a
        /// quote is doubled plus one, so a\"b becomes "a\\\"b".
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
            // Trailing backslashes are doubled so they don't escape the closing quote.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
