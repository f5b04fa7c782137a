/*
 * Holds the measurements of one port probe and turns them into a keyed metric dictionary. Callers
 * fill the timing, address, size and response properties, and reading MetricData builds the
 * dictionary once and caches it, so property changes made after the first read are not reflected.
 */
using IPPort = MivoRia.Agent.Monitor.Domain.DataTypes.IPPort;
using EncodedDataBuffer = MivoRia.Agent.Monitor.Domain.DataTypes.EncodedDataBuffer;
using TimeFrame = MivoRia.Agent.Monitor.Domain.DataTypes.TimeFrame;

namespace MivoRia.Agent.Monitor.Plugins.PortTestMonitor
{
    using global::MivoRia.Agent.Monitor.Domain.Entities;
    using System.Collections.Generic;
    using System.Net;

  

    internal class PortTcpMetrics : IMetricItem
    {
        /// <summary>
        /// Built lazily by MetricData and null until its first read.
        /// </summary>
        private Dictionary<string, object> _results;

        public TimeFrame ConnectTiming { get; set; }
        public TimeFrame DnsTiming { get; set; }
        public TimeFrame ReceiveTiming { get; set; }
        public TimeFrame SendTiming { get; set; }
        public TimeFrame SslTiming { get; set; }

        public IPAddress Address { get; set; }
        public string ErrorCode { get; set; }
        public string HostName { get; set; }
        public IPPort Port { get; set; }
        public int SendSize { get; set; }
        public int ReceiveSize { get; set; }

        /// <summary>
        /// Response data may be kept encoded, raw, or both; MetricData reports at most one of them.
        /// </summary>
        public EncodedDataBuffer ResponseDataBufferEncoded { get; set; }
        public byte[] ResponseDataBufferRaw { get; set; }

        public IReadOnlyDictionary<string, object> MetricData
        {
            get
            {
                if (_results == null)
                {
                    _results = new Dictionary<string, object>();

                    // Optional values are added only when set: a null address or an empty error
                    // code or host name leaves its key out.
                    if (Address != null)
                    {
                        _results["common.results.host.address"] = Address;
                    }

                    if (!string.IsNullOrEmpty(ErrorCode))
                    {
                        _results["common.results.error-code"] = ErrorCode;
                    }

                    if (!string.IsNullOrEmpty(HostName))
                    {
                        _results["common.results.host.name"] = HostName;
                    }

                    // Port and both sizes are always present, even when zero or unset.
                    _results["common.results.host.address.port"] = Port;

                    // Each timing stage is reported only when its TimeFrame is valid, so an
                    // invalid frame is left out instead of reported.
                    if (!DnsTiming.IsInvalid)
                    {
                        _results["common.results.metrics.timeframe.dns"] = DnsTiming;
                    }

                    if (!ConnectTiming.IsInvalid)
                    {
                        _results["common.results.metrics.timeframe.connect"] = ConnectTiming;
                    }

                    if (!SslTiming.IsInvalid)
                    {
                        _results["common.results.metrics.timeframe.ssl"] = SslTiming;
                    }

                    if (!SendTiming.IsInvalid)
                    {
                        _results["common.results.metrics.timeframe.send"] = SendTiming;
                    }

                    if (!ReceiveTiming.IsInvalid)
                    {
                        _results["common.results.metrics.timeframe.receive"] = ReceiveTiming;
                    }

                    // Size keys use the cp-tcp scheme prefix; the other keys use the common
                    // prefix.
                    _results["cp-tcp.results.metrics.send-size"] = SendSize;
                    _results["cp-tcp.results.metrics.recv-size"] = ReceiveSize;

                    if (ResponseDataBufferEncoded != null)
                    {
                        _results["cp-tcp.results.metrics.response-data"] = ResponseDataBufferEncoded;
                    }

                    // Both response forms share one key; when both are set, the raw bytes, written
                    // second, replace the encoded buffer.
                    if (ResponseDataBufferRaw != null)
                    {
                        _results["cp-tcp.results.metrics.response-data"] = ResponseDataBufferRaw;
                    }
                }

                return _results;
            }
        }
    }
}
