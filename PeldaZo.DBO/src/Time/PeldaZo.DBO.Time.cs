using System;

namespace PeldaZo.DBO.Time
{
    /// <summary>
    /// A time provider for all PeldaZo.DBO objects that use time, This should be set by the consumer of PeldaZo.DBO
    /// to determine time for the objects.
    /// </summary>
    public class BasicTimeProvider : TimeProvider
    {
        // A time provider instance
        private static readonly TimeProvider _instance = new BasicTimeProvider();
        // singleton
        private BasicTimeProvider()
        {
        }

        /// <summary>
        /// A singleton reference to this time provider object to be used whenever
        /// SetTimeProvider is called on a PeldaZo.DBO object
        /// </summary>
        public static TimeProvider Instance
        {
            // The same instance is returned on every call, so reference comparisons against it
            // hold.
            get { return _instance; }
        }

        // Implement the ITimeProvider members

        /// <summary>
        ///  Same as System.DateTimeOffset.UtcNow.
        /// </summary>
        /// <returns></returns>
        public override DateTimeOffset GetUTCTime()
        {
            // Reads the system clock directly; no adjustment is applied, so two calls may differ.
            return System.DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Same as System.DateTimeOffset.Now (As a static property)
        /// </summary>
        /// <returns></returns>
        public override DateTimeOffset GetLocalTime()
        {
            return System.DateTimeOffset.Now;
        }

        /// <summary>
        /// Same as System.TimeZoneInfo.Local
        /// </summary>
        /// <returns></returns>
        public override TimeZoneInfo LocalTimeZone
        {
            // Reflects the machine's zone each time it is read rather than one captured at
            // startup.
            get { return System.TimeZoneInfo.Local; }
        }
    }
}
