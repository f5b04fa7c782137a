using System;
using System.Collections.Generic;
using System.Net;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Actors
{
    /// <summary>
    /// An ActorDnsDirect object implements the IActor interface to implement functionality required by the HawkSyntheticNodeApiService object.
    /// </summary>
    public class ActorDnsDirect : ActorBase
    {
        public ActorDnsDirect(ITestMediator testOrchestrator,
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
            bool isOK = false;
            // see if the user has specified which dns server they want to talk to
            if (Test.Parameters.ContainsKey("post_data"))
            {
                IPAddress ipAddress = null;

                // The placeholder is resolved from config, which stores the primary DNS server as
                // http://ADDRESS; the address is the URL's host.
                if (Test.Parameters["post_data"] == "cp_host_dns_primary")
                {
                    ipAddress = IPAddress.Parse(new Uri(HawkSyntheticNodeServiceConfig.PrimaryDnsServer).DnsSafeHost);
                }
                else if (IPAddress.TryParse(Test.Parameters["post_data"], out ipAddress))
                {
                    // An address can be valid and still fail this check. The error is recorded,
                    // but ipAddress is still non-null, so the check below still sets isOK to true.
                    switch (ipAddress.AddressFamily)
                    {
                        case System.Net.Sockets.AddressFamily.InterNetwork :
                        case System.Net.Sockets.AddressFamily.InterNetworkV6 :
                            break;
                        default :
                            var err = new ErrorEntry { code = 0, message = string.Format("The parameter post_data=\"{0}\"is not valid.", Test.Parameters["post_data"]) };
                            ErrorAccumulator.Errors.Add(err);
                            Logger.Error(err, null);
                            break;
                    }
                }

                if (ipAddress != null)
                {
                    // The option takes the "=" form, as every other option of the tester does.
                    AdditionalCommandLineOptions = string.Format("-post_data={0}", ipAddress.ToString());
                    isOK = true;
                }
                if (!isOK)
                {
                    // The parameter is supposed to be a valid DNS IP address

                    var err = new ErrorEntry { code = 400, message = string.Format("The parameter post_data=\"{0}\"is not valid.", Test.Parameters["post_data"]) };
                    ErrorAccumulator.Errors.Add(err);
                    Logger.Error(err);
                }

            }

            return isOK;
        }


        /// <summary>
        /// Execute test instances represented in the TestUrls collection of the Test singleton.
        /// Implements the IActor.Execute method.
        /// Delegates the execution to IHawkRestApiProxy object.
        /// WARNING: The IActorCreator must call Initialize method on the proxy object used by ExecuteAsync method, before calling ExecuteAsync.
        /// 
        /// DNS Direct tests too keep around state from previous invocations.  This can cause the
        /// second DNS test to fail - which will abort the whole test series.  No problem though - we just need
        /// to launch the tests individually.  Rather than launch them in parallel (like ping tests) we can launch
        /// them, one right after the other
        /// </summary>
        /// <param name="testInstance"> Order of the test instance to be executed that is used to generate the result ID.</param>
        /// <param name="commandLine">Ignored because we build it here.</param>
        public override void ExecuteAsync(int testInstance = 0, string commandLine = "")
        {
            bool executedAtLeastOne = false;
            // This copies the reference, not the list. Removal is therefore deferred to after the
            // loop so the collection is not modified while it is being enumerated.
            IList<string> testUrlCopy = Test.TestUrls;
            List<string> removeUs = new List<string>();
            foreach (var testUrl in testUrlCopy)
            {
                // A test URL that is not absolute, such as a bare host name or an empty setting
                // behind a canonical URL, is reported and skipped; the other URLs still run.
                Uri uri;
                if (!Uri.TryCreate(testUrl, UriKind.Absolute, out uri))
                {
                    var err = new ErrorEntry { code = 404, message = string.Format("The testUrl {0} is not a valid Uri. No DNS direct test will be executed for it.", testUrl) };
                    ErrorAccumulator.Errors.Add(err);
                    Logger.Error(err);
                    removeUs.Add(testUrl);
                    continue;
                }
                IPAddress address;
                if (IPAddress.TryParse(uri.Host, out address))
                {
                    // can't DNS an IP address.
                    var err = new ErrorEntry { code = 0, message = string.Format("Found IP address {0}. No DNS direct test will be executed for this IP address.", address.ToString()) };
                    ErrorAccumulator.Errors.Add(err);
                    Logger.Info(err);
                    removeUs.Add(testUrl);
                    continue;
                }

                commandLine = " -monitor=13" +
              string.Format(" -url={0}", testUrl) +
              string.Format(" -api_url={0}{1}/{2}",
                             "http://127.0.0.1/api/v1/tests/result/",
                             Test.TestExecutionId.Value,
                             testInstance.ToString());

                // The instance number advances only for URLs that actually run, so skipped IP
                // addresses leave no gaps in the numbering.
                base.ExecuteAsync(testInstance++, commandLine);
                executedAtLeastOne = true;
            }

            // IP-address URLs are removed from the shared Test, so later readers of TestUrls see
            // only the hosts that were tested.
            foreach (var removeThis in removeUs)
                Test.TestUrls.Remove(removeThis);

            if (!executedAtLeastOne)
            {
                var err = new ErrorEntry { code = 0, message = "All of the endpoint URLs were IP addresses. No DNS direct tests were executed." };
                ErrorAccumulator.Errors.Add(err);
                Logger.Info(err);
            }
        }
    }
}
