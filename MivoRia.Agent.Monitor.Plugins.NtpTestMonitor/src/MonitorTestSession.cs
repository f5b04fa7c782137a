/*
 * Runs one NTP query for each Get call and records the outcome in the step's metric. DoGet first
 * resolves the host through the DNS provider, then queries the resolved address through the SNTP
 * client's GetNow. The NtpEventSink records when the receive phase starts and ends, and keeps the
 * client's results. Resolution failures and client-reported errors are mapped to public
 * "cp-ntp.results.error.*" codes. Any other exception becomes an internal-failure code. A finally
 * block always writes whatever was gathered into CurrentMetric. Get wraps the whole query in the
 * timing provider, so the step timing covers DNS, send and receive.
 */
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Sdk.Interfaces;
using DaveyM69.Components.SNTP;
using static DaveyM69.Components.SNTPClient;
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace MivoRia.Agent.Monitor.Plugins.NtpTestMonitor
{
    internal class MonitorTestSession
        : TestSessionBase
    {
        public MonitorTestSession(MonitorContext context)
            : base(context)
        {
        }



        public override TestResults EndSession()
        {
            return base.EndSession();
        }



        public override void Get(Uri url)
        {
            // The base call adds the step and metric that DoGet and the line below write to.
            base.Get(url);

            // DoGet catches query failures and records them as error codes, so a failed query
            // still gets a step timing.
            TimeFrame stepTiming = Context.TimingProvider.TimeExecution(() => DoGet(url));

            CurrentStep.StepTiming = stepTiming;
        }


        private void DoGet(Uri url)
        {
            QueryServerCompletedEventArgs results = null;
            string publicErrorCode = null;
            Exception error = null;
            IPAddress address = null;
            TimeFrame dnsTiming = TimeFrame.Invalid;

            // DnsSafeHost strips IPv6 brackets, so an address literal can also be passed to the
            // resolver.
            string name = url.DnsSafeHost;

            NtpEventSink eventSink = new NtpEventSink(Context.TimingProvider);

            DateTime? responseTime = null;

            ushort port = (ushort)((url.Port > 0) ? url.Port : 123);

            try
            {
                // Catches the expected argument and socket failures itself and returns them as a
                // code and an exception, so only unexpected exceptions reach the catch below.
                Tuple<TimeFrame, IPAddress, string, Exception> resolveOutput =
                    SafeTimedResolveHost(name);

                publicErrorCode = resolveOutput.Item3;
                error = resolveOutput.Item4;

                if (error == null)
                {
                    dnsTiming = resolveOutput.Item1;
                    address = resolveOutput.Item2;


                    // The client receives the already-resolved address as text, together with the
                    // chosen port.
                    RemoteSNTPServer host = new RemoteSNTPServer(address.ToString(), port);

                    // Blocks until a reply arrives or the policy timeout runs out. Policy exists
                    // only after Initialize, so Initialize must run before Get. The sink collects
                    // the timestamps and results during this call.
                    responseTime = GetNow(
                        host,
                        (int)Policy.SendAndReceiveTimeout,
                        eventSink,
                        Context.SocketsProvider);

                    results = eventSink.Results;

                    // The client reports query errors through ErrorData rather than by throwing.
                    // When the Error flag is set, these errors replace the DNS outcome, which at
                    // this point had no error.
                    if ((results != null) && (results.ErrorData != null) && results.ErrorData.Error)
                    {
                        Tuple<string, Exception> convertedError = ConvertNtpErrorsToPublicErrors(results.ErrorData);

                        publicErrorCode = convertedError.Item1;
                        error = convertedError.Item2;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled above, including one from the DNS provider or the
                // client, is reported under this single internal-failure code.
                publicErrorCode = "cp-ntp.results.error.unknown-internal-failure";
                error = ex;

                if (Log.IsErrorEnabled)
                {
                    string msg = string.Format(CultureInfo.InvariantCulture,
                        "{0} - internal error!{1}{2}",
                        "DoGet",
                        Environment.NewLine,
                        error);

                    Log.Error(msg);
                }
            }
            finally
            {
                // Runs on every path, so the metric always gets the port, the address (null if DNS
                // failed) and the receive frame built from whatever the sink recorded.
                NtpMetrics currentMetric = CurrentMetric;

                bool hadError = (publicErrorCode != null);

                // The host name is recorded when there was an error, or when DNS returned both a
                // valid timing and an address.
                if (hadError || (!dnsTiming.IsInvalid && (address != null)))
                {
                    currentMetric.HostName = name;
                }
   
                currentMetric.Address = address;
                currentMetric.Port = port;

                if (hadError)
                {
                    currentMetric.ErrorCode = publicErrorCode;
                }

                currentMetric.DnsTiming = dnsTiming;

                currentMetric.ReceiveTiming = TimeFrame.FromTimestamps(
                    eventSink.ReceiveBegin,
                    eventSink.ReceiveEnd);

                SNTPData sntpData;

                // The NTP figures are copied only when the client produced data. On failure they
                // keep the metric's initial values.
                if ((results != null) && ((sntpData = results.Data) != null))
                {
                    currentMetric.LocalClockOffset = TimeMetric.FromSeconds(sntpData.LocalClockOffset);
                    currentMetric.RoundTripDelay = TimeMetric.FromSeconds(sntpData.RoundTripDelay);

                    currentMetric.RootDelay = TimeMetric.FromSeconds(sntpData.RootDelay);
                    currentMetric.RootDispersion = TimeMetric.FromSeconds(sntpData.RootDispersion);
                }
            }
        }


        /// <summary>
        /// Maps the client's exception to a public code. Any exception starts as "unknown-failure".
        /// A SocketException becomes "other-socket-failure". An NtpException becomes a specific
        /// code only for the InvalidMode or KissOfDeath error types. If ErrorData holds no
        /// exception, the code is null, and DoGet then records no error code.
        /// </summary>
        private Tuple<string, Exception> ConvertNtpErrorsToPublicErrors(ErrorData errorData)
        {
            string errorCode = null;
            Exception errorException = errorData.Exception;

            if (errorException != null)
            {
                errorCode = "cp-ntp.results.error.unknown-failure";

                if (errorException is SocketException)
                {
                    errorCode = "cp-ntp.results.error.other-socket-failure";
                }
                else if (errorException is NtpException)
                {
                    NtpException.NtpErrorType ntpErrorType = ((NtpException)errorException).ErrorType;

                    if (ntpErrorType == NtpException.NtpErrorType.InvalidMode)
                    {
                        errorCode = "cp-ntp.results.error.invalid-operating-mode";
                    }
                    else if (ntpErrorType == NtpException.NtpErrorType.KissOfDeath)
                    {
                        errorCode = "cp-ntp.results.error.kiss-of-death-code-received";
                    }
                }
            }

            return Tuple.Create(errorCode, errorException);
        }


        /// <summary>
        /// Returns the DNS timing, the address, a public error code and the exception. On success
        /// the last two are null. On failure the first two keep their starting values, an invalid
        /// frame and a null address. Exceptions of any other type propagate to the caller.
        /// </summary>
        private Tuple<TimeFrame, IPAddress, string, Exception> SafeTimedResolveHost(
            string hostNameOrAddress)
        {
            string publicErrorCode = null;
            Exception error = null;

            Tuple<TimeFrame, IPAddress> results = Tuple.Create(TimeFrame.Invalid, (IPAddress)null);

            try
            {
                results = Context.DnsProvider.TimedResolveHost(
                    hostNameOrAddress,
                    Policy.DnsAddressSelectionStrategy);
            }
            catch (ArgumentNullException argNullEx)
            {
                publicErrorCode = "cp-ntp.results.error.missing-host-name-or-address";
                error = argNullEx;
            }
            catch (ArgumentOutOfRangeException rangeEx)
            {
                publicErrorCode = "cp-ntp.results.error.host-name-too-long";
                error = rangeEx;
            }
            catch (ArgumentException argEx)
            {
                publicErrorCode = "cp-ntp.results.error.invalid-host-name";
                error = argEx;
            }
            catch (SocketException sockEx)
            {
                publicErrorCode = "cp-ntp.results.error.dns-resolution-failure";
                error = sockEx;
            }

            return Tuple.Create(
                results.Item1,
                results.Item2,
                publicErrorCode,
                error);
        }




        #region NtpEventSink 


        /// <summary>
        /// Receives the SNTP client's callbacks during GetNow. It stamps the start and end of the
        /// receive phase with the session's own timing provider and keeps the final results for
        /// DoGet to read after the call returns.
        /// </summary>
        private class NtpEventSink
            : IEventSink
        {
            private ITimingProvider _timingProvider;


            #region IEventSink


            void IEventSink.AfterReceiveResponse()
            {
                ReceiveEnd = _timingProvider.GetTimestamp();
            }


            void IEventSink.BeforeReceiveResponse()
            {
                ReceiveBegin = _timingProvider.GetTimestamp();
            }


            void IEventSink.ResultsAvailable(QueryServerCompletedEventArgs results)
            {
                Results = results;
            }


            #endregion

            public NtpEventSink(ITimingProvider timingProvider)
            {
                _timingProvider = timingProvider;
            }


            public Timestamp ReceiveBegin { get; private set; }

            public Timestamp ReceiveEnd { get; private set; }

            public QueryServerCompletedEventArgs Results { get; private set; }
        } 


        #endregion
    }
}
