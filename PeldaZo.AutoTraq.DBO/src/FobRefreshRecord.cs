using System;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// Records one refresh of a fob at a station. The DBObject unique ID is the station record ID.
    /// </summary>
    public class FobRefreshRecord : DBObject, IDBInstanceObject
    {
        /// <param name="fob">The fob data as reported by the fob being refreshed</param>
        /// <param name="sysTime">The time on the station when the refrest occurred</param>
        /// <param name="fobType">The time on the fob when the fob was refreshed</param>
        public FobRefreshRecord(long stationRID, Guid stationID, Guid sessionID, IAutoTraqFob fob, IUser assignedUser, IUser loginUser,
        DateTimeOffset sysTime, DateTimeOffset fobType, bool wasconnected, Guid dbInstanceID)
            : base(stationRID)
        {
            DBInstanceID = dbInstanceID;
            // The same value as the base unique ID at construction. Changing it later does not
            // change that ID.
            StationRID = stationRID;
            StationID = stationID;
            SessionID = sessionID;
            Fob = fob;
            AssignedUser = assignedUser;
            LoginUser = loginUser;
            SystemTime = sysTime;
            // The fobType argument holds the time on the fob's clock.
            FobTime = fobType;
            WasConnected = wasconnected;
            // null, -1 and MinValue mean the fob has not reported the value, or no audit events
            // have been processed yet.
            LowBattery = null;
            AppliedSettingsID = null;
            NumberAuditEventsProcessed = -1;
            ReportedAuditRecordsetsAvailable = -1;
            ReportedExpirationDate = DateTimeOffset.MinValue;
            AuditEventesCleared = false;
        }

        /// <summary>
        /// Gets the instance of Fob Baseline system that the data exists in.
        /// </summary>
        public Guid DBInstanceID
        {
            get;
            private set;
        }

        public long StationRID
        {
            get;
            set;
        }
        public Guid StationID
        {
            get;
            set;
        }
        public Guid SessionID
        {
            get;
            set;
        }

        
        /// <summary>
        /// The current uniqueID of the FOb. This will be the keycode of the fob,
        /// and it is expected that the corresponding object has been updated
        /// to accept this new keycode.
        /// WARNING: This could be null!
        /// </summary>
        public IAutoTraqFob Fob
        {
            // May be null, so check before use.
            get;
            set;
        }
        public IUser AssignedUser
        {
            get;
            set;
        }
        public IUser LoginUser
        {
            get;
            set;
        }
        public DateTimeOffset SystemTime
        {
            get;
            set;
        }
        public DateTimeOffset FobTime
        {
            get;
            set;
        }
        public bool WasConnected
        {
            get;
            set;
        }

        /// <summary>
        /// The low battery count reported by the fob.
        /// </summary>
        public int? LowBattery
        {
            get;
            set;
        }

        public Guid? AppliedSettingsID
        {
            get;
            set;
        }

        public DateTimeOffset ReportedExpirationDate
        {
            get;
            set;
        }
        public int ReportedAuditRecordsetsAvailable
        {
            get;
            set;
        }
        public int NumberAuditEventsProcessed
        {
            get;
            set;
        }

        public bool AuditEventesCleared
        {
            get;
            set;
        }
        public string FinalRefershStatus
        {
            get;
            set;
        }
    }
}
