using System;

namespace PeldaZo.DBO.Time
{
    /// <summary>
    /// Base of the time providers. Devices and databases count time in seconds since
    /// 2000-01-01 00:00 UTC; the conversions here map those counts to local times and back.
    /// </summary>
    public abstract class TimeProvider : IDBOFactory, ITimeProvider
    {
        private static readonly DateTimeOffset Year2KUTC = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

        protected TimeProvider()
        {
        }

        public abstract TimeZoneInfo LocalTimeZone { get; }

        public abstract DateTimeOffset GetUTCTime();

        public abstract DateTimeOffset GetLocalTime();

        /// <summary>
        /// Zero and negative counts are not times (they are what ConvertToSeconds2KUTC gives for
        /// times it cannot count), so they give defaultValue.
        /// </summary>
        public DateTimeOffset GetLocalTimeFromSeconds2KUTC(int secondsSince2KUTC, DateTimeOffset defaultValue)
        {
            if (secondsSince2KUTC <= 0)
                return defaultValue;
            return TimeZoneInfo.ConvertTime(Year2KUTC.AddSeconds(secondsSince2KUTC), this.LocalTimeZone);
        }

        /// <summary>
        /// The unknown time (MinValue) stays unknown.
        /// </summary>
        public DateTimeOffset ConvertToLocalTime(DateTimeOffset dateTimeWithOffset)
        {
            if (dateTimeWithOffset == DateTimeOffset.MinValue)
                return dateTimeWithOffset;
            return TimeZoneInfo.ConvertTime(dateTimeWithOffset, this.LocalTimeZone);
        }

        /// <summary>
        /// Whole seconds since 2000 UTC; 0 for times before 2000 or beyond what an int counts
        /// (for example the MinValue and MaxValue sentinels).
        /// </summary>
        public int ConvertToSeconds2KUTC(DateTimeOffset dateTimeWithOffset)
        {
            double seconds = (dateTimeWithOffset - Year2KUTC).TotalSeconds;
            if (seconds <= 0 || seconds > int.MaxValue)
                return 0;
            return (int)seconds;
        }
    }
}
