using System;

namespace PeldaZo.DBO
{
    /// <summary>
    /// Base of the data objects: an object identified by its UniqueId.
    /// </summary>
    public abstract class DBObject : IDBObject
    {
        private IComparable _uniqueId;

        protected DBObject(IComparable uniqueId)
        {
            _uniqueId = uniqueId;
        }

        /// <summary>
        /// Write-once: the first non-null value sticks and a later set throws. A null id stays
        /// open, so a store can assign it after creation.
        /// </summary>
        public IComparable UniqueId
        {
            get { return _uniqueId; }
            set
            {
                if (_uniqueId == null)
                    _uniqueId = value;
                else
                    throw new InvalidOperationException("The unique id of a data object is already set");
            }
        }

        /// <summary>
        /// True when the object holds all of its data.
        /// </summary>
        public virtual bool IsComplete
        {
            get { return true; }
        }

        public virtual void UpdateFrom(IDBObject dbobject)
        {
            throw new NotSupportedException("This data object cannot be updated from another one");
        }

        /// <summary>
        /// Compares the unique ids. Anything that is not a data object with an id of the same
        /// kind never compares as equal.
        /// </summary>
        public virtual int CompareTo(object obj)
        {
            IDBObject other = obj as IDBObject;
            if (other == null || other.UniqueId == null)
                return 1;
            if (_uniqueId == null)
                return -1;
            if (_uniqueId.GetType() != other.UniqueId.GetType())
                return string.CompareOrdinal(_uniqueId.GetType().FullName, other.UniqueId.GetType().FullName) < 0 ? -1 : 1;
            return _uniqueId.CompareTo(other.UniqueId);
        }
    }
}
