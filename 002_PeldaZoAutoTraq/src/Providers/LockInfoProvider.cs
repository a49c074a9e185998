using System;
using PeldaZo.AutoTraq.DBO;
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

		public bool MarkLockInServiceAndEnsureFobsUpdated(ILock lockInfo, IFobInfo routeFob, IFobInfo zoneFob, DateTimeOffset date)
		{
			return MockDB.Instance.MarkLockInServiceAndEnsureFobsUpdated(lockInfo, routeFob, zoneFob, date);
		}
	}
}
