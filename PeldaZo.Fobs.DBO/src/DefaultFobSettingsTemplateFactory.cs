/*
 * Builds FobSettingsTemplate objects through one shared factory instance; every overload ends in
 * the byte-mask overload, the only place a template is constructed and handed this factory as its
 * owner. Overloads taking a day list fold it into that same bitmask first, and overloads without
 * an id or description pass -1 and null in their place.
 */
using System;
using System.Collections.Generic;

using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    public class DefaultFobSettingsTemplateFactory
    : FobSettingsTemplateFactory
    {
        #region -- Instance Creation -- 
        /// <summary>
        /// The default factory singleton.
        /// </summary>
        private static DefaultFobSettingsTemplateFactory _instance = new DefaultFobSettingsTemplateFactory();

        /// <summary>
        /// Returns the single DefaultFobSettingsTemplateFactory instance.
        /// </summary>
        /// <returns>An instance of a DefaultFobSettingsTemplateFactory object.</returns>
        public static DefaultFobSettingsTemplateFactory Instance
        {
            get { return _instance; }
        }

        #region -- Non-Static Members --

        #endregion
        #endregion
        #region -- FobSettingsTemplateFactory --
        /// <summary>
        /// Protected, so outside code reaches the factory through Instance while subclasses can
        /// still be built.
        /// </summary>
        protected DefaultFobSettingsTemplateFactory()
        {
        }

        /// <summary>
        /// Passes the mask through unchanged; bits 0 to 6 mark valid days and bit 7 (0x80) marks
        /// the template disabled, as FobSettingsTemplate reads it.
        /// </summary>
        public override IFobSettingsTemplate CreateFobSettingsTemplate(int templateid, string description, IFobConstraintsMode mode, int accessesAllowed, 
            int startTime, int stopTime, int daysUntilExpiration, byte validDow)
        {
            return new FobSettingsTemplate(templateid, description, mode, accessesAllowed, startTime, stopTime, daysUntilExpiration, validDow, this);
        }

        public override IFobSettingsTemplate CreateFobSettingsTemplate(int templateid, string description, IFobConstraintsMode mode, 
            int accessesAllowed, int startTime, int stopTime, int daysUntilExpiration, bool isEnabled, IEnumerable<DayOfWeek> validDays)
        {
            byte validDOW = 0;

            foreach (DayOfWeek dow in validDays)
            {
                // Each day sets the bit at its DayOfWeek value, so Monday (1) and Friday (5) give
                // 0x02 | 0x20 = 0x22; a repeated day sets the same bit again, and an empty list
                // leaves 0.
                validDOW |= (byte)(1 << ((int)dow));
            }
            // Disabling adds the high bit on top of the day bits, turning 0x22 into 0xA2.
            if (!isEnabled)
                validDOW |= 0x80;
            return this.CreateFobSettingsTemplate(templateid, description, mode, accessesAllowed, startTime, stopTime, daysUntilExpiration, validDOW);
        }

        public override IFobSettingsTemplate CreateFobSettingsTemplate(IFobConstraintsMode mode, int accessesAllowed, 
            int startTime, int stopTime, int daysUntilExpiration, bool isEnabled, IEnumerable<DayOfWeek> validDays)
        {
            return this.CreateFobSettingsTemplate(-1, null, mode, accessesAllowed, startTime, stopTime, daysUntilExpiration, isEnabled, validDays);
        }

        public override IFobSettingsTemplate CreateFobSettingsTemplate(IFobConstraintsMode mode, int accessesAllowed, int startTime, 
            int stopTime, int daysUntilExpiration, byte validDow)
        {
            return this.CreateFobSettingsTemplate(-1, null, mode, accessesAllowed, startTime, stopTime, daysUntilExpiration, validDow);
        }
        #endregion
    }
}
