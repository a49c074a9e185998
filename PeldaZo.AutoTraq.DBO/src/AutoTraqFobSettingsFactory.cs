/*
 * Defines the abstract factory contract for fob settings records, both normal settings and delete
 * records, along with static helpers. The helpers translate a constraints object or a list of
 * weekdays into one packed weekday byte. Subclasses supply the create and mark-applied methods,
 * and the default subclass funnels its list-of-days overload through GetValidDaysByte into the
 * byte-mask overload. In that byte, bit n stands for the DayOfWeek value n, so Sunday is bit 0 and
 * Saturday is bit 6, and bit 7 (0x80) is set when the settings are disabled. IsFobDeleteRecord
 * tells delete records apart purely by their concrete type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeldaZo.DBO;
using PeldaZo.DBO.Users;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// The constructor is protected, so only subclasses can be instantiated.
    /// </summary>
    public abstract class AutoTraqFobSettingsFactory : IDBOFactory
    {
        protected AutoTraqFobSettingsFactory()
        { }

        #region Factory methods

        /// <summary>
        /// Takes the same fields as the byte-mask CreateFobSettings overload, with the deletion
        /// date in place of the modification date.
        /// </summary>
        public abstract IAutoTraqFobSettings CreateFobDeleteRecord(IComparable uniqueID, IAutoTraqFob fob,
            DateTimeOffset dateWhenDeleted, IUser foboperator, IUser fobmanager, int route, IFobCategory category,
            IFobConstraintsMode constraintsMode, int accesses, int startTime, int stopTime, int daysToExpiration,
            byte validDaysOfWeekMask);

        public abstract IAutoTraqFobSettings CreateFobSettings(IComparable uniqueID, IAutoTraqFob fob, 
            DateTimeOffset date, IUser foboperator, IUser fobmanager, int route, IFobCategory category, 
            IFobConstraintsMode constraintsMode, int accesses, int startTime, int stopTime, int daysToExpiration, byte validDaysOfWeekMask);

        /// <summary>
        /// Takes an enabled flag and a day list instead of a pre-packed mask;
        /// GetValidDaysByte(IEnumerable&lt;DayOfWeek&gt;, bool) converts one form into the other.
        /// </summary>
        public abstract IAutoTraqFobSettings CreateFobSettings(IComparable uniqueID, IAutoTraqFob fob,
            DateTimeOffset date, IUser foboperator, IUser fobmanager, int route, IFobCategory category, 
            IFobConstraintsMode constraintsMode, int accesses, int startTime, int stopTime, int daysToExpiration, bool enabled, IEnumerable<DayOfWeek> validDaysOfWeek);

        /// <summary>
        /// Builds new settings under a new ID and date by copying every other field from an
        /// existing settings object.
        /// </summary>
        public abstract IAutoTraqFobSettings CreateFobSettings(IComparable uniqueID, IAutoTraqFob fob,
            DateTimeOffset date, IAutoTraqFobSettings fromSettings);

        /// <summary>
        /// Sets both application dates explicitly, whereas the single-date overload below records
        /// one application event.
        /// </summary>
        public abstract IAutoTraqFobSettings MarkFobSettingsApplied(IAutoTraqFobSettings settings,
            DateTimeOffset dateFirstApplied, DateTimeOffset dateLastApplied);

        public abstract IAutoTraqFobSettings MarkFobSettingsApplied(IAutoTraqFobSettings settings,
            DateTimeOffset dateApplied);

        #endregion

        #region Static Methods

        /// <summary>
        /// Gets the valid days of the week for the constraints
        /// </summary>
        /// <param name="constraints"></param>
        /// <returns></returns>
        static public IEnumerable<DayOfWeek> GetValidDaysEnum(IFobConstraints constraints)
        {
            //Build days from constraints
            if (constraints.IsValid(DayOfWeek.Sunday))
                yield return DayOfWeek.Sunday;

            // This method is an iterator, so IsValid is only called while the caller enumerates,
            // and it is called again on every fresh enumeration; days always come out in
            // Sunday-to-Saturday order.
            if (constraints.IsValid(DayOfWeek.Monday))
                yield return DayOfWeek.Monday;

            if (constraints.IsValid(DayOfWeek.Tuesday))
                yield return DayOfWeek.Tuesday;

            if (constraints.IsValid(DayOfWeek.Wednesday))
                yield return DayOfWeek.Wednesday;

            if (constraints.IsValid(DayOfWeek.Thursday))
                yield return DayOfWeek.Thursday;

            if (constraints.IsValid(DayOfWeek.Friday))
                yield return DayOfWeek.Friday;

            if (constraints.IsValid(DayOfWeek.Saturday))
                yield return DayOfWeek.Saturday;
        }

        /// <summary>
        /// Combines the days of the week to a byte for storage
        /// </summary>
        /// <param name="daysOfWeek"></param>
        /// <param name="isEnabled"></param>
        /// <returns></returns>
        static public byte GetValidDaysByte(IEnumerable<DayOfWeek> daysOfWeek, bool isEnabled)
        {
            // With no days and the enabled flag set, the result stays 0.
            byte validDaysOfWeekMask = 0;

            foreach (DayOfWeek dayOfWeek in daysOfWeek)
            {
                // Example: Monday (1) and Friday (5) give 0x02 | 0x20 = 0x22; a duplicate day ORs
                // the same bit again and changes nothing.
                validDaysOfWeekMask |= (byte)(1 << (int)dayOfWeek);
            }

            if (isEnabled == false)
            {
                // Weekdays only reach bit 6, which leaves bit 7 free for the disabled flag; 0x22
                // for a disabled record becomes 0xA2.
                validDaysOfWeekMask |= 0x80;
            }

            return validDaysOfWeekMask;
        }

        /// <summary>
        /// Combines the appropriate days into the settings byte.
        /// </summary>
        /// <param name="constraints"></param>
        static public byte GetValidDaysByte(IFobConstraints constraints)
        {
            // Produces the same layout as the enumerable overload, but reads the days directly
            // from the constraints; all seven days enabled gives 0x7F.
            byte validDaysOfWeekMask = 0;

            //Build the mask
            if (constraints.IsValid(DayOfWeek.Sunday))
                validDaysOfWeekMask |= 1 << (int)DayOfWeek.Sunday;

            if (constraints.IsValid(DayOfWeek.Monday))
                validDaysOfWeekMask |= 1 << (int)DayOfWeek.Monday;

            if (constraints.IsValid(DayOfWeek.Tuesday))
                validDaysOfWeekMask |= 1 << (int)DayOfWeek.Tuesday;

            if (constraints.IsValid(DayOfWeek.Wednesday))
                validDaysOfWeekMask |= 1 << (int)DayOfWeek.Wednesday;

            if (constraints.IsValid(DayOfWeek.Thursday))
                validDaysOfWeekMask |= 1 << (int)DayOfWeek.Thursday;

            if (constraints.IsValid(DayOfWeek.Friday))
                validDaysOfWeekMask |= 1 << (int)DayOfWeek.Friday;

            if (constraints.IsValid(DayOfWeek.Saturday))
                validDaysOfWeekMask |= 1 << (int)DayOfWeek.Saturday;

            // The disabled flag goes into bit 7, just as in the enumerable overload.
            if (constraints.IsEnabled == false)
                validDaysOfWeekMask |= 0x80;

            return validDaysOfWeekMask;
        }

        /// <summary>
        /// Returns true if the settings object represent a delete of the fob
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        static public bool IsFobDeleteRecord(IAutoTraqFobSettings settings)
        {
            // Null settings yield false, because the is test fails on null.
            if (settings is AutoTraqFobDeleteRecord)
                return true;
            else
                return false;
        }

        #endregion
    }
}
