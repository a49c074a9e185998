using System;

namespace PeldaZo.DBO.Fobs
{
    /// <summary>
    /// Represents an AutoTraq fob.
    /// </summary>
    public interface IAutoTraqFob : IFobInfo, IAutoTraqFobProperties
    {
        /// <summary>
        /// Reading the interface alone, the relation between ExpirationTime and IsExpired depends
        /// on the implementer's time source.
        /// </summary>
        DateTimeOffset ExpirationTime { get; }

        bool IsExpired { get; }

        DateTimeOffset FobTime { get; }

        IFobConstraints ReportedContraints { get; }
    }

    /// <summary>
    /// Represents information that was uploaded from an AutoTraq fob.
    /// </summary>
    public interface IAutoTraqFobProperties
    {
        /*
         * Firmware info is sometimes unknown which is represented by -1.  
         * Yes, this is an exception to use of a null value return, but at most of these values are
         * measurements of some sort and there isn't a lot of ripple effect by returning -1 in most 
         * cases.  If using these consumer should account for the fact that - Unknown overrides all 
         * other values.
         */

        int FirmwareVersion { get; }

        /// <summary>
        /// Like FirmwareVersion, -1 means unknown and should override any other use of the value.
        /// </summary>
        int LowBatteryCount { get; }
        
        /*
         * The difference between an AutoTraq fob's internal time, which always reported in UTC, and
         * actual UTC.  In other words it is the amount of time the fob's internal clock is ahead or
         * behind the UTC clock.
         */
        TimeSpan FobTimeClockOffset { get; }

        /// <summary>
        /// Unknown times follow the time provider rule of DateTimeOffset.MinValue.
        /// </summary>
        DateTimeOffset LastCommunicationTime { get; }

        DateTimeOffset LastUploadedConstraintsTime { get; }

        TimeSpan FobTimezoneOffset { get; }
    }

    public interface IAutoTraqEventsProvider
    {
        int GetEventsCount(IFobInfo fob);

        /// <summary>
        /// Returns an int count rather than the events themselves.
        /// </summary>
        int EnumerateEvents(IFobInfo fob);
    }

    public interface IAutoTraqFobExpirationProvider
    {
        DateTimeOffset GetExpirationTime(IAutoTraqFob fob);

        void SetExpirationTime(IAutoTraqFob fob, DateTimeOffset expiration);

        /// <summary>
        /// Expiry is decided by the provider, not stored on the fob.
        /// </summary>
        bool IsExpired(IAutoTraqFob fob);
    }

}
