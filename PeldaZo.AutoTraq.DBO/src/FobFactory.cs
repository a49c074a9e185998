/*
 * Supplies fob objects through one shared instance and keeps one cached AutoTraqFob per key for
 * route and zone fob types, so callers asking for the same fob get the same object and see its
 * settings. The cache dictionary is shared by every method, and each access holds a Monitor lock
 * on it. The update overrides register fobs under their UniqueId before handing off to the base
 * factory. Change hints and deletion set a fob's cached Settings to null, and the deletion,
 * time-last-changed and settings helpers act only on AutoTraqFob instances and ignore other
 * IFobInfo implementations.
 */
namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
using PeldaZo.DBO.Fobs;

    public class FobFactory : PeldaZo.Fobs.DBO.DefaultFobFactory
    {
        /// <summary>
        /// Created during static initialization; the protected constructor leaves Instance as the
        /// way for outside code to reach the factory.
        /// </summary>
        private static FobFactory _instance = new FobFactory();
        /// <summary>
        /// Cache of route and zone fobs. CreateFobInfo keys it with GenerateUniqueKey, and the
        /// update methods key it with UniqueId. Every read or write holds the Monitor lock on this
        /// dictionary.
        /// </summary>
        private Dictionary<IComparable, AutoTraqFob> _autoTraqFobs = new Dictionary<IComparable, AutoTraqFob>();

        protected FobFactory() {}

        public static FobFactory Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Read from the current provider on every access, so each new fob receives whatever ID the
        /// provider reports at that moment.
        /// </summary>
        public Guid DBInstanceID
        {
            get
            {
                return DatabaseInstanceIDProvider.Current.GetID();
            }
        }

        public Action<int, string> Logger { get; set; }


        /// <summary>
        /// Route and zone types return the cached fob for the key built from all four arguments,
        /// creating and storing it on first request. Switch emulators are built fresh on each call,
        /// and any other type falls through to the base factory.
        /// </summary>
        public override IFobInfo CreateFobInfo(IDistributor distributor, IFobType fobtype, int keycode, int keyindex)
        {
            if (fobtype.CompareTo(FobTypeFactory.AutoTraqRoute) == 0 ||
                fobtype.CompareTo(FobTypeFactory.AutoTraqZone) == 0)
            {
                AutoTraqFob cachedFob = null;
                IComparable key = GenerateUniqueKey(distributor, fobtype, keycode, keyindex);
                bool seen = false;
                try
                {
                    // Enter with a ref flag sets seen only once the lock is actually taken, so the
                    // finally block exits only a lock this thread holds.
                    Monitor.Enter(_autoTraqFobs, ref seen);
                    // Lookup and creation happen under one lock, so two threads asking for the
                    // same key cannot both build and store a fob.
                    if (_autoTraqFobs.ContainsKey(key))
                        cachedFob = _autoTraqFobs[key];
                    if(cachedFob==null)
                    {
                        // The new fob is given this factory, the current database instance ID and
                        // the current Logger delegate.
                        cachedFob = new AutoTraqFob(distributor, fobtype, keycode, keyindex, this, DBInstanceID, Logger);
                        _autoTraqFobs.Add(key, cachedFob);
                    }
                }
                finally
                {
                    if (seen)
                        Monitor.Exit(_autoTraqFobs);
                }
                return cachedFob;
            }
            if (fobtype.CompareTo(FobTypeFactory.SwitchRouteEmulator) == 0)
                return new SwitchFobEmulator(distributor, fobtype, keycode, keyindex, this);
            return base.CreateFobInfo(distributor, fobtype, keycode, keyindex);
        }

        /// <summary>
        /// Returns the settings held on the fob, or null for any IFobInfo that is not an
        /// AutoTraqFob.
        /// </summary>
        public virtual IAutoTraqFobSettings GetMostRecentFobSettings(IFobInfo fobInfo)
        {
            if (fobInfo is AutoTraqFob)
                return ((AutoTraqFob)fobInfo).Settings;
            return null;
        }

        /// <summary>
        /// Makes sure the fob is cached under its UniqueId, keeping any existing entry for that key
        /// rather than replacing it, then stores the given settings on the fob itself. Arguments
        /// that are not AutoTraqFob are ignored.
        /// </summary>
        public virtual void UpdateFobSettings(IFobInfo fobInfo, IAutoTraqFobSettings atFobSettings)
        {
            if (fobInfo is AutoTraqFob)
            {
                var tempfob = (AutoTraqFob)fobInfo;
                bool seen = false;
                try
                {
                    Monitor.Enter(_autoTraqFobs, ref seen);
                    if(!_autoTraqFobs.ContainsKey(fobInfo.UniqueId))
                        _autoTraqFobs.Add(fobInfo.UniqueId, tempfob);
                }
                finally
                {
                    if (seen)
                        Monitor.Exit(_autoTraqFobs);
                }
                // Assigns only when a different settings object is passed; passing the same
                // instance leaves the property untouched.
                if(!ReferenceEquals(tempfob.Settings, atFobSettings))
                    tempfob.Settings = atFobSettings;
            }
        }

        /// <summary>
        /// Registers the fob under its UniqueId if absent, then delegates. When the fob must be
        /// added, the cast requires it to be an AutoTraqFob and throws InvalidCastException
        /// otherwise.
        /// </summary>
        public override bool UpdateAutoTraqFobProperties(IAutoTraqFob fob, IAutoTraqFobProperties autoTraqProperties)
        {
            bool seen = false;
            try
            {
                Monitor.Enter(_autoTraqFobs, ref seen);
                if (!_autoTraqFobs.ContainsKey(fob.UniqueId))
                    _autoTraqFobs.Add(fob.UniqueId, (AutoTraqFob)fob);
            }
            finally
            {
                if (seen)
                    Monitor.Exit(_autoTraqFobs);
            }
            return base.UpdateAutoTraqFobProperties(fob, autoTraqProperties);
        }

        /// <summary>
        /// Same registration step as UpdateAutoTraqFobProperties, after which the base factory
        /// handles the reported constraints and their expiration time.
        /// </summary>
        public override bool UpdateAutoTraqFobReportedConstraints(IAutoTraqFob fob, IFobConstraints constraints,
                                                                  DateTimeOffset expirationTime)
        {
            bool seen = false;
            try
            {
                Monitor.Enter(_autoTraqFobs, ref seen);
                if (!_autoTraqFobs.ContainsKey(fob.UniqueId))
                    _autoTraqFobs.Add(fob.UniqueId, (AutoTraqFob)fob);
            }
            finally
            {
                if (seen)
                    Monitor.Exit(_autoTraqFobs);
            }
            return base.UpdateAutoTraqFobReportedConstraints(fob, constraints, expirationTime);
        }

        /// <summary>
        /// After the base hint, clears Settings on every cached fob, so GetMostRecentFobSettings
        /// returns null until settings are stored again.
        /// </summary>
        public override void HintAllFobsChanged()
        {
            base.HintAllFobsChanged();
            bool seen = false;
            try
            {
                Monitor.Enter(_autoTraqFobs, ref seen);
                foreach(var item in _autoTraqFobs)
                {
                    if(item.Value!=null)
                        item.Value.Settings = null;
                }
            }
            finally
            {
                if (seen)
                    Monitor.Exit(_autoTraqFobs);
            }
        }

        /// <summary>
        /// Builds the same key that CreateFobInfo uses and clears Settings only for that one cached
        /// fob; a key that is not in the cache changes nothing here.
        /// </summary>
        public override void HintFobChanged(IDistributor distributor, IFobType fobtype, int keycode, int keyindex)
        {
            base.HintFobChanged(distributor, fobtype, keycode, keyindex);
            IComparable key = GenerateUniqueKey(distributor, fobtype, keycode, keyindex);
            AutoTraqFob atfob = null;
            bool seen = false;
            try
            {
                Monitor.Enter(_autoTraqFobs, ref seen);
                if (_autoTraqFobs.ContainsKey(key))
                {
                    atfob = _autoTraqFobs[key];
                    if (atfob != null)
                        atfob.Settings = null;
                }
            }
            finally
            {
                if (seen)
                    Monitor.Exit(_autoTraqFobs);
            }
        }


        /// <summary>
        /// Any date other than DateTimeOffset.MinValue marks the fob deleted and drops its
        /// settings. MinValue counts as no deletion and restores the fob instead.
        /// </summary>
        public virtual void SetFobDeleted(IAutoTraqFob fob, DateTimeOffset dateDeleted)
        {
            if (dateDeleted!=DateTimeOffset.MinValue)
            {
                if (fob is AutoTraqFob)
                {
                    ((AutoTraqFob) fob).Deleted = true;
                    ((AutoTraqFob) fob).Settings = null;
                }
            }
            else
                SetFobUnDeleted(fob);
        }

        /// <summary>
        /// Clears Deleted, and drops the settings only when they are an AutoTraqFobDeleteRecord, so
        /// ordinary settings survive an undelete.
        /// </summary>
        public virtual void SetFobUnDeleted(IAutoTraqFob fob)
        {
            if (fob is AutoTraqFob)
            {
                ((AutoTraqFob) fob).Deleted = false;
                if (((AutoTraqFob) fob).Settings is AutoTraqFobDeleteRecord)
                    ((AutoTraqFob) fob).Settings = null;
            }
        }

        /// <summary>
        /// False for any fob that is not an AutoTraqFob.
        /// </summary>
        public virtual bool IsFobDeleted(IAutoTraqFob fob)
        {
            return fob is AutoTraqFob && ((AutoTraqFob) fob).Deleted;
        }

        public virtual void SetFobTimeLastChanged(IAutoTraqFob fob, DateTimeOffset timeLastChanged)
        {
            if (fob is AutoTraqFob)
                ((AutoTraqFob) fob).TimeLastChanged = timeLastChanged;
        }
        /// <summary>
        /// Returns DateTimeOffset.MinValue for fobs that are not AutoTraqFob, the same no-value
        /// marker SetFobDeleted treats as not deleted.
        /// </summary>
        public virtual DateTimeOffset GetFobTimeLastChanged(IAutoTraqFob fob)
        {
            if (fob is AutoTraqFob)
                return ((AutoTraqFob) fob).TimeLastChanged;
            return DateTimeOffset.MinValue;
        }
    }
}
