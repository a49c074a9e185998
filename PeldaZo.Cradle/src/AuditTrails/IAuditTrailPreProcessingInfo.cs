/*
 * Read-only view of one access event: its time, access type, timestamp kind and raw timestamp
 * bytes.
 */
using System;

namespace PeldaZo.Cradle.AuditTrails
{
	public interface IAuditTrailPreProcessingInfo
	{
		DateTimeOffset AccessTime { get; }
		PeldaZo.DBO.Audit.AccessType AccessType { get; }
		AccessTimestampType TimestampType { get; }
		byte[] GetRawTimestampBytes();
	}
}
