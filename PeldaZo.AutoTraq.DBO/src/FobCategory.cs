/*
 * Holds a category's name, description, deletion date, user-added flag and timing info for one
 * database instance, and publishes a FobCategory.Changed weak event. Within this class, only a
 * change of Description raises the event. AutoTraqFobSettings and AutoTraqFob objects subscribed
 * to the category relay it onward. Deleted is derived from DateWhenDeleted rather than stored.
 */
using System;
using System.Collections.Generic;
using PeldaZo.DBO;
using MELNERA.Events;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// Represents time varying data pertaining to categories.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{CategoryID}; - {CategoryName};")]
    public class FobCategory : DBObject, IFobCategory, IDBInstanceObject, IWeakEventSource
    {
        private FobCategoryFactory _factory;
        private readonly Action<int,string> _logger;
        private readonly WeakEventSourceImpl _weakEvtSrc;
        /// <summary>
        /// Starts as an empty string, matching the setter's rule that null is stored as "".
        /// </summary>
        private string _description = string.Empty;

        /// <summary>
        /// This is the base event arguments for the firing of our FobCategory.Changed weak event.
        /// We basically double up so that we can distinguish between raw events and ours.
        /// </summary>
        private class WeakEventSourceImpl : WeakEventSource
        {
            public WeakEventSourceImpl(Action<int, string> logger) : base(new[] { "FobCategory.Changed" }, logger)
            {

            }

            public void InvokeChangedEvent(WeakEventArgs args)
            {
                // Index 0 is "FobCategory.Changed", the only name registered in the constructor
                // above.
                InvokeListenersForWeakEvent(0, args);
            }
        }

        protected internal FobCategory(IComparable categoryId, string categoryName, string description, DateTimeOffset dateWhenDeleted, bool isUserAdded,
                            SimpleTimingInfo timingInfo, FobCategoryFactory factory, Guid dbInstanceID, Action<int,string> logger)
            : base(categoryId)
        {
            _logger = logger;
            // Created before the factory check and before Description is assigned, because the
            // Description setter raises the event through this source.
            _weakEvtSrc = new WeakEventSourceImpl(_logger);
            if (factory == null)
            {
                throw new ArgumentNullException("The factory must be specified when creating a FobCategory object!");
            }
            _factory = factory;
            CategoryName = categoryName;
            // Goes through the setter, so null becomes "". A non-empty description raises
            // FobCategory.Changed here, but no listeners are attached yet.
            Description = description;
            DateWhenDeleted = dateWhenDeleted;
            UserAdded = isUserAdded;
            TimingInfo = timingInfo;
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
        public IComparable CategoryID
        {
            get
            {
                // Returns the same value that was passed to the DBObject base as the unique ID.
                return UniqueId;
            }
        }
        public string CategoryName
        {
            get;
            set;
        }

        public string Description
        {
            get
            {
                return _description;
            }

            set
            {
                // Null is turned into "", so changing from "" to null raises no event. Only a real
                // change of text notifies listeners.
                string val = value ?? "";
                if (_description != val)
                {
                    _description = val;
                    InvokeCategoryChanged();
                }
            }
        }

        public bool Deleted
        {
            get
            {
                // DateTimeOffset.MinValue means not deleted. Any other date, such as one set later
                // through the internal setter, makes Deleted true.
                return DateWhenDeleted != DateTimeOffset.MinValue;
            }
        }

        public bool UserAdded
        {
            get;
            private set;
        }

        public DateTimeOffset DateWhenDeleted
        {
            get;
            internal set;
        }

        public SimpleTimingInfo TimingInfo
        {
            get;
            internal set;
        }

        public FobCategoryFactory GetFactory()
        {
            return _factory;
        }

        #region IWeakEventSource Methods

        /// <summary>
        /// Within this class, only the Description setter calls this.
        /// </summary>
        internal void InvokeCategoryChanged()
        {
            _weakEvtSrc.InvokeChangedEvent(new WeakEventArgs(this, "FobCategory.Changed"));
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

        #endregion
    }
}
