/*
 * Holds the measurements of one NTP query, filled in by a session through its public setters.
 * MetricData turns them into a keyed dictionary that holds only the values actually present. The
 * port is always included. The host name and error code appear only when non-empty, the address
 * only when non-null, and the timing values only when valid. The dictionary is built on the first
 * read and then cached, so every property must be set before MetricData is first read. For
 * example, after a DNS failure the dictionary holds the host name, the error code, the port and
 * whatever receive frame was recorded, but no address.
 */
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Domain.Entities;
using System.Collections.Generic;
using System.Net;

namespace MivoRia.Agent.Monitor.Plugins.NtpTestMonitor
{
    public class NtpMetrics
        : IMetricItem
    {
        #region Exposed Metrics 


        public IPAddress Address { get; set; }

        public TimeFrame DnsTiming { get; set; }

        public string ErrorCode { get; set; }

        public string HostName { get; set; }

        public TimeMetric LocalClockOffset { get; set; }

        public ushort Port { get; set; }

        public TimeFrame ReceiveTiming { get; set; }

        public TimeMetric RootDelay { get; set; }

        public TimeMetric RootDispersion { get; set; }

        public TimeMetric RoundTripDelay { get; set; }


        #endregion


        #region IMetricItem 


        public IReadOnlyDictionary<string, object> MetricData
        {
            get
            {
                // Built once and reused: setter changes made after the first read never appear in
                // the result.
                if (_results == null)
                {
                    _results = new Dictionary<string, object>();

                    if (string.IsNullOrEmpty(HostName) == false)
                    {
                        _results["common.results.host.name"] = HostName;
                    }

                    if (Address != null)
                    {
                        _results["common.results.host.address"] = Address;
                    }

                    // Added unconditionally, so a port of zero is still reported.
                    _results["common.results.host.address.port"] = Port;

                    if (string.IsNullOrEmpty(ErrorCode) == false)
                    {
                        _results["cp-ntp.results.error-code"] = ErrorCode;
                    }

                    if (DnsTiming.IsInvalid == false)
                    {
                        _results["common.results.metrics.timeframe.dns"] = DnsTiming;
                    }

                    if (ReceiveTiming.IsInvalid == false)
                    {
                        _results["common.results.metrics.timeframe.receive"] = ReceiveTiming;
                    }

                    // The TimeMetric values are checked against TimeMetric.Invalid, while the
                    // TimeFrame values are checked with IsInvalid.
                    if (LocalClockOffset != TimeMetric.Invalid)
                    {
                        _results["cp-ntp.results.metrics.time.local-clock-offset"] = LocalClockOffset;
                    }

                    if (RoundTripDelay != TimeMetric.Invalid)
                    {
                        _results["cp-ntp.results.metrics.time.round-trip-delay"] = RoundTripDelay;
                    }

                    if (RootDelay != TimeMetric.Invalid)
                    {
                        _results["cp-ntp.results.metrics.time.root-delay"] = RootDelay;
                    }

                    if (RootDispersion != TimeMetric.Invalid)
                    {
                        _results["cp-ntp.results.metrics.time.root-dispersion"] = RootDispersion;
                    }
                }

                return _results;
            }
        } 
        #endregion


        #region Internal 


        private Dictionary<string, object> _results; 


        #endregion
    }
}
