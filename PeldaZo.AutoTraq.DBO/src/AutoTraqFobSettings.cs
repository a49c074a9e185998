/*
 * Holds the desired settings for a fob, plus when they were first and last applied. The settings
 * are the assigned user, the manager, the route, the category, the constraints mode, the access
 * count, the start and stop times, the expiry days and a day-of-week mask. Changing the user,
 * manager, route or category raises the FobSettings.Changed weak event. User.Changed and
 * FobCategory.Changed events from the referenced objects are relayed as FobSettings.Changed with
 * the original arguments inside, and an AutoTraqFob holding these settings relays them again as
 * Fob.Changed. The constructor builds instances, UpdateInternal refreshes them in place, and
 * CompareTo acts as a field-by-field equality test.
 */
using System;
using System.Collections.Generic;
using MELNERA.Events;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// This is the settings that are to be applied to physical fob. The settings (AutoTraqFobSettings) merely represent what we want
    /// the fob to be--they are Fob Properties (whether AT-3 or standard). The settings in the object are valid even if there is no AutoTraq
    /// fob object in the database.
    /// This is an internal type as nobody except this DLL should ever be able to create it.
    /// </summary>
    internal class AutoTraqFobSettings : DBObject, IAutoTraqFobSettings, IWeakEventSource, IWeakEventTarget
    {
        /// <summary>
        /// Must exist before any property setter runs, because the change-tracking setters raise
        /// events through it.
        /// </summary>
        private readonly WeakEventSourceImpl _weakEvtSrc;
        private AutoTraqFobSettingsFactory _factory;
        private Action<int, string> _logger;
        private IUser _managedByUser;
        private IUser _assignedUser;
        private int _routeNumber;
        private IFobCategory _category;
        /// <summary>
        /// Bits 0 to 6 mark the valid days, indexed by DayOfWeek (Sunday = 0 through Saturday = 6).
        /// Bit 7 (0x80), when set, means the settings are disabled.
        /// </summary>
        private byte _validDOW;
        /// <summary>
        /// Mirrors bit 7 of _validDOW (true when it is clear). Both the ValidDOW setter and the
        /// IsEnabled setter keep it in step.
        /// </summary>
        private bool _isEnabled;

        /// <summary>
        /// This is the base event arguments for the firing of our FobSettings.Changed weak event.
        /// We basically double up so that we can distinguish between raw events and ours.
        /// </summary>
        private class WeakEventSourceImpl : WeakEventSource
        {
            public WeakEventSourceImpl(Action<int, string> logger)
                : base(new[] { "FobSettings.Changed" }, logger)
            {
            }

            public void InvokeChangedEvent(WeakEventArgs args)
            {
                InvokeListenersForWeakEvent(0, args);
            }
        }

        /// <param name="startTime">Start time is UTC</param>
        /// <param name="stopTime">Stop time is UTC</param>
        protected internal AutoTraqFobSettings(IComparable uniqueID, DateTimeOffset changeDate, IUser foboperator, IUser fobmanager,
            int route, IFobCategory category, IFobConstraintsMode constraintsMode, int accesses, int startTime, int stopTime, int daysToExpiration, byte validDOW,
            AutoTraqFobSettingsFactory factory, Guid dbInstanceID, Action<int, string> logger)
            : base(uniqueID)
        {
            // Checked first, so a null factory fails before any field or event source is set up.
            if (factory == null)
            {
                throw new ArgumentNullException("factory", "The factory must not be null");
            }

            _logger = logger;
            // Created before the property assignments below, because setters such as ManagedBy
            // call InvokeFobSettingsChanged, which would otherwise dereference a null _weakEvtSrc.
            // Events raised during construction find no listeners yet.
            _weakEvtSrc = new WeakEventSourceImpl(_logger);
            // For example, a unique ID whose ToString gives "42" yields "AutoTraqFobSettings(42)".
            TargetFriendlyID = "AutoTraqFobSettings(" + uniqueID.ToString() + ")";
            _factory = factory;
            SettingsChangedDate = changeDate;
            ManagedBy = fobmanager;
            AssignedUser = foboperator;
            RouteNumber = route;
            Category = category;
            ConstraintsMode = constraintsMode;
            AccessesAllowed = accesses;
            StartTime = startTime;
            StopTime = stopTime;
            DaysUntilExpiration = daysToExpiration;
            // MinValue marks settings that were never applied, which is exactly what Applied
            // tests.
            DateWhenFirstApplied = DateTimeOffset.MinValue;
            DateWhenLastApplied = DateTimeOffset.MinValue;
            ValidDOW = validDOW;
            DBInstanceID = dbInstanceID;
        }

        /// <summary>
        /// Gets the instance of Fob Baseline system that the data exists in.
        /// </summary>
        public Guid DBInstanceID
        {
            get;
            private set;
        }

        public IUser ManagedBy
        {
            get
            {
                return _managedByUser;
            }

            private set
            {
                // On interface-typed operands, != is a reference comparison, so reassigning the
                // same user does nothing. Otherwise the User.Changed subscription moves from the
                // old user to the new one, and then FobSettings.Changed is raised.
                if (_managedByUser != value)
                {
                    Helper.TryDetachEvent(_managedByUser, "User.Changed", this);
                    _managedByUser = value;
                    Helper.TryAttachEvent(value, "User.Changed", this);
                    InvokeFobSettingsChanged();
                }
            }
        }

        public IUser AssignedUser
        {
            get
            {
                return _assignedUser;
            }

            private set
            {
                // Follows the same subscribe-then-notify pattern as ManagedBy.
                if (_assignedUser != value)
                {
                    Helper.TryDetachEvent(_assignedUser, "User.Changed", this);
                    _assignedUser = value;
                    Helper.TryAttachEvent(value, "User.Changed", this);
                    InvokeFobSettingsChanged();
                }
            }
        }

        public int RouteNumber
        {
            get
            {
                return _routeNumber;
            }

            private set
            {
                // A plain int comparison, so reassigning the current route raises no event.
                if (value != _routeNumber)
                {
                    _routeNumber = value;
                    InvokeFobSettingsChanged();
                }
            }
        }

        public IFobCategory Category
        {
            get
            {
                return _category;
            }

            private set
            {
                // Moves the FobCategory.Changed subscription to the new category before raising
                // FobSettings.Changed.
                if (_category != value)
                {
                    Helper.TryDetachEvent(_category, "FobCategory.Changed", this);
                    _category = value;
                    Helper.TryAttachEvent(value, "FobCategory.Changed", this);
                    InvokeFobSettingsChanged();
                }
            }
        }

        /// <summary>
        /// This is the last time the settings were modified.
        /// </summary>
        public DateTimeOffset SettingsChangedDate
        {
            get;
            private set;
        }

        /// <summary>
        /// Whether the fob setting was ever applied to a fob
        /// </summary>
        public bool Applied
        {
            get
            {
                // A settings object fresh from the constructor reports false until
                // DateWhenFirstApplied is set through its internal setter.
                return DateWhenFirstApplied != DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// The first time a fob was updated using these settings
        /// </summary>
        public DateTimeOffset DateWhenFirstApplied
        {
            get;
            internal set;
        }

        /// <summary>
        /// The last time a fob was updated from these settings
        /// </summary>
        public DateTimeOffset DateWhenLastApplied
        {
            get;
            internal set;
        }

        /// <summary>
        /// Updates this instance from the provided values.
        /// </summary>
        internal void UpdateInternal(DateTimeOffset settingsModifiedDate, IUser foboperator, IUser fobmanager,
            int route, IFobCategory category, IFobConstraintsMode constraintsMode, int accesses, int startTime, int stopTime, int daysToExpiration,
            byte validDaysOfWeekMask)
        {
            // AssignedUser, ManagedBy, RouteNumber and Category each raise FobSettings.Changed
            // when the new value differs, so one call can raise up to four events.
            // SettingsChangedDate and the application dates raise nothing.
            SettingsChangedDate = settingsModifiedDate;
            AssignedUser = foboperator;
            ManagedBy = fobmanager;
            RouteNumber = route;
            Category = category;

            // None of these assignments raises an event. If only these values differ, no
            // FobSettings.Changed is raised at all.
            ConstraintsMode = constraintsMode;
            AccessesAllowed = accesses;
            StartTime = startTime;
            StopTime = stopTime;
            DaysUntilExpiration = daysToExpiration;
            ValidDOW = validDaysOfWeekMask;
        }

        #region IFobProperties

        public IFobConstraintsMode ConstraintsMode
        {
            get;
            private set;
        }
        public int AccessesAllowed
        {
            get;
            private set;
        }
        public int StartTime
        {
            get;
            private set;
        }
        public int StopTime
        {
            get;
            private set;
        }
        public int DaysUntilExpiration
        {
            get;
            private set;
        }

        public byte ValidDOW
        {
            get
            {
                return _validDOW;
            }
            private set
            {
                // Setting the mask also derives the enabled state from bit 7. For example, 0x3E
                // (Monday to Friday) gives enabled, while 0xBE (the same days plus 0x80) gives
                // disabled.
                _validDOW = value;
                _isEnabled = (value & 128) == 0;
            }
        }

        public bool IsValid(DayOfWeek day)
        {
            // Shifts 1 left by the DayOfWeek value. Monday is 1, so with mask 0x3E the test is
            // 0x3E & 0x02, which is non-zero, so Monday is valid. Bit 7 is never tested, so
            // disabled settings still report their days.
            return (ValidDOW & (1 << (int)day)) != 0;
        }

        private void ToggleValid(DayOfWeek day, bool isValid)
        {
            // Only bits 0 to 6 can change here, so routing through the ValidDOW setter recomputes
            // _isEnabled to the value it already had.
            byte dayMask = (byte)(1 << (int)day);
            if (isValid)
            {
                ValidDOW |= dayMask;
            }
            else
            {
                ValidDOW &= (byte)(~dayMask);
            }
        }

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            private set
            {
                _isEnabled = value;

                // don't use the property setter. we want to keep the validity of the days
                if (_isEnabled)
                {
                    // Clearing 0x80 marks the settings enabled while keeping the day bits, so 0xBE
                    // becomes 0x3E. No FobSettings.Changed is raised.
                    _validDOW &= 0x7F;
                }
                else
                {
                    _validDOW |= 0x80;
                }
            }
        }

        #endregion

        public override bool Equals(object obj)
        {
            // Any IComparable argument goes to CompareTo, which returns 1 (so false here) for
            // anything that is not a settings object. Objects that are not IComparable fall back
            // to DBObject.Equals.
            if (obj is IComparable)
            {
                return CompareTo(obj) == 0;
            }
            return base.Equals(obj);
        }

        public int CompareTo(object obj)
        {
            // Returns 0 for the same reference or for a settings object that matches on every
            // checked field, and 1 otherwise. It never returns a negative value, so it expresses
            // equality rather than an ordering.
            if (object.ReferenceEquals(this, obj))
            {
                return 0;
            }

            IAutoTraqFobSettings other = obj as IAutoTraqFobSettings;
            // Null, or any object that does not implement IAutoTraqFobSettings, compares as
            // different.
            if (other == null)
            {
                return 1;
            }

            // The unique IDs pass when both are null, or when the other's ID compares equal to
            // this one's.
            if ((other.UniqueId == null && UniqueId != null) || (other.UniqueId != null && other.UniqueId.CompareTo(UniqueId) != 0))
            {
                return 1;
            }

            int accesses = other.AccessesAllowed;
            if (accesses.CompareTo(AccessesAllowed) != 0)
            {
                return 1;
            }

            int days = other.DaysUntilExpiration;
            if (days.CompareTo(DaysUntilExpiration) != 0)
            {
                return 1;
            }

            if (other.IsEnabled != IsEnabled)
            {
                return 1;
            }
            if (other.StartTime != StartTime)
            {
                return 1;
            }
            if (other.StopTime != StopTime)
            {
                return 1;
            }

            // A constraints mode present on one side but missing on the other counts as a
            // difference. When both are present, only their ConstraintsModeID values are compared.
            if (other.ConstraintsMode == null && ConstraintsMode != null)
            {
                return 1;
            }
            if (other.ConstraintsMode != null && ConstraintsMode == null)
            {
                return 1;
            }

            if (other.ConstraintsMode != null)
            {
                int modeID = other.ConstraintsMode.ConstraintsModeID;
                if (modeID.CompareTo(ConstraintsMode.ConstraintsModeID) != 0)
                {
                    return 1;
                }
            }

            // For this class and its subclasses, such as the delete record, the raw mask is
            // compared, including bit 7. Other implementations are checked day by day through
            // IsValid, since enablement was already compared above.
            if (other is AutoTraqFobSettings)
            {
                if (((AutoTraqFobSettings)other)._validDOW != this._validDOW)
                {
                    return 1;
                }
            }
            else
            {
                if (other.IsValid(DayOfWeek.Sunday) != IsValid(DayOfWeek.Sunday) ||
                    other.IsValid(DayOfWeek.Monday) != IsValid(DayOfWeek.Monday) ||
                    other.IsValid(DayOfWeek.Tuesday) != IsValid(DayOfWeek.Tuesday) ||
                    other.IsValid(DayOfWeek.Wednesday) != IsValid(DayOfWeek.Wednesday) ||
                    other.IsValid(DayOfWeek.Thursday) != IsValid(DayOfWeek.Thursday) ||
                    other.IsValid(DayOfWeek.Friday) != IsValid(DayOfWeek.Friday) ||
                    other.IsValid(DayOfWeek.Saturday) != IsValid(DayOfWeek.Saturday))
                {
                    return 1;
                }
            }

            if (other.Applied != Applied)
            {
                return 1;
            }

            if (other.DateWhenFirstApplied != DateWhenFirstApplied)
            {
                return 1;
            }

            if (other.DateWhenLastApplied != DateWhenLastApplied)
            {
                return 1;
            }

            // A null on the other side matches only a null here; otherwise the other side's Equals
            // decides. The same rule applies to Category and ManagedBy below.
            if (other.AssignedUser == null && AssignedUser != null || other.AssignedUser != null && !other.AssignedUser.Equals(AssignedUser))
            {
                return 1;
            }

            if (other.Category == null && Category != null || other.Category != null && !other.Category.Equals(Category))
            {
                return 1;
            }

            if (other.ManagedBy == null && ManagedBy != null || other.ManagedBy != null && !other.ManagedBy.Equals(ManagedBy))
            {
                return 1;
            }

            if (!other.RouteNumber.Equals(RouteNumber))
            {
                return 1;
            }

            if (other.SettingsChangedDate != SettingsChangedDate)
            {
                return 1;
            }

            return 0;
        }

        #region IWeakEventSource and related members

        internal void InvokeFobSettingsChanged(WeakEventArgs originalEventArgs)
        {
            // Wraps the triggering args, from a user or the category, as the inner args of this
            // object's own FobSettings.Changed.
            _weakEvtSrc.InvokeChangedEvent(new WeakEventArgs(this, "FobSettings.Changed", originalEventArgs));
        }

        internal void InvokeFobSettingsChanged()
        {
            _weakEvtSrc.InvokeChangedEvent(new WeakEventArgs(this, "FobSettings.Changed"));
        }

        public IEnumerable<string> EnumerateWeakEvents()
        {
            return _weakEvtSrc.EnumerateWeakEvents();
        }

        public void AttachEvent(string eventName, IWeakEventTarget target)
        {
            _weakEvtSrc.AttachEvent(eventName, target);
        }

        public void DetachEvent(string eventName, IWeakEventTarget target)
        {
            _weakEvtSrc.DetachEvent(eventName, target);
        }

        public AutoTraqFobSettingsFactory GetFactory()
        {
            return _factory;
        }
        public IComparable TargetFriendlyID
        {
            get;
            private set;
        }

        public void WeakEventNotification(IWeakEventSource weakSource, string eventName, WeakEventArgs args)
        {
            // code to bounce events
            switch (eventName)
            {
                // The event may come from either the assigned user or the managing user, and both
                // are relayed in the same way.
                case "User.Changed":
                    InvokeFobSettingsChanged(args);
                    break;

                // Received through the subscription made in the Category setter.
                case "FobCategory.Changed":
                    InvokeFobSettingsChanged(args);
                    break;

                default:
                    break;
            }
        }

        #endregion

    }
}
