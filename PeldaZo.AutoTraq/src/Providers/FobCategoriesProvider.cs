using System;
using System.Collections.Generic;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.DBO;

namespace PeldaZo.AutoTraq.Providers
{
	/// <summary>
	/// The fob categories: loaded from the remote database when its categories checksum changes
	/// (and kept in the local database), else from the local database.
	/// </summary>
	internal sealed class FobCategoriesProvider
	{
		private static readonly FobCategoriesProvider _current = new FobCategoriesProvider();
		private readonly object _SYNCH_OBJECT = new object();
		private IList<IFobCategory> _categories = null;
		private ComparableTuple<int, int> _syncedCRC = null;

		private FobCategoriesProvider()
		{
		}

		public static FobCategoriesProvider Current
		{
			get
			{
				return _current;
			}
		}

		/// <summary>
		/// Reloads the categories from the remote database, and stores them locally, when the remote
		/// categories checksum differs from the one of the last load.
		/// </summary>
		public void EnsureCachedFobCategoriesInSyncWithDatabase()
		{
			ComparableTuple<int, int> crc = MockDB.Instance.GetFobCategoriesCRCFromDatabase();
			lock (_SYNCH_OBJECT)
			{
				if (crc.Equals(_syncedCRC))
				{
					return;
				}
			}
			IList<IFobCategory> categories = MockDB.Instance.GetFobCategories();
			MockLocalDB.Instance.ResyncFobCategories(categories);
			lock (_SYNCH_OBJECT)
			{
				_categories = categories;
				_syncedCRC = crc;
			}
		}

		public IFobCategory GetCategory(int categoryID)
		{
			foreach (IFobCategory category in GetCategories())
			{
				if (category.CategoryID.CompareTo(categoryID) == 0)
				{
					return category;
				}
			}
			return null;
		}

		public IEnumerable<IFobCategory> EnumerateCategories(bool includeDeleted)
		{
			var categories = new List<IFobCategory>();
			foreach (IFobCategory category in GetCategories())
			{
				if (includeDeleted || !((FobCategory)category).Deleted)
				{
					categories.Add(category);
				}
			}
			return categories;
		}

		private IList<IFobCategory> GetCategories()
		{
			lock (_SYNCH_OBJECT)
			{
				if (_categories == null)
				{
					_categories = MockLocalDB.Instance.GetFobCategories();
				}
				return _categories;
			}
		}
	}
}
