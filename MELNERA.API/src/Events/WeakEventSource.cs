using System;
using System.Collections.Generic;

namespace MELNERA.Events
{
    /// <summary>
    /// Keeps, per event name, the listeners by weak reference and calls the live ones on the
    /// raising thread. Dead listeners are dropped as they are found.
    /// </summary>
    public class WeakEventSource : IWeakEventSource
    {
        private readonly string[] _eventNames;
        private readonly Action<int, string> _logger;
        // One list of weak references per entry of _eventNames; every access holds the lock on
        // _listeners.
        private readonly List<WeakReference>[] _listeners;

        protected WeakEventSource(string[] eventNames, Action<int, string> logger)
        {
            _eventNames = eventNames;
            _logger = logger;
            _listeners = new List<WeakReference>[eventNames.Length];
            for (int i = 0; i < eventNames.Length; i++)
                _listeners[i] = new List<WeakReference>();
        }

        public IEnumerable<string> EnumerateWeakEvents()
        {
            return _eventNames;
        }

        public void AttachEvent(string eventName, IWeakEventTarget target)
        {
            List<WeakReference> list = _listeners[IndexOf(eventName)];
            lock (_listeners)
            {
                list.RemoveAll(r => !r.IsAlive);
                if (list.Exists(r => ReferenceEquals(r.Target, target)))
                    return;
                list.Add(new WeakReference(target));
            }
        }

        public void DetachEvent(string eventName, IWeakEventTarget target)
        {
            List<WeakReference> list = _listeners[IndexOf(eventName)];
            lock (_listeners)
            {
                list.RemoveAll(r => !r.IsAlive || ReferenceEquals(r.Target, target));
            }
        }

        /// <summary>
        /// Calls every live listener of the event at eventIndex (an index into the names given
        /// to the constructor). A listener that throws is logged and the others still run.
        /// </summary>
        protected void InvokeListenersForWeakEvent(int eventIndex, WeakEventArgs args)
        {
            List<IWeakEventTarget> targets = new List<IWeakEventTarget>();
            lock (_listeners)
            {
                List<WeakReference> list = _listeners[eventIndex];
                list.RemoveAll(r => !r.IsAlive);
                foreach (WeakReference r in list)
                {
                    IWeakEventTarget t = r.Target as IWeakEventTarget;
                    if (t != null)
                        targets.Add(t);
                }
            }

            IWeakEventSource source = (args != null ? args.Source as IWeakEventSource : null) ?? this;
            foreach (IWeakEventTarget t in targets)
            {
                try
                {
                    t.WeakEventNotification(source, _eventNames[eventIndex], args);
                }
                catch (Exception exc)
                {
                    if (_logger != null)
                        _logger(1, "Weak event listener " + t.TargetFriendlyID + " failed on " + _eventNames[eventIndex] + ": " + exc);
                }
            }
        }

        private int IndexOf(string eventName)
        {
            int index = Array.IndexOf(_eventNames, eventName);
            if (index < 0)
                throw new ArgumentException("Unknown weak event: " + eventName, "eventName");
            return index;
        }
    }
}
