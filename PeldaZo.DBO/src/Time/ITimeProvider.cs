using System;

namespace PeldaZo.DBO.Time
{
    /// <summary>
    /// An interface to a class that provides time for the DBO classes. These should
    /// keep synchronized with the device time so if user adjuests time, it will affect
    /// calculations that relay upon GetTime().
    /// 
    /// Any method that returns a DateTimeOffset that has an unknown time should return 
    /// DateTimeOffset.MinValue
    /// </summary>
    internal interface ITimeProvider
    {
        /// <summary>
        /// Unknown times from any of these methods should be DateTimeOffset.MinValue.
        /// </summary>
        System.TimeZoneInfo LocalTimeZone { get; }

        DateTimeOffset GetUTCTime();

        DateTimeOffset GetLocalTime();

        /// <summary>
        /// Seconds counted from the year 2000 in UTC; defaultValue is returned when the count
        /// cannot be converted.
        /// </summary>
        DateTimeOffset GetLocalTimeFromSeconds2KUTC(int secondsSince2KUTC, DateTimeOffset defaultValue);

        DateTimeOffset ConvertToLocalTime(DateTimeOffset dateTimeWithOffset);

        /// <summary>
        /// Inverse of the seconds-since-2000 conversion above.
        /// </summary>
        int ConvertToSeconds2KUTC(DateTimeOffset dateTimeWithOffset);
    }
}
