using System;
using System.Collections.Generic;
using System.Linq;
using Mivoria.Hawk.Agent.Common.Models;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using MivoRia.Hawk.Agent.Service.Api.Diagnostics;

namespace MivoRia.Hawk.Agent.Service.Api.Actors
{
    /// <summary>
    /// Finds the appropriate class that implements the IActor interface and prepares it for execution.
    /// </summary>
    public class ActorFactory : IActorFactory
    {
        #region uninteresting boilerplate

        /// <summary>
        /// Known types table included hardcoded IActor types.
        /// WARNING: Do not add dynamically to this table.
        /// </summary>
        private readonly Dictionary<string, Type> _knownTypesTable = new Dictionary<string, Type>
        {
            { "dns-direct", typeof (ActorDnsDirect) },
            { "dns-trace", typeof (ActorDnsTrace) },
            { "ping", typeof (ActorPingIcmp) },
            { "ping-tcp", typeof (ActorPingTcp) },
            { "ping-udp", typeof (ActorPingUdp) },
            { "sno", typeof (ActorSingleObject) },
            { "tr", typeof (ActorTracerouteIcmp) },
            { "tr-tcp", typeof (ActorTracerouteTcp) },
            { "tr-udp", typeof (ActorTracerouteUdp) }
        };

        /// <summary>
        /// Known canonical urls table. This table has a number of aliases "cp_cc..." that need to be
        /// translated into real URLs. Because the Hawk agent can be configured dynamically with new URLs to represent CC-Cloud
        /// the reason for delegation is to dynamically re-configure the the service and have the test
        /// request a current resource.
        /// </summary>
        private readonly Dictionary<string, Func<string>> _knownCanonicalUrlsTable;
        /// <summary>
        /// Holds the per-request test state; Initialize writes into it and CreateActor reads
        /// TestType back out of it.
        /// </summary>
        private Test _Test { get; set; }
        private ITestMediator _TestMediator { get; set; }
        private IHawkSyntheticNodeServiceConfig _HawkSyntheticNodeServiceConfig { get; set; }
        private IErrorAccumulator _ErrorAccumulator { get; set; }
        private ILoggerWrapper _Logger { get; set; }
        private INetworkMediator _NetworkMediator { get; set; }
        public bool _WantMockupData { get; internal set; }
        #endregion
        #region anonymous funcs
        /// <summary>
        /// The canonical URL table is built here rather than inline because its lambdas capture the
        /// injected config and error accumulator, which field initializers cannot reach.
        /// </summary>
        public ActorFactory(Test test,
                            ITestMediator testOrchestrator,
                            IHawkSyntheticNodeServiceConfig hawkSyntheticNodeServiceConfig,
                            IErrorAccumulator errorAccumulator,
                            ILoggerWrapper loggerWrapper,
                            INetworkMediator networkMediator)
        {
            _Test = test;
            _TestMediator = testOrchestrator;
            _HawkSyntheticNodeServiceConfig = hawkSyntheticNodeServiceConfig;
            _ErrorAccumulator = errorAccumulator;
            _Logger = loggerWrapper;
            _NetworkMediator = networkMediator;

            // initialize the known canonical urls using lambda expressions defined here
            _knownCanonicalUrlsTable = new Dictionary<string, Func<string>>
            {
                {
                    "cp_cc_autoinstall_publisher",
                     () => _HawkSyntheticNodeServiceConfig.AutoInstallPublishingServerUrl
                },

                {
                    "cp_cc_instant_test_results",
                     () => _HawkSyntheticNodeServiceConfig.CaptureServerInstantTestUrl
                },

                {
                    "cp_cc_capture",
                     () => _HawkSyntheticNodeServiceConfig.CaptureServerUploadUrl
                },

                {
                    "cp_cc_capture_dynamic",
                     () => _HawkSyntheticNodeServiceConfig.CaptureServerUploadUrlDynamic(_ErrorAccumulator)
                },

                {
                    "cp_cc_logger",
                     () => _HawkSyntheticNodeServiceConfig.LogServerUrl
                },

                {
                    "cp_cc_logger_dynamic",
                     () => _HawkSyntheticNodeServiceConfig.LogServerUrlDynamic(_ErrorAccumulator)
                },

                {
                    "cp_cc_scheduler",
                     () => _HawkSyntheticNodeServiceConfig.ScheduleServerUrl
                },

                {
                    "cp_cc_scheduler_dynamic",
                     () => _HawkSyntheticNodeServiceConfig.ScheduleServerUrlDynamic(_ErrorAccumulator)
                },

                {
                    "cp_gateway",
                     () => _HawkSyntheticNodeServiceConfig.DefaultGateway
                },

                {
                    "cp_host_dns_primary",
                     () => _HawkSyntheticNodeServiceConfig.PrimaryDnsServer
                },

                {
                    "cp_host_proxy",
                    () =>
                    {
                        // The flag is compared as the exact string "true", so "True" or "1" falls
                        // through to the host and port settings below.
                        if (_HawkSyntheticNodeServiceConfig.CommonProxyUseNetworkSettingsFile == "true")
                        {
                            var proxyConfig = ProxyConfig.FromNetworkSettingsFile();
                            // When a fixed proxy is not in use this returns ":" on purpose, the
                            // same value that empty host and port settings would produce, so
                            // callers can test one sentinel for "no proxy".
                            return proxyConfig.use_fixed ?
                                proxyConfig.GenerateFixedProxyConfig() :
                                ":";
                        }

                        return _HawkSyntheticNodeServiceConfig.CommonHttpProxyServerHost +
                            ":" + _HawkSyntheticNodeServiceConfig.CommonHttpProxyServerHostPort;
                    }
                },

                {
                    "cp_mock_data",
                    () =>
                    {
                        // The test is answered from its type's mockup resource; no tester runs.
                        _WantMockupData = true;
                        return "cp_mock_data";
                    }
                }
            };
        }

        #endregion anonymous funcs
        #region IActorFactory Members
        /// <summary>
        /// Initialize object properties using the send request parameters and saving it into the Test singleton.
        /// WARNING: The Test singleton should only be set once just prior after this initialization.
        /// </summary>
        /// <param name="bearerToken">Authorization bearer token to be used by the IActor.</param>
        /// <param name="parameters">Send request parameters. See the Send API documentation.</param>
        /// <param name="isAsync">Flag indicating to execute the test synchronously or asynchronously.</param>
        /// <returns></returns>
        public IActorFactory Initialize(string bearerToken, IDictionary<string, string> parameters, bool isAsync)
        {
            // A dictionary with fewer than two entries cannot hold both testType and testUrl, so
            // it is rejected before any lookup. Passing this check still does not prove that both
            // keys are present.
            if (parameters.Count >= 2) // Must contain testType and testUrl parameters
            {
                // Both keys are removed from the dictionary, so on later paths parameters holds
                // only the extra options that get passed on to the test.
                var testType = LookupAndRemoveKey(parameters, "testType");
                // LookupAndRemoveKey has already recorded the error, so this only stops
                // processing.
                if (testType == null)
                {
                    return null;
                }

                if (IsTestTypeValid(testType))
                {
                    var testUrl = LookupAndRemoveKey(parameters, "testUrl");
                    if (testUrl == null)
                    {
                        return null;
                    }

                    // Returns null after recording an error. In that case, and when the test type
                    // is invalid, Initialize still returns this, but the Test object is left
                    // uninitialized and callers see the failure through the error accumulator.
                    var testUrls = TranslateUrl(testUrl);
                    if (testUrls != null)
                    {
                        // The proxy lambda is evaluated again here, which can read the network
                        // settings file a second time. ":" means no proxy is configured.
                        bool needsProxyConfig = _knownCanonicalUrlsTable[Constants.CpHostProxy]() != ":";
                        _Test.Initialize(bearerToken, testType, testUrl, testUrls, isAsync,
                                     _HawkSyntheticNodeServiceConfig.CommonProxyUseNetworkSettingsFile == "true",
                                     needsProxyConfig,
                                     _HawkSyntheticNodeServiceConfig.CommonHttpProxyServerHost,
                                     _HawkSyntheticNodeServiceConfig.CommonHttpProxyServerHostPort, parameters);
                        // our singleton object is now ready for us to create an IActor
                    }
                }
            }
            else
            {
                _Logger.Error(() => "testType or testUrl are missing", null);
                _ErrorAccumulator.Errors.Add(new ErrorEntry
                {
                    code = 404,
                    message = "There must be at least two parameters." +
                              "Specifically, testType and testUrl."
                });
                return null;
            }

            return this; // self
        }

        /// <summary>
        /// Create an IActor corresponding to testType specified in the Test singleton.
        /// This method is different than most because it explicitly gets an asynchronous IActor.
        /// </summary>
        /// <returns>Executing IActor</returns>
        public IActor CreateActor(string bearerToken)
        {
            // A null TestType means Initialize never completed, so no actor is created.
            if (_Test.TestType == null)
            {
                return null;
            }

            // If the IActor is not created, this pattern will still return null.
            IActor actor = ((IActor)Activator.CreateInstance(_knownTypesTable[_Test.TestType],
                                                               _TestMediator,
                                                               _HawkSyntheticNodeServiceConfig,
                                                               _ErrorAccumulator,
                                                               _Logger,
                                                               _NetworkMediator))
                                                .Initialize(bearerToken, _Test, _WantMockupData)
                                                ?.Execute();

            // A null here comes from the chained Initialize, which returns null when the
            // parameters fail validation, not from Activator.
            if (actor == null)
            {
                _Logger.Error(() => string.Format("Creation of IActor {0} failed",
                                              _knownTypesTable[_Test.TestType].Name), null);
                _ErrorAccumulator.Errors.Add(new ErrorEntry
                {
                    code = 404,
                    message = string.Format("Unable to create the required IActor: {0}",
                                                _knownTypesTable[_Test.TestType].Name)
                });
            }

            return actor;
        }

        #endregion
        /// <summary>
        /// Look up key and remove it from the parameters.
        /// We want this for a number of reasons.  First, we want to remove arguments from processing after
        /// we've looked up what we expect.  Sending the testType argument with the -g command line switch
        /// doesn't mean much to the C++ processes.  Second, the net.exe processes expect a set of arguments
        /// and if the net.exe process gets stuff we don't immediately recognize, they just throw their hands
        /// up and exit.
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string LookupAndRemoveKey(IDictionary<string, string> parameters, string key)
        {
            string value = null;

            try
            {
                // The key comparison is ordinal and case-sensitive, so "testtype" is not found. A
                // missing key yields a null value through the default KeyValuePair.
                value = parameters.FirstOrDefault(p => string.Compare(p.Key, key) == 0).Value;
                // Empty and whitespace-only values count as missing, the same as an absent key.
                if (string.IsNullOrWhiteSpace(value))
                {
                    _Logger.Error(() => string.Format("{0} not found", key), null);
                    _ErrorAccumulator.Errors.Add(new ErrorEntry
                    {
                        code = 404,
                        message = string.Format("The {0} is missing from the parameters.", key)
                    });
                    return null;
                }
                // The key is removed only after a usable value is found, so a failed lookup leaves
                // parameters unchanged.
                parameters.Remove(key);
            }
            catch(Exception e)
            {
                _Logger.Error(() => string.Format("Unable to retrieve {0}", key), e);
                _ErrorAccumulator.Errors.Add(new ErrorEntry
                {
                    code = 404,
                    message = string.Format("Exception while retreiving {0}: {1}", key, e.Message)
                });
            }

            return value;
        }

        /// <summary>
        /// Records an error for unknown types and for entries mapped to a null Type.
        /// </summary>
        private bool IsTestTypeValid(string testType)
        {
            bool isTestTypeValid = false;
            Type concreteTestType = null;

            if (!_knownTypesTable.TryGetValue(testType, out concreteTestType))
            {
                _Logger.Error(() => string.Format("{0} not supported", testType), null);
                _ErrorAccumulator.Errors.Add(new ErrorEntry
                {
                    code = 404,
                    message = string.Format("The {0} is not supported.", testType)
                });
            }
            else if (concreteTestType == null)
            {
                _Logger.Error(() => string.Format("{0} not implemented", testType), null);
                _ErrorAccumulator.Errors.Add(new ErrorEntry
                {
                    code = 404,
                    message = string.Format("The {0} is not implemented.", testType)
                });
            }
            else
            {
                // TestType validation passed.
                isTestTypeValid = true;
            }

            return isTestTypeValid;
        }

        private IList<string> TranslateUrl(string testUrl)
        {
            Func<string> funcUrl;
            if (!string.IsNullOrWhiteSpace(testUrl))
            {
                // This check must come before placeholder substitution and Uri parsing, because
                // the URL ends up on a process command line.
                if (HasArgumentSeparator(testUrl))
                {
                    ErrorEntry err3 = new ErrorEntry { code = 404, message = string.Format("The testUrl {0} is not a valid Uri.", testUrl) };
                    _ErrorAccumulator.Errors.Add(err3);
                    _Logger.Error(err3, null);

                    return null;
                }

                if (testUrl.Contains(Constants.CpHostProxy))
                {
                    string strProxyForJustThisOne = _knownCanonicalUrlsTable[Constants.CpHostProxy]();
                    // A leading ':' means the host part is empty, for example ":" or ":8080",
                    // which is treated as no proxy being configured.
                    if (strProxyForJustThisOne.IndexOf(":") == 0)
                    {
                        var err = new ErrorEntry { code = 404, message = "This machine is not configured to utilize a proxy server." };
                        _ErrorAccumulator.Errors.Add(err);

                        return null;
                    }

                    return new List<string> { testUrl.Replace(Constants.CpHostProxy, strProxyForJustThisOne) };
                }

                // An exact match on a placeholder name.
                if (_knownCanonicalUrlsTable.TryGetValue(testUrl, out funcUrl))
                {
                    string canonical = funcUrl();
                    if (canonical == null)
                    {
                        return null;
                    }
                    // A configured value can list several endpoints separated by commas. For
                    // example, "a,b" yields two test URLs, and each one becomes its own test
                    // instance.
                    return canonical
                                .Split(',')
                                .ToList();
                }
                Uri parsedUrl;
                // Only absolute URIs are accepted; relative paths fall through to the error below.
                if (Uri.TryCreate(testUrl, UriKind.Absolute, out parsedUrl))
                {
                    return new List<string> { testUrl };
                }

                ErrorEntry err2 = new ErrorEntry { code = 404, message = string.Format("The testUrl {0} is not a valid Uri.", testUrl) };
                _ErrorAccumulator.Errors.Add(err2);
                _Logger.Error(err2, null);

                return null;
            }
            else
            {
                ErrorEntry err = new ErrorEntry { code = 404, message = "The testUrl must contain a Uri." };
                _ErrorAccumulator.Errors.Add(err);
                _Logger.Error(err, null);

                return null;
            }
        }

        /// <summary>
        /// A Uri never contains whitespace, control characters or quotes; such characters would
        /// split or alter the command line arguments passed to the test processes.
        /// </summary>
        private static bool HasArgumentSeparator(string value)
        {
            return value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == '"' || c == '\'');
        }
    }
}
