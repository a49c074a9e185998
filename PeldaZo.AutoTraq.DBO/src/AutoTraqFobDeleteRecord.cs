/*
 * Gives a deleted fob's settings a separate type while adding no state or behaviour of its own.
 * Every constructor argument passes straight to AutoTraqFobSettings, so validation, storage,
 * comparison and FobSettings.Changed events work exactly as they do for live settings.
 */
using System;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Users;
using MELNERA.Events;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// This is the class built to represent settings of a deleted fob. 
    /// </summary>
    internal class AutoTraqFobDeleteRecord : AutoTraqFobSettings
    {
        /// <summary>
        /// A null factory throws ArgumentNullException in the base constructor.
        /// </summary>
        protected internal AutoTraqFobDeleteRecord(IComparable uniqueID, DateTimeOffset changeDate, IUser foboperator, IUser fobmanager,
            int route, IFobCategory category, IFobConstraintsMode constraintsMode, int accesses, int startTime, int stopTime, int daysToExpiration, byte validDOW,
            AutoTraqFobSettingsFactory factory, Guid dbInstanceID, Action<int, string> logger)
            : base(uniqueID, changeDate, foboperator, fobmanager, route, category, constraintsMode, accesses, startTime, stopTime,
            daysToExpiration, validDOW, factory, dbInstanceID, logger)
        {

        }
    }
}
