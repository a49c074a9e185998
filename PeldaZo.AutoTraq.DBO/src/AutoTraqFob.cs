/*
 * Extends the base AutoTraqFob with a database instance ID, its pending settings and a single weak
 * event, Fob.Changed. The fob subscribes to its distributor's Distributor.Changed and to its
 * current settings' FobSettings.Changed. It relays those events, and FobCategory.Changed, as its
 * own Fob.Changed carrying the original arguments, so a listener on the fob hears about changes
 * further down the chain (category to settings to fob). Property updates the base class accepts,
 * and replacing Settings, also raise Fob.Changed.
 */
using System;
using System.Collections.Generic;
using PeldaZo.Fobs.DBO;
using PeldaZo.DBO.Fobs;
using MELNERA.Events;

namespace PeldaZo.AutoTraq.DBO
{
    public class AutoTraqFob : PeldaZo.Fobs.DBO.AutoTraqFob, IDBInstanceObject, IWeakEventSource, IWeakEventTarget
    {
        private readonly Action<int, string> _logger;
        private IAutoTraqFobSettings _atFobSettings;
        /// <summary>
        /// Created first in each constructor, before anything that can raise Fob.Changed.
        /// </summary>
        private WeakEventSourceImpl _weakEvtSrc;

        /// <summary>
        /// This is the base event arguments for the firing of our Fob.Changed weak event.
        /// We basically double up so that we can distinguish between raw events and ours.
        /// </summary>
        private class WeakEventSourceImpl : WeakEventSource
        {
            public WeakEventSourceImpl(Action<int, string> logger)
                : base(new[] { "Fob.Changed" }, logger)
            {
            }

            /// <summary>
            /// Index 0 is "Fob.Changed", the only event name registered in the constructor above.
            /// </summary>
            public void InvokeChangedEvent(WeakEventArgs args)
            {
                InvokeListenersForWeakEvent(0, args);
            }
        }

        /// <summary>
        /// Used when no reported properties are supplied. It sets the low battery count to -1, the
        /// constraints upload time to DateTimeOffset.MinValue and the firmware version to 0. The
        /// friendly ID for keyIndex 2 reads "AutoTraqFob(" + KeyLabel + "-2)".
        /// </summary>
        protected internal AutoTraqFob(IDistributor distributor, IFobType fobType, int keyCode, int keyIndex, FobFactory factory, Guid dbInstanceID, Action<int, string> logger)
            : base(distributor, fobType, keyCode, keyIndex, factory)
        {
            _logger = logger;
            _weakEvtSrc = new WeakEventSourceImpl(_logger);
            Helper.TryAttachEvent(distributor, "Distributor.Changed", this);
            LowBatteryCount = -1;
            LastUploadedConstraintsTime = DateTimeOffset.MinValue;
            FirmwareVersion = 0;
            DBInstanceID = dbInstanceID;
            TargetFriendlyID = "AutoTraqFob(" + KeyLabel + "-" + keyIndex.ToString() + ")";
        }

        /// <summary>
        /// Does the same event wiring, but the initial values come from atProperties through the
        /// base constructor, so the defaults set in the other constructor are not applied here.
        /// </summary>
        protected internal AutoTraqFob(IDistributor distributor, IFobType fobType, int keyCode, int keyIndex, IAutoTraqFobProperties atProperties, FobFactory factory, Guid dbInstanceID, Action<int, string> logger)
            : base(distributor, fobType, keyCode, keyIndex, atProperties, factory)
        {
            _logger = logger;
            _weakEvtSrc = new WeakEventSourceImpl(_logger);
            Helper.TryAttachEvent(distributor, "Distributor.Changed", this);
            DBInstanceID = dbInstanceID;
            TargetFriendlyID = "AutoTraqFob(" + KeyLabel + "-" + keyIndex.ToString() + ")";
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
        /// The settings that are used to update the AutoTraq fob when it is connected
        /// </summary>
        public IAutoTraqFobSettings Settings
        {
            get
            {
                return _atFobSettings;
            }
            internal set
            {
                // Assigning the same instance does nothing. Otherwise the fob unsubscribes from
                // the old settings before subscribing to the new ones, so it stops relaying events
                // from settings it no longer holds, and then it raises Fob.Changed.
                if (_atFobSettings != value)
                {
                    Helper.TryDetachEvent(_atFobSettings, "FobSettings.Changed", this);
                    _atFobSettings = value;
                    Helper.TryAttachEvent(value, "FobSettings.Changed", this);
                    InvokeFobChanged();
                }
            }
        }

        public DateTimeOffset TimeLastChanged
        {
            get;
            internal set;
        }

        public bool Deleted { get; set; }

        protected override bool UpdateFobProperties(IAutoTraqFobProperties atProperties)
        {
            // Fob.Changed is raised only when the base reports that the properties actually
            // changed.
            if (base.UpdateFobProperties(atProperties))
            {
                InvokeFobChanged();
            }
            return false;
        }

        protected override bool UpdateReportedConstraints(IFobConstraints reportedConstraints, DateTimeOffset reportedExpirationTime)
        {
            if (base.UpdateReportedConstraints(reportedConstraints, reportedExpirationTime))
            {
                InvokeFobChanged();
            }
            return false;
        }

        #region IWeakEventSource and related members

        /// <summary>
        /// Wraps the incoming args as the inner args of a new Fob.Changed event from this fob, so
        /// listeners can see what triggered it.
        /// </summary>
        internal void InvokeFobChanged(WeakEventArgs args)
        {
            _weakEvtSrc.InvokeChangedEvent(new WeakEventArgs(this, "Fob.Changed", args));
        }

        internal void InvokeFobChanged()
        {
            _weakEvtSrc.InvokeChangedEvent(new WeakEventArgs(this, "Fob.Changed"));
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
        public IComparable TargetFriendlyID
        {
            get;
            private set;
        }

        /// <summary>
        /// Relays distributor, settings and category changes as this fob's own change. Any other event name
        /// is ignored.
        /// </summary>
        public void WeakEventNotification(IWeakEventSource source, string eventName, WeakEventArgs args)
        {
            // code to bounce events
            switch (eventName)
            {
                // Arrives through the subscription made in the constructor.
                case "Distributor.Changed":
                    InvokeFobChanged(args);
                    break;

                // Both names are relayed in the same way, with the original args wrapped.
                // FobSettings.Changed comes from the subscription made in the Settings setter.
                case "FobSettings.Changed":
                case "FobCategory.Changed":
                    InvokeFobChanged(args);
                    break;

                default:
                    break;
            }
        }

        #endregion
    }
}
