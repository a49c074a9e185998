using System;
using System.Threading;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Export;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;

namespace PeldaZo.AutoTraq.Providers
{
	/// <summary>
	/// Lock information from the remote database, as of a given time.
	/// </summary>
	internal sealed class LockInfoProvider
	{
		private static readonly LockInfoProvider _current = new LockInfoProvider();

		private LockInfoProvider()
		{
		}

		public static LockInfoProvider Current
		{
			get
			{
				return _current;
			}
		}

		/// <summary>
		/// The lock as it was at the given time; null when it was not in service then.
		/// </summary>
		public Lock GetLockInformation(int lockID, DateTimeOffset asOf)
		{
			return MockDB.Instance.GetLockInfo(lockID, asOf, false) as Lock;
		}

		public bool CheckLockInActiveService(ILock lockInfo, DateTimeOffset asOf)
		{
			return GetLockInformation(lockInfo.LockID, asOf) != null;
		}

		/// <summary>
		/// Exports every lock of the remote database to the provider on a worker thread; the
		/// operation counts the locks.
		/// </summary>
		public ExportOperation ExportLocks(LocksExportProviderBase exportProvider)
		{
			// As with the audit trails, a failed count leaves -1 and the export still runs.
			int count = -1;
			try { count = MockDB.Instance.CountLocks(); }
			catch (Exception ex)
			{
				Log.LogError("LockInfoProvider", "Error getting number of locks to export: {0}", Log.LinePrintException(ex));
			}
			ExportOperation op = ExportOperation.Create(count);
			ThreadPool.QueueUserWorkItem(state => PerformExport(op, exportProvider));
			return op;
		}

		private static void PerformExport(ExportOperation op, LocksExportProviderBase provider)
		{
			ExportResult result = ExportResult.FatalError;
			try
			{
				provider.NotifyExportStarted(op);
				result = ExportResult.Success;
				foreach (ILock lockInfo in MockDB.Instance.GetLocks())
				{
					if (!provider.ProcessExportedItem(op, lockInfo))
					{
						result = ExportResult.Cancel;
						break;
					}
				}
			}
			catch (Exception ex)
			{
				Log.LogError("LockInfoProvider", "Error exporting the locks: {0}", Log.LinePrintException(ex));
				result = ExportResult.Error;
			}
			finally
			{
				provider.NotifyExportFinished(op, result);
			}
		}

		public bool MarkLockInServiceAndEnsureFobsUpdated(ILock lockInfo, IFobInfo routeFob, IFobInfo zoneFob, DateTimeOffset date)
		{
			return MockDB.Instance.MarkLockInServiceAndEnsureFobsUpdated(lockInfo, routeFob, zoneFob, date);
		}
	}
}
