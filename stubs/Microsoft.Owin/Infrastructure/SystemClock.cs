// Replaces Microsoft.Owin.Infrastructure.ISystemClock / SystemClock (Microsoft.Owin package, not
// served): the clock token issue and expiry times are read from.
using System;

namespace Microsoft.Owin.Infrastructure
{
    public interface ISystemClock
    {
        DateTimeOffset UtcNow { get; }
    }

    public class SystemClock : ISystemClock
    {
        /// <summary>Now in UTC, cut to whole seconds as tokens carry it.</summary>
        public DateTimeOffset UtcNow
        {
            get
            {
                DateTime now = DateTime.UtcNow;
                return new DateTimeOffset(now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)), TimeSpan.Zero);
            }
        }
    }
}
