namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using System.Diagnostics;
    using PeldaZo.DBO.Audit;
    using PeldaZo.DBO.Fobs;
    using PeldaZo.DBO.Locks;

    /// <summary>Audit event that additionally carries the UserName and AssetNumber properties.</summary>
    [Obsolete( "This class is most likely not needed anywhere" )]
    [DebuggerDisplay( "{EventID} :: {AccessTime} : {AccessFob}; > {AccessedLock}; ({AccessType};)" )]
    public class HistoricalAuditEvent : AuditEvent
    {
        /// <summary>Gets or Sets the username that triggered the event.</summary>
        public string UserName { get; set; }

        /// <summary>Gets or Sets the AssetNumber that was being audited or changed.</summary>
        public string AssetNumber { get; set; }

        /// <summary>Simple constructor</summary>
        /// <param name="eventid">A unique identifier for the event from the DB</param>
        /// <param name="accessTime">The time that the access happened.</param>
        /// <param name="accessFob">The Fob That caused the access/change</param>
        /// <param name="accessedLock">The Lock that was accessed</param>
        /// <param name="accessType">The type of access that was involved</param>
        /// <param name="preProcessInfo">The byte[] pre-processed information</param>
        /// <param name="factory">The AuditTrailFactory to build internal auditevent objects if needed</param>
        /// <param name="dbInstanceID">The GUID of the dbinstance that created this object</param>
        /// <param name="logger">Function used for logging.</param>
        internal HistoricalAuditEvent(
             Guid eventid
            ,DateTimeOffset accessTime
            ,IFobInfo accessFob
            ,ILock accessedLock
            ,AccessType accessType
            ,object preProcessInfo
            ,AuditTrailFactory factory
            ,Guid dbInstanceID
            ,Action<int, string> logger
            )
            : base( eventid, accessTime, accessFob, accessedLock, accessType, preProcessInfo, factory, dbInstanceID, logger )
        { }
    }
}
