using System;
using System.Collections.Generic;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.DBO.HelperTypes;
using PeldaZo.DBO;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.Providers
{
	/// <summary>
	/// The users of the remote database, cached by ID and reloaded when the database's users
	/// checksum changes, and the user signed in at this station (none: the program has no sign-in).
	/// </summary>
	internal sealed class UsersInfoProvider
	{
		private static readonly UsersInfoProvider _current = new UsersInfoProvider();
		private readonly object _SYNCH_OBJECT = new object();
		private Dictionary<IComparable, IUser> _users = new Dictionary<IComparable, IUser>();
		private ComparableTuple<int, int> _syncedCRC = null;

		private UsersInfoProvider()
		{
		}

		public static UsersInfoProvider Current
		{
			get
			{
				return _current;
			}
		}

		public IUser AuthenticatedUser { get; private set; }

		/// <summary>
		/// Reloads all users (deleted ones included) when the remote users checksum differs from
		/// the one of the last load.
		/// </summary>
		public void EnsureCachedUsersInSyncWithDatabase()
		{
			ComparableTuple<int, int> crc = MockDB.Instance.GetUsersCRCFromDatabase();
			lock (_SYNCH_OBJECT)
			{
				if (crc.Equals(_syncedCRC))
				{
					return;
				}
			}
			var users = new Dictionary<IComparable, IUser>();
			foreach (IUser user in MockDB.Instance.GetUsers(true))
			{
				users[user.UserID] = user;
			}
			lock (_SYNCH_OBJECT)
			{
				_users = users;
				_syncedCRC = crc;
			}
		}

		/// <summary>
		/// Records the time the remote database last saw the signed-in user.
		/// </summary>
		public void UpdateLastSeen(DateTimeOffset lastSeen)
		{
			IUser user = this.AuthenticatedUser;
			if (user != null)
			{
				((PeldaZo.AutoTraq.DBO.UserFactory)Repository.GetFactory(typeof(PeldaZo.AutoTraq.DBO.UserFactory))).UpdateLastSeen(user, lastSeen);
			}
		}

		public IUser GetUserOrStub(IComparable userID)
		{
			return GetCachedUser(userID) ?? (userID == null ? null : new UserStub(userID));
		}

		public IUser GetUserOrStub(IComparable userID, string fullName)
		{
			return GetCachedUser(userID) ?? (userID == null ? null : new UserStub(userID, fullName));
		}

		public IUser GetUserOrStub(IComparable userID, string firstName, string lastName)
		{
			return GetCachedUser(userID) ?? (userID == null ? null : new UserStub(userID, firstName, lastName));
		}

		private IUser GetCachedUser(IComparable userID)
		{
			IUser user = null;
			if (userID != null)
			{
				lock (_SYNCH_OBJECT)
				{
					_users.TryGetValue(userID, out user);
				}
			}
			return user;
		}
	}
}
