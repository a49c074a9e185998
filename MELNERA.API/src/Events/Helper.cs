namespace MELNERA.Events
{
    /// <summary>
    /// Attach and detach for objects that may or may not be weak event sources.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Attaches target when source is an IWeakEventSource that has the event; otherwise does
        /// nothing. Returns whether it attached.
        /// </summary>
        public static bool TryAttachEvent(object source, string eventName, IWeakEventTarget target)
        {
            IWeakEventSource s = source as IWeakEventSource;
            if (s == null || !HasEvent(s, eventName))
                return false;
            s.AttachEvent(eventName, target);
            return true;
        }

        public static bool TryDetachEvent(object source, string eventName, IWeakEventTarget target)
        {
            IWeakEventSource s = source as IWeakEventSource;
            if (s == null || !HasEvent(s, eventName))
                return false;
            s.DetachEvent(eventName, target);
            return true;
        }

        private static bool HasEvent(IWeakEventSource source, string eventName)
        {
            foreach (string name in source.EnumerateWeakEvents())
            {
                if (name == eventName)
                    return true;
            }
            return false;
        }
    }
}
