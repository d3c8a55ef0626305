/*
 * Keeps an offset between local UTC time and server time and applies it to every reading, shown at
 * a fixed UTC-4.
 */
using System;
using System.Threading;

namespace LormeMex.Core.Time
{
    /// <summary>
    /// Clock corrected by the server time and rendered at Venezuela's fixed UTC-4 offset.
    /// </summary>
    public sealed class ServerClock
    {
        public const int VenezuelaUtcOffsetHours = -4;

        private static readonly TimeSpan VenezuelaOffset = TimeSpan.FromHours(VenezuelaUtcOffsetHours);

        private readonly Func<DateTimeOffset> utcNow;
        private long correctionTicks;

        public ServerClock()
            : this(() => DateTimeOffset.UtcNow)
        {
        }

        public ServerClock(Func<DateTimeOffset> utcNow)
        {
            this.utcNow = utcNow;
        }

        /// <summary>
        /// Interlocked reads and writes the 64-bit correction whole across threads.
        /// </summary>
        public DateTimeOffset Now => (utcNow() + TimeSpan.FromTicks(Interlocked.Read(ref correctionTicks)))
            .ToOffset(VenezuelaOffset);

        /// <summary>
        /// Stores server time minus local time. Local 12:00:00Z and server 12:00:05Z give +5 s, so
        /// a later local 13:00:00Z reads as 09:00:05-04:00.
        /// </summary>
        public void Synchronize(DateTimeOffset serverTime)
        {
            Interlocked.Exchange(
                ref correctionTicks,
                (serverTime.ToUniversalTime() - utcNow()).Ticks);
        }
    }
}
