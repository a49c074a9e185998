using System;

namespace MELNERA.Events
{
    /// <summary>
    /// The arguments of a weak event. A source that passes on an event it received names the
    /// original arguments, so the chain can be followed back.
    /// </summary>
    public class WeakEventArgs : EventArgs
    {
        public WeakEventArgs(object source, string eventName)
            : this(source, eventName, null)
        {
        }

        public WeakEventArgs(object source, string eventName, WeakEventArgs originalArgs)
        {
            this.Source = source;
            this.EventName = eventName;
            this.OriginalArgs = originalArgs;
        }

        public object Source { get; private set; }

        public string EventName { get; private set; }

        public WeakEventArgs OriginalArgs { get; private set; }
    }
}
