/*
 * Holds a fob's runtime properties: firmware, battery count, clock and timezone offsets, and the
 * last communication and constraints-upload times. Only the timezone offset is supplied at
 * construction.
 */
using System;

using PeldaZo.DBO.Fobs;


namespace PeldaZo.AutoTraq.DBO.HelperTypes
{
    internal class ATProperties : IAutoTraqFobProperties
    {
        /// <summary>
        /// Starts with the other values as "unknown" markers: battery count -1, both times at
        /// DateTimeOffset.MinValue, zero clock offset and firmware 0.
        /// </summary>
        internal ATProperties(TimeSpan fobTimezoneOffset)
        {
            FobTimeClockOffset = TimeSpan.Zero;
            FobTimezoneOffset = fobTimezoneOffset;
            LowBatteryCount = -1;
            LastCommunicationTime = DateTimeOffset.MinValue;
            LastUploadedConstraintsTime = DateTimeOffset.MinValue;
            FirmwareVersion = 0;
        }

        public int FirmwareVersion
        {
            get;
            set;
        }

        public int LowBatteryCount
        {
            get;
            set;
        }

        public TimeSpan FobTimeClockOffset
        {
            get;
            set;
        }

        public DateTimeOffset LastCommunicationTime
        {
            get;
            set;
        }

        public DateTimeOffset LastUploadedConstraintsTime
        {
            get;
            set;
        }

        public TimeSpan FobTimezoneOffset
        {
            get;
            set;
        }
    }
}
