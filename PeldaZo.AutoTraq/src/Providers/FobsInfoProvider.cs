using System;
using System.Collections.Generic;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.DBO;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.AutoTraq.Providers
{
	/// <summary>
	/// The AutoTraq fobs and their settings, kept in step between this station and the remote
	/// database.
	/// </summary>
	internal sealed class FobsInfoProvider
	{
		private static readonly FobsInfoProvider _current = new FobsInfoProvider();
		private readonly object _SYNCH_OBJECT = new object();
		private Dictionary<IComparable, IAutoTraqFob> _fobs = new Dictionary<IComparable, IAutoTraqFob>();

		private FobsInfoProvider()
		{
		}

		public static FobsInfoProvider Current
		{
			get
			{
				return _current;
			}
		}

		/// <summary>
		/// Merges the known fobs with the remote database (the newer side wins), stores the result
		/// in the local database and keeps it.
		/// </summary>
		public void SynchFobs()
		{
			List<IAutoTraqFob> knownFobs;
			lock (_SYNCH_OBJECT)
			{
				knownFobs = new List<IAutoTraqFob>(_fobs.Values);
			}
			IList<ComparableTuple<IAutoTraqFob, IAutoTraqFobSettings>> fobsAndSettings = MockDB.Instance.SyncFobsFromLocalDatabase(knownFobs);
			MockLocalDB.Instance.ResyncFobs(fobsAndSettings);
			var fobs = new Dictionary<IComparable, IAutoTraqFob>();
			foreach (var fobAndSettings in fobsAndSettings)
			{
				fobs[fobAndSettings.Item1.UniqueId] = fobAndSettings.Item1;
			}
			lock (_SYNCH_OBJECT)
			{
				_fobs = fobs;
			}
		}

		public bool HasFob(IFobInfo fob)
		{
			lock (_SYNCH_OBJECT)
			{
				return _fobs.ContainsKey(fob.UniqueId);
			}
		}

		/// <summary>
		/// The fob's settings in force at the given time (the latest record changed before it), or
		/// null.
		/// </summary>
		public IAutoTraqFobSettings GetFobSettings(IAutoTraqFob fob, DateTimeOffset asOf)
		{
			foreach (IAutoTraqFobSettings settings in MockDB.Instance.GetFobSettings(fob))
			{
				if (settings.SettingsChangedDate <= asOf)
				{
					return settings;
				}
			}
			return null;
		}

		/// <summary>
		/// The fobs neither deleted nor carrying a delete record as their latest settings.
		/// </summary>
		public IEnumerable<IFobInfo> GetActiveFobs()
		{
			var fobFactory = (PeldaZo.AutoTraq.DBO.FobFactory)Repository.GetFactory(typeof(PeldaZo.AutoTraq.DBO.FobFactory));
			var activeFobs = new List<IFobInfo>();
			lock (_SYNCH_OBJECT)
			{
				foreach (IAutoTraqFob fob in _fobs.Values)
				{
					if (!fobFactory.IsFobDeleted(fob) && !AutoTraqFobSettingsFactory.IsFobDeleteRecord(fobFactory.GetMostRecentFobSettings(fob)))
					{
						activeFobs.Add(fob);
					}
				}
			}
			return activeFobs;
		}
	}
}
