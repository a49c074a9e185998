/*
 * Declares the four CreateEvent overloads that a concrete factory must implement. All of them take
 * the time, fob, lock and access type, and they differ only in whether a user, pre-processing info
 * or both are passed.
 */
using System;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.DBO.Users;

namespace PeldaZo.DBO.Audit
{
    /// <summary>
    /// Creates audit events.
    /// </summary>
    public abstract class AuditTrailFactory : IDBOFactory
    {
        /// <summary>
        /// This is the fullest overload; the others leave out user, preProcessingInfo or both.
        /// </summary>
        public abstract IAuditEvent CreateEvent(DateTimeOffset accessTime, IFobInfo accessFob, ILock accessedLock, AccessType accessType, IUser user, object preProcessingInfo);

        public abstract IAuditEvent CreateEvent(DateTimeOffset accessTime, IFobInfo accessFob, ILock accessedLock, AccessType accessType, object preProcessingInfo);

        public abstract IAuditEvent CreateEvent(DateTimeOffset accessTime, IFobInfo accessFob, ILock accessedLock, AccessType accessType, IUser user);

        public abstract IAuditEvent CreateEvent(DateTimeOffset accessTime, IFobInfo accessFob, ILock accessedLock, AccessType accessType);
    }
}
