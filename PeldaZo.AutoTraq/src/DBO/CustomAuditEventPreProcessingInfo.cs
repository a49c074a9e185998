/*
 * Records one access event before audit-trail processing. It carries the session, the uploading
 * fob, user and time, whether it is the top element, the timestamp type and raw bytes, and the
 * access time and type. Those values are fixed at construction, while the sequence number, the
 * connected flag and the corruption flag can be set afterwards.
 */
using System;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO;
using PeldaZo.Cradle.AuditTrails;

namespace PeldaZo.AutoTraq.DBO
{
    internal class CustomAuditEventPreProcessingInfo : IAuditTrailPreProcessingInfo
    {
        internal CustomAuditEventPreProcessingInfo(Guid sessionID, IFobInfo uploadingFob,
            DateTimeOffset uploadTime, bool isTop, AccessTimestampType timestampType, byte[] rawTimestamp,
            DateTimeOffset accessTime, AccessType accessType)
            :this(sessionID, uploadingFob, uploadTime, isTop, timestampType, rawTimestamp, accessTime, accessType, false, Guid.Empty)
        {
        }

        internal CustomAuditEventPreProcessingInfo(Guid sessionID, IFobInfo uploadingFob,
            DateTimeOffset uploadTime, bool isTop, AccessTimestampType timestampType, byte[] rawTimestamp,
            DateTimeOffset accessTime, AccessType accessType, bool wasConnected, Guid uploadUserID)
        {
            this.SessionID = sessionID;
            this.UploadFob = uploadingFob;
            this.UploadTime = uploadTime;
            this.IsTop = isTop;
            // Copies the array, so later writes to the caller's buffer don't reach this object; a
            // null stays null.
            this.RawTimestamp = rawTimestamp == null ? null : (byte[])rawTimestamp.Clone();            
            this.TimestampType = timestampType;
            this.AccessTime = accessTime;
            this.AccessType = accessType;
            this.UploadUserID = uploadUserID;
            this.WasConnected = wasConnected;
            // Every new instance starts with no corruption flagged.
            this.CorruptionDetected = false;
        }

        internal Guid SessionID { get; private set; }
        internal IFobInfo UploadFob { get; private set; }
        internal Guid UploadUserID { get; private set; }
        internal DateTimeOffset UploadTime { get; private set; }
        internal bool IsTop { get; private set; }
        public AccessTimestampType TimestampType { get; private set; }
        internal byte[] RawTimestamp { get; private set; }

        public DateTimeOffset AccessTime { get; private set; }

        public AccessType AccessType { get; private set; }

        //relevant for importing lists of access events
        internal int EventSequenceID { get; set; }
        internal bool WasConnected { get; set; }
        internal bool CorruptionDetected { get; set; }

        public byte[] GetRawTimestampBytes()
        {
            // Returns the stored copy itself rather than a new clone, so a caller writing into it
            // changes this object.
            return RawTimestamp;
        }

        public override string ToString()
        {
            // Produces e.g. "Seq #5: Uploaded by <fob> on <upload time> (ts. <type>)", using the
            // fob's own ToString.
            return string.Format("Seq #{0}: Uploaded by {1} on {2} (ts. {3})", this.EventSequenceID, this.UploadFob, this.UploadTime, this.TimestampType);
        }

    }
}
