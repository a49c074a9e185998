namespace PeldaZo.DBO.Locks
{
    /// <summary>
    /// The lock represents a set of names for an PeldaZo ibutton Lock.
    /// </summary>
    [Factory(FactoryType = typeof(LockFactory))]
    public interface ILock : IDBObject
    {
        int LockID { get; }
        /// <summary>
        /// Byte form of LockID for device use.
        /// </summary>
        byte[] GetLockIDBytes();

        // Determines if the lock is considered "fob safe"
        bool IsFobSafe { get; }

        /// <summary>
        /// May differ from any fob used to access the lock.
        /// </summary>
        PeldaZo.DBO.Fobs.IFobInfo RouteFob { get; }
        PeldaZo.DBO.Fobs.IFobInfo ZoneFob { get; }

        LockFactory GetFactory();
    }
}
