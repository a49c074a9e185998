using System;

namespace MELNERA.Events
{
    /// <summary>
    /// A listener of weak events.
    /// </summary>
    public interface IWeakEventTarget
    {
        /// <summary>
        /// A readable name of the listener, used when its notification fails.
        /// </summary>
        IComparable TargetFriendlyID { get; }

        void WeakEventNotification(IWeakEventSource weakSource, string eventName, WeakEventArgs args);
    }
}
