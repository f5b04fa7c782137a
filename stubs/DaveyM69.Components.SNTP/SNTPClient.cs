// Stand-in for the DaveyM69 SNTP client component: a real SNTP query over the host's UDP client.
using System;
using System.Net;
using System.Net.Sockets;
using DaveyM69.Components.SNTP;
using MivoRia.Agent.Monitor.Sdk.Interfaces;

namespace DaveyM69.Components.SNTP
{
    public class RemoteSNTPServer
    {
        public RemoteSNTPServer(string hostNameOrAddress, int port)
        {
            HostNameOrAddress = hostNameOrAddress;
            Port = port;
        }

        public string HostNameOrAddress { get; }

        public int Port { get; }
    }

    public interface IEventSink
    {
        void AfterReceiveResponse();

        void BeforeReceiveResponse();

        void ResultsAvailable(QueryServerCompletedEventArgs results);
    }

    public class ErrorData
    {
        public ErrorData(Exception exception)
        {
            Exception = exception;
        }

        public bool Error => Exception != null;

        public Exception Exception { get; }
    }

    /// <summary>The values of one reply, all in seconds.</summary>
    public class SNTPData
    {
        public double LocalClockOffset { get; internal set; }

        public double RoundTripDelay { get; internal set; }

        public double RootDelay { get; internal set; }

        public double RootDispersion { get; internal set; }
    }

    public class QueryServerCompletedEventArgs : EventArgs
    {
        public QueryServerCompletedEventArgs(SNTPData data, ErrorData errorData)
        {
            Data = data;
            ErrorData = errorData;
        }

        public SNTPData Data { get; }

        public ErrorData ErrorData { get; }
    }

    public class NtpException : Exception
    {
        public enum NtpErrorType
        {
            InvalidMode,
            KissOfDeath
        }

        public NtpException(NtpErrorType errorType, string message) : base(message)
        {
            ErrorType = errorType;
        }

        public NtpErrorType ErrorType { get; }
    }
}

namespace DaveyM69.Components
{
    public static class SNTPClient
    {
        private const int PacketLength = 48;
        private const int ServerMode = 4;
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Queries the server once and returns the corrected local time, or null on failure; the
        /// sink gets the receive callbacks and the results (data, or the error) before it returns.
        /// </summary>
        public static DateTime? GetNow(RemoteSNTPServer server, int timeout, IEventSink eventSink,
            ISocketServicesProvider socketsProvider)
        {
            SNTPData data = null;
            Exception error = null;
            DateTime? now = null;
            IUdpClient client = socketsProvider.CreateUdpClient();
            try
            {
                client.Connect(new IPEndPoint(IPAddress.Parse(server.HostNameOrAddress), server.Port));
                client.Client.SendTimeout = timeout;
                client.Client.ReceiveTimeout = timeout;

                byte[] request = new byte[PacketLength];
                request[0] = 0x23; // leap indicator 0, version 4, mode 3 (client)
                DateTime originate = DateTime.UtcNow;
                WriteTimestamp(request, 40, originate);
                client.SendAsync(request, request.Length).GetAwaiter().GetResult();

                byte[] reply;
                eventSink.BeforeReceiveResponse();
                try
                {
                    reply = client.ReceiveAsync().GetAwaiter().GetResult().Buffer;
                }
                finally
                {
                    eventSink.AfterReceiveResponse();
                }
                DateTime destination = DateTime.UtcNow;

                data = Parse(reply, originate, destination);
                now = DateTime.Now.AddSeconds(data.LocalClockOffset);
            }
            catch (Exception ex)
            {
                data = null;
                error = ex;
            }
            finally
            {
                client.Close();
            }

            eventSink.ResultsAvailable(new QueryServerCompletedEventArgs(data, new ErrorData(error)));
            return now;
        }

        private static SNTPData Parse(byte[] reply, DateTime originate, DateTime destination)
        {
            if (reply.Length < PacketLength)
            {
                throw new NtpException(NtpException.NtpErrorType.InvalidMode, "The reply is shorter than an NTP packet.");
            }
            if ((reply[0] & 0x07) != ServerMode)
            {
                throw new NtpException(NtpException.NtpErrorType.InvalidMode, "The reply is not in server mode.");
            }
            if (reply[1] == 0)
            {
                throw new NtpException(NtpException.NtpErrorType.KissOfDeath, "The server sent a kiss-of-death reply.");
            }

            double t1 = Seconds(originate);
            double t2 = ReadTimestamp(reply, 32);
            double t3 = ReadTimestamp(reply, 40);
            double t4 = Seconds(destination);

            return new SNTPData
            {
                LocalClockOffset = ((t2 - t1) + (t3 - t4)) / 2,
                RoundTripDelay = (t4 - t1) - (t3 - t2),
                RootDelay = (int)ReadUInt32(reply, 4) / 65536.0,
                RootDispersion = ReadUInt32(reply, 8) / 65536.0
            };
        }

        private static double Seconds(DateTime utc) => (utc - Epoch).TotalSeconds;

        private static uint ReadUInt32(byte[] buffer, int offset) =>
            (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);

        private static double ReadTimestamp(byte[] buffer, int offset) =>
            ReadUInt32(buffer, offset) + ReadUInt32(buffer, offset + 4) / 4294967296.0;

        private static void WriteTimestamp(byte[] buffer, int offset, DateTime utc)
        {
            double seconds = Seconds(utc);
            uint whole = (uint)seconds;
            uint fraction = (uint)((seconds - whole) * 4294967296.0);
            for (int i = 0; i < 4; i++)
            {
                buffer[offset + i] = (byte)(whole >> (24 - 8 * i));
                buffer[offset + 4 + i] = (byte)(fraction >> (24 - 8 * i));
            }
        }
    }
}
