using System;

namespace RalriNex
{
    public static class LinuxDateGuy
    {
        /// <summary>
        /// Whole seconds since 1970-01-01 UTC.
        /// </summary>
        public static long ToUnixTimestamp(DateTime date)
        {
            return (long)(date.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
