using System;
using System.Collections.Generic;

namespace PeldaZo.AutoTraq.DBO
{
    using MELNERA.Events;
    using PeldaZo.DBO.Fobs;

    /// <summary>
    /// Adds a DB instance ID and a "Distributor.Changed" weak event to the base distributor.
    /// </summary>
    public class Distributor : PeldaZo.Fobs.DBO.Distributor, IDBInstanceObject, IWeakEventSource
    {
        private readonly Action<int, string> _logger;
        private readonly WeakEventSourceImpl _weakEvtSrc;

        /// <summary>
        /// This is the base event arguments for the firing of our Distributor.Changed weak event.
        /// We basically double up so that we can distinguish between raw events and ours.
        /// </summary>
        private class WeakEventSourceImpl : WeakEventSource
        {
            public WeakEventSourceImpl(Action<int, string> logger)
                : base(new[] { "Distributor.Changed" }, logger)
            {
            }

            public void InvokeChangedEvent(WeakEventArgs args)
            {
                InvokeListenersForWeakEvent(0, args);
            }
        }

        protected internal Distributor(IComparable uniqueId, int distributorID, string code, string name, string contact, string phone,
            string address, DistributorFactory factory, Guid dbInstanceID, Action<int, string> logger) : base(uniqueId, distributorID, code,
            name, contact, phone, address, factory)
        {
            DBInstanceID = dbInstanceID;
            _logger = logger;
            // Created in the constructor, so listeners such as fobs can attach as soon as the
            // object exists.
            _weakEvtSrc = new WeakEventSourceImpl(_logger);
        }

        /// <summary>
        /// Gets the instance of Fob Baseline system that the data exists in.
        /// </summary>
        public Guid DBInstanceID
        {
            get;
            private set;
        }

        /// <summary>
        /// Fires only when called explicitly. Fobs attached to this event relay it as Fob.Changed.
        /// </summary>
        internal void InvokeDistributorChanged()
        {
            _weakEvtSrc.InvokeChangedEvent(new WeakEventArgs(this, "Distributor.Changed"));
        }

        #region IWeakEventSource Members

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
