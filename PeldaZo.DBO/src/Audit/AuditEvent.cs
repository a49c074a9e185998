using System;
using PeldaZo.DBO.Users;
using PeldaZo.DBO.Locks;
using PeldaZo.DBO.Fobs;


namespace PeldaZo.DBO.Audit
{
    /// <summary>
    /// Represents the different types of access.  This is now a bitmask to support the Update 15 MaskAccessResults method and
    /// eventually support Visited and Swipe notification (also Update 15)
    /// </summary>
    [Flags]
    public enum AccessType
    {
        // Represents an unknown, or corrupted AccessType (or one that is not defined in this enum)
        Unknown = 0,

        /// <summary>
        /// Values are single bits so several outcomes can be combined in one event; Unknown is zero
        /// and so matches no flag test.
        /// </summary>
        Valid = 0x00000001,
        Unauthorized = 0x00000002,
        Limited = 0x00000004,
        BatteryRemoved = 0x00000008,
        LowBattery = 0x00000010,
        BadRoute = 0x00000020,
        Visited = 0x00000040,

        // The outcomes the lock records (three bits of an audit trail timestamp) in terms of the
        // flags above; the remaining outcomes and the fob safe / switch results get bits of their own.
        Accepted = Valid,
        Success = Valid,
        Denied = Unauthorized,
        BatteryLowAccept = Valid | LowBattery,
        BatteryOutAccept = Valid | BatteryRemoved,
        BatteryOutDenied = Unauthorized | BatteryRemoved,
        Test = 0x00000080,
        ClearValidationPeriod = 0x00000100,
        NextOpenAccepted = 0x00000200,
        DefaultPasswordResent = 0x00000400,
        Button = 0x00000800,
        Lock = 0x00001000,
        Unlock = 0x00002000,
        BadRequestFormat = 0x00004000,
        BadAccess = 0x00008000,
        LockBusy = 0x00010000
    }


    /// <summary>
    /// Represents an event that has occurred on the AutoTraq system.  Accesses are optimized
    /// for the context of an Audit Trail report.
    /// </summary>
    [Factory(FactoryType = typeof(AuditTrailFactory))]
    public interface IAuditEvent
    {
        /// <summary>
        /// The globally unique identifier of this event.
        /// </summary>
        Guid EventID { get; }

        /// <summary>
        /// The fob that was used in this event.
        /// </summary>
        IFobInfo AccessFob { get; }

        /// <summary>
        /// The lock that was accessed in this event.
        /// </summary>
        ILock AccessedLock { get; }

        /// <summary>
        /// The time that the lock was accessed.
        /// </summary>
        DateTimeOffset AccessTime { get; }
        
        /// <summary>
        /// Represents the type of lock access.
        /// </summary>
        AccessType AccessType { get; }
        
        /// <summary>
        /// Represents the user associated with this audit event.
        /// </summary>
        IUser User { get; }

        /// <summary>
        /// Returns pre-processing info, determined by the specific audit event applier
        /// This used by the Access Results reporting to cache previous event information 
        /// about user, lock, and fob access.
        /// </summary>
        object PreProcessingInfo { get; }

        /// <summary>
        /// Returns the audit event factory that created this audit event.
        /// </summary>
        /// <returns></returns>
        AuditTrailFactory GetFactory();
    }
}
