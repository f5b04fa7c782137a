/*
 * Test double for the NTP session: it reports fixed metrics without any DNS lookup or network
 * traffic. Get first lets the base class add a step with an empty metric. It then copies static
 * values into that metric. A static constructor builds these values once, and every instance
 * shares them.
 */
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Sdk.Interfaces;
using System;
using System.Net;

namespace MivoRia.Agent.Monitor.Plugins.NtpTestMonitor
{
    internal class LoopBackTestSession
        : TestSessionBase
    {
        public LoopBackTestSession(MonitorContext context)
            : base(context)
        {
        }



        public override void Get(Uri url)
        {
            // The base call must come first: it creates the step and metric that CurrentMetric
            // returns.
            base.Get(url);

            NtpMetrics currentMetric = CurrentMetric;

            currentMetric.Address = HostAddress;
            currentMetric.Port = HostAddressPort;
            currentMetric.HostName = HostName;

            currentMetric.DnsTiming = DnsTiming;
            currentMetric.ReceiveTiming = ReceiveTiming;

            currentMetric.LocalClockOffset = LocalClockOffset;
            currentMetric.RoundTripDelay = RoundTripDelay;
            currentMetric.RootDelay = RootDelay;
            currentMetric.RootDispersion = RootDispersion;
        }


        
        private static readonly IPAddress HostAddress;
        
        /// <summary>
        /// 123 is the standard NTP port, the same default the real session uses when the URL has no
        /// port.
        /// </summary>
        private const ushort HostAddressPort = 123;

        private const string HostName = "mivoria.loopback.test";



        #region Metrics 

        private static readonly TimeFrame DnsTiming;

        private static readonly TimeMetric LocalClockOffset;

        private static readonly TimeFrame ReceiveTiming;

        private static readonly TimeMetric RootDelay;

        private static readonly TimeMetric RootDispersion;

        private static readonly TimeMetric RoundTripDelay;


        static LoopBackTestSession()
        {
            HostAddress = new IPAddress(0);

            // Each of the four NTP figures gets a different number of seconds, so they can be told
            // apart in the output.
            LocalClockOffset = TimeMetric.FromSeconds(13);
            RootDelay = TimeMetric.FromSeconds(10);
            RootDispersion = TimeMetric.FromSeconds(11);
            RoundTripDelay = TimeMetric.FromSeconds(12);

            // The counter rises after each use. DnsTiming gets v = 1, which spans timestamps 0 to
            // 1. ReceiveTiming gets v = 2, which spans 1 to 2, so the two frames sit back to back.
            int v = 1;

            DnsTiming = MakeTimeFrame(v++);
            ReceiveTiming = MakeTimeFrame(v++);
        }


        /// <summary>
        /// Builds a one-unit frame ending at v. For example, v = 2 gives the frame from time value
        /// 1 to time value 2.
        /// </summary>
        private static TimeFrame MakeTimeFrame(int v)
        {
            return TimeFrame.FromTimestamps(
                Timestamp.FromTimeValue(v - 1), 
                Timestamp.FromTimeValue(v));
        } 

        #endregion
    }
}
