using System;
using System.Globalization;

namespace TortaTra.Timers
{
    /// <summary>The time left on a station timer, as text.</summary>
    internal static class TimerMath
    {
        /// <summary>
        /// Seconds as "m:ss", or "h:mm:ss" from an hour on; a started second counts as a whole
        /// one, so a wait never shows as 0:00 before it is over.
        /// </summary>
        public static string Format(double seconds)
        {
            long total = (long)Math.Ceiling(Math.Max(0d, seconds));
            long hours = total / 3600, minutes = total / 60 % 60, rest = total % 60;
            return hours > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, minutes, rest)
                : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", minutes, rest);
        }
    }
}
