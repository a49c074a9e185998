/*
 * Declares, inside MockDB, a disposable token that exposes audit trail query settings (time
 * window, validity flags, ID and tag filters, sort order) and returns audit events one page at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using PeldaZo.DBO;
using PeldaZo.DBO.Audit;


namespace PeldaZo.AutoTraq.DBO
{
	internal partial class MockDB
	{
		public interface IRetrieveAuditTrailsToken : IDisposable
		{
			DateTimeOffset StartTime { get; }
			DateTimeOffset EndTime { get; }
			bool RetrieveOnlyATandP1 { get; }
			bool RetrieveOnlyValid { get; }
			bool RetrieveOnlyInvalid { get; }
			Guid? UserIDFilter { get; }
			Int32? LockIDFilter { get; }
			string AssetTagFilter { get; }
			string CustomerTagFilter { get; }
			bool SortAscending { get; }

			/// <summary>
			/// Callers page through results with offset and countLimit.
			/// </summary>
			IList<IAuditEvent> GetAuditTrails(int offset, int countLimit, CancellationToken cancellationToken);
		}
	}
}
