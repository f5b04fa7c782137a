// Stand-in for the agent SDK's domain data types (MivoRia.Agent.Monitor.Domain.DataTypes).
using System;
using System.Text;

namespace MivoRia.Agent.Monitor.Domain.DataTypes
{
    /// <summary>A point in time in ticks of 100 ns; the default value is "not taken".</summary>
    public struct Timestamp
    {
        private readonly long _ticks;
        private readonly bool _hasValue;

        private Timestamp(long ticks)
        {
            _ticks = ticks;
            _hasValue = true;
        }

        public static Timestamp FromTimeValue(long ticks) => new Timestamp(ticks);

        public bool HasValue => _hasValue;

        public long Ticks => _ticks;
    }

    /// <summary>The frame between two timestamps; the default value equals Invalid.</summary>
    public struct TimeFrame : IEquatable<TimeFrame>
    {
        public static readonly TimeFrame Invalid = default(TimeFrame);

        private readonly Timestamp _begin;
        private readonly Timestamp _end;
        private readonly bool _valid;

        private TimeFrame(Timestamp begin, Timestamp end)
        {
            _begin = begin;
            _end = end;
            _valid = true;
        }

        /// <summary>Invalid when either timestamp was not taken or the end lies before the begin.</summary>
        public static TimeFrame FromTimestamps(Timestamp begin, Timestamp end)
        {
            if (!begin.HasValue || !end.HasValue || end.Ticks < begin.Ticks)
            {
                return Invalid;
            }
            return new TimeFrame(begin, end);
        }

        public bool IsInvalid => !_valid;

        public TimeSpan Duration => _valid ? TimeSpan.FromTicks(_end.Ticks - _begin.Ticks) : TimeSpan.Zero;

        public bool Equals(TimeFrame other) =>
            _valid == other._valid && _begin.Ticks == other._begin.Ticks && _end.Ticks == other._end.Ticks;

        public override bool Equals(object obj) => obj is TimeFrame && Equals((TimeFrame)obj);

        public override int GetHashCode() => _valid ? (_begin.Ticks ^ (_end.Ticks << 1)).GetHashCode() : 0;

        public static bool operator ==(TimeFrame a, TimeFrame b) => a.Equals(b);

        public static bool operator !=(TimeFrame a, TimeFrame b) => !a.Equals(b);

        public override string ToString() => _valid ? $"{Duration.TotalMilliseconds:0.###} ms" : "invalid";
    }

    /// <summary>A time value in seconds; the default value equals Invalid.</summary>
    public struct TimeMetric : IEquatable<TimeMetric>
    {
        public static readonly TimeMetric Invalid = default(TimeMetric);

        private readonly double _seconds;
        private readonly bool _hasValue;

        private TimeMetric(double seconds)
        {
            _seconds = seconds;
            _hasValue = true;
        }

        public static TimeMetric FromSeconds(double seconds) => new TimeMetric(seconds);

        public double Seconds => _seconds;

        public bool Equals(TimeMetric other) => _hasValue == other._hasValue && _seconds.Equals(other._seconds);

        public override bool Equals(object obj) => obj is TimeMetric && Equals((TimeMetric)obj);

        public override int GetHashCode() => _hasValue ? _seconds.GetHashCode() : 0;

        public static bool operator ==(TimeMetric a, TimeMetric b) => a.Equals(b);

        public static bool operator !=(TimeMetric a, TimeMetric b) => !a.Equals(b);

        public override string ToString() => _hasValue ? $"{_seconds:0.######} s" : "invalid";
    }

    public struct Milliseconds
    {
        private readonly int _value;

        public Milliseconds(int value)
        {
            _value = value;
        }

        public static explicit operator int(Milliseconds value) => value._value;

        public override string ToString() => $"{_value} ms";
    }

    public struct Seconds
    {
        private readonly int _value;

        public Seconds(int value)
        {
            _value = value;
        }

        public static explicit operator int(Seconds value) => value._value;

        public override string ToString() => $"{_value} s";
    }

    /// <summary>An IP port; -1 (a URL without a port) is Undefined.</summary>
    public struct IPPort : IEquatable<IPPort>
    {
        public static readonly IPPort Undefined = new IPPort(-1);
        public static readonly IPPort Http = new IPPort(80);
        public static readonly IPPort Https = new IPPort(443);

        private readonly int _value;

        private IPPort(int value)
        {
            _value = value;
        }

        public static explicit operator IPPort(int value) => new IPPort(value);

        public static explicit operator int(IPPort port) => port._value;

        public bool Equals(IPPort other) => _value == other._value;

        public override bool Equals(object obj) => obj is IPPort && Equals((IPPort)obj);

        public override int GetHashCode() => _value;

        public static bool operator ==(IPPort a, IPPort b) => a.Equals(b);

        public static bool operator !=(IPPort a, IPPort b) => !a.Equals(b);

        public override string ToString() => _value.ToString();
    }

    /// <summary>Bytes that are text in the encoding named by EncodingWebName.</summary>
    public class EncodedDataBuffer
    {
        public EncodedDataBuffer(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }

        public string EncodingWebName { get; set; }

        public override string ToString() => Encoding.GetEncoding(EncodingWebName).GetString(Data);
    }

    public class TestId
    {
    }

    public enum DnsAddressSelectionStrategy
    {
        /// <summary>The first IPv4 address, else the first address.</summary>
        Default = 0
    }

    public enum ResourceManagementStrategy
    {
        Default = 0
    }
}

namespace MivoRia.Agent.Monitor.Domain.Configuration
{
    public interface ILog
    {
        bool IsErrorEnabled { get; }

        void Error(string message);

        void Debug(string message);

        void Info(string message);
    }
}
