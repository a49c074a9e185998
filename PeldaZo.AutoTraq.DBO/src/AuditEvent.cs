/*
 * Represents one recorded lock access: the fob used, when it happened, the lock, the access type
 * and opaque pre-processing data, tied to a database instance and to the factory that built it.
 * Identity rests entirely on EventID. EventID also seeds the DBObject base as a SqlGuid, and
 * Equals, GetHashCode and ToString all use it. The User property starts empty and is attached
 * later through its internal setter.
 */
using System;
using System.Data.SqlTypes;
using PeldaZo.DBO;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
    [System.Diagnostics.DebuggerDisplay("{EventID} :: {AccessTime} : {AccessFob}; > {AccessedLock}; ({AccessType};)")]
    public class AuditEvent : DBObject, IAuditEvent, IDBInstanceObject
    {
        private AuditTrailFactory _factory;
        private readonly Action<int,string> _logger;

        /// <summary>
        /// Only code in this assembly can construct events, and User is left null here.
        /// </summary>
        internal AuditEvent(Guid eventid, DateTimeOffset accessTime, IFobInfo accessFob, ILock accessedLock,
            AccessType accessType, object preProcessInfo, AuditTrailFactory factory, Guid dbInstanceID, Action<int,string> logger)
            : base(new SqlGuid(eventid))
        {
            _logger = logger;
            EventID = eventid;
            AccessTime = accessTime;
            AccessFob = accessFob;
            AccessedLock = accessedLock;
            AccessType = accessType;
            PreProcessingInfo = preProcessInfo;
            User = null;
            DBInstanceID = dbInstanceID;
            _factory = factory;
        }

        /// <summary>
        /// Gets the instance of Fob Baseline system that the data exists in.
        /// </summary>
        public Guid DBInstanceID
        {
            get;
            private set;
        }

        public Guid EventID
        {
            get;
            private set;
        }

        public IFobInfo AccessFob
        {
            get;
            private set;
        }
        public DateTimeOffset AccessTime
        {
            get;
            private set;
        }
        public ILock AccessedLock
        {
            get;
            private set;
        }
        public AccessType AccessType
        {
            get;
            private set;
        }
        public object PreProcessingInfo
        {
            get;
            private set;
        }
        public PeldaZo.DBO.Users.IUser User
        {
            get;
            internal set;
        }

        public AuditTrailFactory GetFactory()
        {
            return _factory;
        }

        /// <summary>
        /// Explicit IAuditEvent implementation. Callers going through the interface get the same
        /// _factory instance as the public GetFactory returns.
        /// </summary>
        PeldaZo.DBO.Audit.AuditTrailFactory IAuditEvent.GetFactory()
        {
            return _factory;
        }

        public string FobName { get; set; }

        public bool IsAutoTraq
        {
            // A null AccessFob yields false instead of throwing, so an event without a resolved
            // fob counts as non-AutoTraq.
            get { return AccessFob != null && (AccessFob.IsAutotraq()); }
        }

        [Obsolete]
        public byte Notify { get; set; }

        public override string ToString()
        {
            return EventID.ToString();
        }

        /// <summary>
        /// Kept in step with Equals: two events with the same EventID hash alike even when their
        /// other fields differ.
        /// </summary>
        public override int GetHashCode()
        {
            return EventID.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Null and objects of any other type give false. For two events, only EventID is
            // compared and every other field is ignored.
            if (!(obj is AuditEvent))
            {
                return false;
            }

            return EventID.Equals(((AuditEvent)obj).EventID);
        }
    }
}
