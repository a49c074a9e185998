/*
 * Implements the settings factory as a process-wide singleton that caches the settings objects it
 * hands out, keyed by unique ID and held through weak references so the garbage collector can
 * still reclaim them. Each byte-mask create call looks in the cache first. On a live hit it
 * updates that object in place and returns it, so callers asking for the same ID share one
 * instance. On a miss it prunes dead entries at most once every five minutes, builds a new object
 * stamped with a database instance ID, and caches it. The list-of-days and copy overloads reduce
 * to the byte-mask form, and the mark-applied methods write dates directly onto the object passed
 * in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
    #region Class

    public class DefaultAutoTraqFobSettingsFactory : AutoTraqFobSettingsFactory
    {
        #region Constructor

        /// <summary>
        /// The singleton is created eagerly during type initialization; the protected constructor
        /// still allows subclasses.
        /// </summary>
        static private DefaultAutoTraqFobSettingsFactory _instance = new DefaultAutoTraqFobSettingsFactory();

        protected DefaultAutoTraqFobSettingsFactory()
        {
        }

        static public DefaultAutoTraqFobSettingsFactory Instance
        {
            get
            {
                return _instance;
            }
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Optional log sink; every call site checks it for null, so leaving it unset silences
        /// logging. It is also handed to each object created here.
        /// </summary>
        public Action<int, string> Logger { get; set; }

        #endregion

        #region Private members

        /// <summary>
        /// Entries are stored under the created object's UniqueId and looked up by the uniqueID
        /// argument. A WeakReference does not keep its target alive, so an entry can go dead at any
        /// moment.
        /// </summary>
        private Dictionary<IComparable, WeakReference> _cachedSettings = new Dictionary<IComparable, WeakReference>();
        /// <summary>
        /// Starting at MinValue makes the first PruneCache(false) call always prune, because the
        /// elapsed time is far above five minutes.
        /// </summary>
        private DateTimeOffset _lastPrune = DateTimeOffset.MinValue;

        #endregion

        #region Private methods

        /// <summary>
        /// Gets the settings from the cache, if found in the cache.
        /// </summary>
        /// <param name="uniqueID"></param>
        /// <returns></returns>
        private IAutoTraqFobSettings GetFromCache(IComparable uniqueID)
        {
            // Stays null on a miss or a dead entry, which tells the caller to build a new object.
            IAutoTraqFobSettings settings = null;

            if (_cachedSettings.ContainsKey(uniqueID))
            {
                WeakReference wr = _cachedSettings[uniqueID];
                // An entry only counts as a hit while its reference still points at a live object.
                if (wr != null && wr.IsAlive && wr.Target != null)
                {
                    settings = (IAutoTraqFobSettings)wr.Target;
                    if (Logger != null)
                        Logger.Invoke((int)SeverityType.Debug, "DefaultAutoTraqFobSettingsFactory: Fob settings found in cache.. returned that instance.");
                }
                else
                {
                    // Dropping the dead key here matters because the caller then calls
                    // Dictionary.Add with the same ID, and Add would throw if the key were still
                    // present.
                    _cachedSettings.Remove(uniqueID);
                }
            }

            return settings;
        }

        /// <summary>
        /// This prunes the cache. Since the cache is weak references, most old references are no longer valid.
        /// </summary>
        /// <param name="forcePrune"></param>
        private void PruneCache(bool forcePrune)
        {
            // The prune is time-gated: a call 3 minutes after the last prune does nothing, while
            // one 6 minutes after scans the cache; forcePrune skips the check.
            if (forcePrune || (DateTimeOffset.Now - _lastPrune).TotalMinutes > 5)
            {
                //Find any links to weak references that have had their targets garbage collected (ie no longer accessible)
                List<IComparable> removals = new List<IComparable>();

                // Keys are collected first and removed afterwards, because removing from a
                // Dictionary while enumerating its Keys throws.
                foreach(IComparable id in _cachedSettings.Keys)
                {
                    if( _cachedSettings[id] == null || _cachedSettings[id].IsAlive == false || _cachedSettings[id].Target == null)
                    {
                       removals.Add( id );
                    }
                }

                //Log
                if (Logger != null)
                    Logger.Invoke((int)SeverityType.Debug, 
                        string.Format( "DefaultAutoTraqFobSettingsFactory: Prunning cache.. found {0} cached settings that were pruned", removals.Count));

                //Remove now
                foreach (IComparable id in removals)
                    _cachedSettings.Remove(id);

                //reset last prune time
                _lastPrune = DateTimeOffset.Now;
            }
        }

        #endregion
        
        #region Interface methods

        /// <summary>
        /// Uses the same cache logic as CreateFobSettings. On a hit, the cached object is returned
        /// whatever its concrete type, and it is only updated when it is an AutoTraqFobSettings.
        /// </summary>
        public override IAutoTraqFobSettings CreateFobDeleteRecord(IComparable uniqueID, IAutoTraqFob fob, DateTimeOffset dateFobDeleted, IUser foboperator, IUser fobmanager, int route, IFobCategory category, IFobConstraintsMode constraintsMode, int accesses, int startTime, int stopTime, int daysToExpiration, byte validDaysOfWeekMask)
        {
            // The fob is used only for this log text and for its database instance ID; its
            // KeyIndex is logged as 0 when the fob is null.
            if (Logger != null)
                Logger.Invoke((int)SeverityType.Debug, 
                    string.Format("DefaultAutoTraqFobSettingsFactory: CreateFobDeleteRrecord(for settings #{0}, for fob {1}-{2})", 
                    uniqueID, fob, fob != null ? fob.KeyIndex : 0));

            IAutoTraqFobSettings result = GetFromCache(uniqueID);

            if (result == null)
            {
                //No such fob in cache, build a new one
                PruneCache(false);

                // Defaults to the global provider's ID, but a fob that implements
                // IDBInstanceObject overrides it, so the record carries the fob's own database
                // instance.
                Guid dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();
                if (fob is IDBInstanceObject)
                    dbInstanceID = ((IDBInstanceObject)fob).DBInstanceID;

                result = new AutoTraqFobDeleteRecord(uniqueID, dateFobDeleted, foboperator,
                        fobmanager, route, category, constraintsMode, accesses, startTime, stopTime, daysToExpiration,
                        validDaysOfWeekMask, this, dbInstanceID, Logger);

                // The cache holds the record only weakly, so the caller's reference is what keeps
                // it alive and reusable.
                _cachedSettings.Add(result.UniqueId, new WeakReference(result));
            }
            else
            {
                //this should update the cached entry (which didn't get garbage collected!)
                if (result is AutoTraqFobSettings)
                {
                    ((AutoTraqFobSettings)result).UpdateInternal(dateFobDeleted, foboperator,
                            fobmanager, route, category, constraintsMode, accesses, startTime, stopTime, daysToExpiration,
                            validDaysOfWeekMask);
                }
            }

            return result;
        }

        /// <summary>
        /// This byte-mask overload is where the other CreateFobSettings overloads end up.
        /// </summary>
        public override IAutoTraqFobSettings CreateFobSettings(IComparable uniqueID, IAutoTraqFob fob, DateTimeOffset settingsModifiedDate, IUser foboperator, IUser fobmanager, int route, IFobCategory category, IFobConstraintsMode constraintsMode, int accesses, int startTime, int stopTime, int daysToExpiration, byte validDaysOfWeekMask)
        {
            if (Logger != null)
                Logger.Invoke((int)SeverityType.Debug, 
                    string.Format("DefaultAutoTraqFobSettingsFactory: CreateFobSettings(for settings #{0}, for fob {1}-{2})", 
                    uniqueID, fob, fob != null ? fob.KeyIndex : 0));

            // A live cached object with this ID is reused and refreshed with the new values rather
            // than replaced.
            IAutoTraqFobSettings result = GetFromCache(uniqueID);

            if (result == null)
            {
                //Prune every 5 minutes if needed
                PruneCache(false);

                //Create as needed
                Guid dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();
                if (fob is IDBInstanceObject)
                    dbInstanceID = ((IDBInstanceObject)fob).DBInstanceID;

                result = new AutoTraqFobSettings(uniqueID, settingsModifiedDate, foboperator,
                        fobmanager, route, category, constraintsMode, accesses, startTime, stopTime, daysToExpiration,
                        validDaysOfWeekMask, this, dbInstanceID, Logger);

                // Add throws on an existing key; GetFromCache has already removed any dead entry
                // for this ID.
                _cachedSettings.Add(result.UniqueId, new WeakReference(result));

            }
            else
            {
                //this should update the cached entry (which didn't get garbage collected!)
                if (result is AutoTraqFobSettings)
                {
                    ((AutoTraqFobSettings)result).UpdateInternal(settingsModifiedDate, foboperator,
                            fobmanager, route, category, constraintsMode, accesses, startTime, stopTime, daysToExpiration,
                            validDaysOfWeekMask);
                }

            }

            return result;

        }

        /// <summary>
        /// Example: enabled=true with Monday and Friday packs to 0x22 before delegating to the
        /// byte-mask overload.
        /// </summary>
        public override IAutoTraqFobSettings CreateFobSettings(IComparable uniqueID, IAutoTraqFob fob, DateTimeOffset settingsModifiedDate, IUser foboperator, IUser fobmanager, int route, IFobCategory category, IFobConstraintsMode constraintsMode, int accesses, int startTime, int stopTime, int daysToExpiration, bool enabled, IEnumerable<DayOfWeek> validDaysOfWeek)
        {
            byte validDaysOfWeekMask = AutoTraqFobSettingsFactory.GetValidDaysByte(validDaysOfWeek, enabled);
            return CreateFobSettings(uniqueID, fob, settingsModifiedDate, foboperator, fobmanager, route, category, constraintsMode, accesses, startTime, stopTime, daysToExpiration, validDaysOfWeekMask);
        }

        public override IAutoTraqFobSettings CreateFobSettings(IComparable uniqueID, IAutoTraqFob fob, DateTimeOffset settingsModifiedDate, IAutoTraqFobSettings fromSettings)
        {
            // Reads the weekday mask through the IFobConstraints overload and copies the remaining
            // fields from fromSettings. If uniqueID is already cached, that cached object is
            // overwritten with the copied values.
            byte validDaysOfWeekMask = AutoTraqFobSettingsFactory.GetValidDaysByte(fromSettings);
            return CreateFobSettings(uniqueID, fob, settingsModifiedDate, fromSettings.AssignedUser, fromSettings.ManagedBy, fromSettings.RouteNumber, fromSettings.Category, fromSettings.ConstraintsMode, fromSettings.AccessesAllowed, fromSettings.StartTime, fromSettings.StopTime, fromSettings.DaysUntilExpiration, validDaysOfWeekMask);
        }

        public override IAutoTraqFobSettings MarkFobSettingsApplied(IAutoTraqFobSettings settings, DateTimeOffset dateFirstApplied, DateTimeOffset dateLastApplied)
        {
            // Only concrete AutoTraqFobSettings objects change; any other implementation is
            // returned untouched.
            if (settings is AutoTraqFobSettings)
            {
                ((AutoTraqFobSettings)settings).DateWhenFirstApplied = dateFirstApplied;
                ((AutoTraqFobSettings)settings).DateWhenLastApplied = dateLastApplied;
            }
            return settings;
        }

        public override IAutoTraqFobSettings MarkFobSettingsApplied(IAutoTraqFobSettings settings, DateTimeOffset dateApplied)
        {
            if (settings is AutoTraqFobSettings)
            {
                // MinValue marks "never applied", so the first date is set once and then kept,
                // while the last date moves on every call; applying at t1 and then at t2 leaves
                // first=t1 and last=t2.
                if (((AutoTraqFobSettings)settings).DateWhenFirstApplied == DateTimeOffset.MinValue)
                    ((AutoTraqFobSettings)settings).DateWhenFirstApplied = dateApplied;
                ((AutoTraqFobSettings)settings).DateWhenLastApplied = dateApplied;
            }
            return settings;
        }
        #endregion
    }
    #endregion
}
