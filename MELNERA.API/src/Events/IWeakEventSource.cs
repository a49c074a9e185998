using System.Collections.Generic;

namespace MELNERA.Events
{
    /// <summary>
    /// An object that raises named events to listeners it holds only weakly, so a listener can be
    /// collected while still attached.
    /// </summary>
    public interface IWeakEventSource
    {
        IEnumerable<string> EnumerateWeakEvents();

        void AttachEvent(string eventName, IWeakEventTarget target);

        void DetachEvent(string eventName, IWeakEventTarget target);
    }
}
