/*
 * Creates and updates users through one shared factory instance, stamping their timing information
 * with times from a TimeProvider that is fetched lazily from the factory Repository. Every
 * creation path ends in FactoryCreateUser, which picks GlobalAdminUser, LocalAdminUser,
 * SupervisorUser or a plain User from the UserType. Overloads without timing info build it from
 * the current local time. The update methods change only User instances, and those that return a
 * user hand back the argument either way. Most also record when the change happened, taking the
 * time from the caller or from the TimeProvider.
 */
namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using System.Collections.Generic;
    using PeldaZo.DBO.Factories;
    using PeldaZo.DBO.Time;
    using PeldaZo.DBO.Users;

    public class UserFactory : PeldaZo.DBO.Users.UserFactory
    {
        private static UserFactory _instance = new UserFactory();

        protected UserFactory() {}


        public static UserFactory Instance
        {
            get { return _instance; }
        }

        public Guid DBInstanceID
        {
            get
            {
                return DatabaseInstanceIDProvider.Current.GetID();
            }
        }

        public Action<int, string> Logger { get; set; }



        /// <summary>
        /// Set only after a non-null provider is found, so a failed lookup is retried on the next
        /// access.
        /// </summary>
        private bool _factoriesInitialized = false;
        private TimeProvider _timeProvider;

        /// <summary>
        /// Looks up the TimeProvider once and throws FactoryNotConfiguredException when the
        /// Repository returns null.
        /// </summary>
        private void EnsureInitializeFactories()
        {
            if (_factoriesInitialized==false)
            {
                _timeProvider = (TimeProvider) Repository.GetFactory(typeof (TimeProvider));

                if (_timeProvider == null)
                    throw new PeldaZo.DBO.FactoryNotConfiguredException("The time provider was not configured by the " +
                                                            "application, or it was not of the correct type (required type is PeldaZo.DBO.Time.TimeProvider)",
                                                            typeof (TimeProvider));

                _factoriesInitialized = true;
            }
        }

        /// <summary>
        /// Every access goes through EnsureInitializeFactories, so a missing provider surfaces at
        /// the first use of any method that needs the current time.
        /// </summary>
        protected TimeProvider TimeProvider
        {
            get
            {
                EnsureInitializeFactories();
                return _timeProvider;
            }
        }


        /// <summary>
        /// Builds an Operator with caller-supplied timing. Email and phone are passed on in that
        /// order, and FactoryCreateUser hands them to constructors that take phone before email.
        /// </summary>
        public virtual IUser CreateUser(IComparable userID, string firstName, string lastName, IPhysicalAddress address,
                                        string email, string phone, UserTimingInfo uti)
        {
            return FactoryCreateUser(userID, firstName, lastName, address, email, phone, UserType.Operator, uti, false);
        }

        /// <summary>
        /// Uses the current local time for both of the first two timing values and
        /// DateTimeOffset.MinValue for the last two, then delegates to the timing overload.
        /// </summary>
        public override IUser CreateUser(IComparable userID, string firstName, string lastName, IPhysicalAddress address,
                                         string email, string phone)
        {
            DateTimeOffset now = TimeProvider.GetLocalTime();
            UserTimingInfo uti = new UserTimingInfo(now, now, DateTimeOffset.MinValue, DateTimeOffset.MinValue);
            return CreateUser(userID, firstName, lastName, address, email, phone, uti);
        }


        /// <summary>
        /// Operator without email or phone; both are passed as null.
        /// </summary>
        public virtual IUser CreateUser(IComparable userID, string firstName, string lastName, IPhysicalAddress address,
                                        UserTimingInfo uti)
        {
            return FactoryCreateUser(userID, firstName, lastName, address, null, null, UserType.Operator, uti, false);
        }

        public override IUser CreateUser(IComparable userID, string firstName, string lastName, IPhysicalAddress address)
        {
            DateTimeOffset now = TimeProvider.GetLocalTime();
            UserTimingInfo uti = new UserTimingInfo(now, now, DateTimeOffset.MinValue, DateTimeOffset.MinValue);
            return CreateUser(userID, firstName, lastName, address, null, null, uti);
        }

        /// <summary>
        /// Creates an Operator carrying only the ID, with names, address, email and phone all null;
        /// timing is stamped as in the other overloads without timing info.
        /// </summary>
        public override IUser CreateUser(IComparable userID)
        {
            DateTimeOffset now = TimeProvider.GetLocalTime();
            UserTimingInfo uti = new UserTimingInfo(now, now, DateTimeOffset.MinValue, DateTimeOffset.MinValue);
            return FactoryCreateUser(userID, null, null, null, null, null, UserType.Operator, uti, false);
        }


        /// <summary>
        /// Stamps the last-updated time with the provider's local time before applying the new
        /// details; a non-User is returned unchanged.
        /// </summary>
        public override IUser UpdateUser(IUser user, string firstName, string lastName, IPhysicalAddress address, string email, string phone)
        {
            if(user is User)
            {
                ((User) user).TimingInfo = UserTimingInfo.ChangeLastUpdated(((User)user).TimingInfo, TimeProvider.GetLocalTime());
                ((User)user).UpdateInformation(firstName, lastName, address, email, phone);
            }
            return user;
        }

        /// <summary>
        /// Replaces the whole timing record with the caller's value instead of stamping a single
        /// field.
        /// </summary>
        public virtual IUser UpdateUser(IUser user, string firstName, string lastName, IPhysicalAddress address, string email, string phone,
            UserTimingInfo uti)
        {
            if(user is User)
            {
                ((User)user).TimingInfo = uti;
                ((User)user).UpdateInformation(firstName, lastName, address, email, phone);
            }
            return user;
        }


        /// <summary>
        /// Records the privilege-change time from the provider, then sets the new privileges.
        /// </summary>
        public override IUser UpdateUserPrivileges(IUser user, Privilege newPrivileges)
        {
            if (user is User)
            {
                ((User)user).TimingInfo = UserTimingInfo.ChangeLastPrivilegesUpdated(((User)user).TimingInfo, TimeProvider.GetLocalTime());
                ((User) user).Privileges = newPrivileges;
            }
            return user;
        }

        /// <summary>
        /// Same update as the overload above, but it takes the change time from the caller.
        /// </summary>
        public virtual IUser UpdateUserPrivileges(IUser user, Privilege newPrivileges, DateTimeOffset timeWhenUpdatedPrivileges)
        {
            if(user is User)
            {
                ((User) user).Privileges = newPrivileges;
                ((User)user).TimingInfo = UserTimingInfo.ChangeLastPrivilegesUpdated(((User)user).TimingInfo, timeWhenUpdatedPrivileges);
            }
            return user;
        }

        /// <summary>
        /// Changing the allowed fob categories also stamps the privileges-updated time, since both
        /// go through ChangeLastPrivilegesUpdated.
        /// </summary>
        public virtual IUser UpdateUserFobCategories(IUser user, IEnumerable<IFobCategory> categoriesAllowed)
        {
            if(user is User)
            {
                ((User) user).FobCategories = categoriesAllowed;
                ((User)user).TimingInfo = UserTimingInfo.ChangeLastPrivilegesUpdated(((User)user).TimingInfo, TimeProvider.GetLocalTime());
            }
            return user;
        }

        public virtual IUser UpdateUserFobCategories(IUser user, IEnumerable<IFobCategory> categoriesAllowed, DateTimeOffset timeWhenUpdated)
        {
            if(user is User)
            {
                ((User) user).FobCategories = categoriesAllowed;
                ((User) user).TimingInfo = UserTimingInfo.ChangeLastPrivilegesUpdated(((User)user).TimingInfo, timeWhenUpdated);
            }
            return user;
        }


        /// <summary>
        /// False for objects that are not User.
        /// </summary>
        public virtual bool HasPrivilegesSet(IUser user)
        {
            return user is User && ((User) user).HasPrivileges;
        }

        public virtual void UpdateLastSeen(IUser user, DateTimeOffset lastSeen)
        {
            if(user is User)
            {
                User u = (User) user;
                u.TimingInfo = UserTimingInfo.ChangeLastSeen(u.TimingInfo, lastSeen);
            }
        }

        /// <summary>
        /// Any time other than DateTimeOffset.MinValue marks the user deleted, while MinValue
        /// clears the flag, so the same method also undeletes.
        /// </summary>
        public virtual IUser MarkUserDeleted(IUser user, DateTimeOffset timeDeleted)
        {
            if (user is User)
            {
                ((User)user).Deleted = timeDeleted != DateTimeOffset.MinValue;
            }
            return user;
        }

        public virtual bool IsUserDeleted(IUser user)
        {
            return user is User && ((User) user).Deleted;
        }


        #region "Create specified user types"
        /// <summary>
        /// Each typed creator casts the FactoryCreateUser result to the matching interface; the
        /// cast holds only while the chosen subclass implements that interface.
        /// </summary>
        public IGlobalAdminUser CreateGlobalAdmin(IComparable userID, string firstName, string lastName, IPhysicalAddress address, string email, string phone, UserTimingInfo uti)
        {
            return (IGlobalAdminUser) FactoryCreateUser(userID, firstName, lastName, address, email, phone, UserType.GlobalAdmin, uti, false);
        }
        public ILocalAdminUser CreateLocalAdmin(IComparable userID, string firstName, string lastName, IPhysicalAddress address, string email, string phone, UserTimingInfo uti)
        {
            return (ILocalAdminUser) FactoryCreateUser(userID, firstName, lastName, address, email, phone, UserType.LocalAdmin, uti, false);
        }
        public ISupervisorUser CreateSupervisor(IComparable userID, string firstName, string lastName, IPhysicalAddress address, string email, string phone, UserTimingInfo uti)
        {
            return (ISupervisorUser) FactoryCreateUser(userID, firstName, lastName, address, email, phone, UserType.Supervisor, uti, false);
        }
        #endregion

        /// <summary>
        /// UserType values are compared by reference, so only the exact static instances select an
        /// admin or supervisor class, and anything else, including null, yields a plain User.
        /// GlobalAdminUser is the one constructor not given the database instance ID. Every caller
        /// here passes false for wasdeleted, so new users start undeleted.
        /// </summary>
        private IUser FactoryCreateUser(IComparable userID, string firstName, string lastName, IPhysicalAddress address,
                                        string email, string phone, UserType userType, UserTimingInfo uti, bool wasdeleted)
        {
            if (ReferenceEquals(userType, UserType.GlobalAdmin))
                return new GlobalAdminUser(userID, firstName, lastName, address, phone, email, wasdeleted, uti, this, Logger);
            if (ReferenceEquals(userType, UserType.LocalAdmin))
                return new LocalAdminUser(userID, firstName, lastName, address, phone, email, wasdeleted, uti, this, DBInstanceID, Logger);
            if (ReferenceEquals(userType, UserType.Supervisor))
                return new SupervisorUser(userID, firstName, lastName, address, phone, email, wasdeleted, uti, this, DBInstanceID, Logger);

            return new User(userID, firstName, lastName, address, phone, email, wasdeleted, uti, this, DBInstanceID, Logger);
        }
    }
}
