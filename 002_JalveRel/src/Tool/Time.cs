using System;
using System.Diagnostics;

namespace JalveRel.Tool
{
    /// <summary>
    /// Clocks: process-wide monotonic ticks for durations, Unix time for timestamps.
    /// </summary>
    public static class Time
    {
        /// <summary>
        /// One tick before the first reading, so CurrentTicks is never 0 (0 means "not set").
        /// </summary>
        private static readonly long Origin = Stopwatch.GetTimestamp() - 1;
        public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long CurrentTicks
        {
            get
            {
                return Stopwatch.GetTimestamp() - Origin;
            }
        }

        public static int DiffTicks(long start)
        {
            return DiffTicks(start, CurrentTicks);
        }

        /// <summary>
        /// Whole milliseconds from start to end.
        /// </summary>
        public static int DiffTicks(long start, long end)
        {
            return (int)((end - start) * 1000 / Stopwatch.Frequency);
        }

        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public static long EPOCH
        {
            get
            {
                return (long)(DateTime.UtcNow - UnixEpoch).TotalSeconds;
            }
        }

        /// <summary>
        /// Unix time in milliseconds.
        /// </summary>
        public static long TotalMilliseconds
        {
            get
            {
                return (long)(DateTime.UtcNow - UnixEpoch).TotalMilliseconds;
            }
        }

        /// <summary>
        /// A new id on every read, hex digits only, so it needs no escaping in JSON or headers.
        /// </summary>
        public static string GUID
        {
            get
            {
                return Guid.NewGuid().ToString("N");
            }
        }
    }
}
