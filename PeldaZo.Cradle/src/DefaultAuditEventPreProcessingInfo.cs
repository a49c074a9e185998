/*
 * Holds the decoded details of one audit event: the session, the uploading fob, the upload time,
 * the top flag, and the access time, type and raw timestamp. All values are set once in the
 * constructor.
 */
using System;

using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.DBO.Audit;

using PeldaZo.Cradle.AuditTrails;

namespace PeldaZo.Cradle
{
	internal class DefaultAuditEventPreProcessingInfo : IAuditTrailPreProcessingInfo
	{
		internal DefaultAuditEventPreProcessingInfo(Guid sessionID, IFobInfo uploadingFob, DateTimeOffset uploadTime, bool isTop, 
			AccessTimestampType timestampType, byte[] rawTimestamp, DateTimeOffset accessTime, AccessType accessType)
		{
			SessionID = sessionID;
			UploadFob = uploadingFob;
			UploadTime = uploadTime;
			IsTop = isTop;

			// Stores a copy, so later reuse of the caller's buffer does not change the stored
			// timestamp. A null argument throws here.
			RawTimestamp = (byte[]) rawTimestamp.Clone();

			TimestampType = timestampType;
			AccessTime = accessTime;
			AccessType = accessType;
		}

		internal Guid SessionID { get; private set; }
		internal IFobInfo UploadFob { get; private set; }
		internal DateTimeOffset UploadTime { get; private set; }
		internal bool IsTop { get; private set; }
		public AccessTimestampType TimestampType { get; private set; }
		internal byte[] RawTimestamp { get; private set; }
		public DateTimeOffset AccessTime { get; private set; }
		public AccessType AccessType { get; private set; }

		/// <summary>
		/// Returns the stored copy itself rather than a new one, so a caller that writes to it
		/// changes this object's timestamp.
		/// </summary>
		public byte[] GetRawTimestampBytes()
		{
			return RawTimestamp;
		}

		public override string ToString()
		{
			return string.Format("Uploaded by {0} on {1} (ts. {2})", UploadFob, UploadTime, TimestampType);
		}
	}
}
