using System;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.AutoTraq.Providers
{
	/// <summary>
	/// The distributors this station knows (kept in the local database as fobs are read).
	/// </summary>
	internal sealed class DistributorsInfoProvider
	{
		private static readonly DistributorsInfoProvider _current = new DistributorsInfoProvider();

		private DistributorsInfoProvider()
		{
		}

		public static DistributorsInfoProvider Current
		{
			get
			{
				return _current;
			}
		}

		/// <summary>
		/// Stores every locally known distributor in the remote database.
		/// </summary>
		public void SynchDistributors()
		{
			foreach (IDistributor distributor in MockLocalDB.Instance.GetDistributors())
			{
				MockDB.Instance.InsertOrUpdateDistributor(distributor.DistributorID, distributor.Name);
			}
		}

		/// <summary>
		/// Reloads the distributors from the local database; building them through the
		/// DistributorFactory gives the factory their names.
		/// </summary>
		public void Refresh()
		{
			MockLocalDB.Instance.GetDistributors();
		}
	}
}
