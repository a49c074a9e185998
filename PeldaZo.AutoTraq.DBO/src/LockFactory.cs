/*
 * Builds Lock objects through one shared instance and updates their deletion, service and
 * descriptive state. The CreateLock overloads fill a missing route fob, zone fob and lock
 * information with null and the deleted flag with false. They then funnel into three five-argument
 * methods. The byte-array method decodes its input. The encoded-ID method turns the ID into bytes
 * and then takes that same decoding path. The plain lock-ID method builds a Lock straight from the
 * number. Every mutator acts only on Lock instances and silently ignores other ILock
 * implementations.
 */
namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using PeldaZo.DBO.Fobs;
    using PeldaZo.DBO.Locks;

    public class LockFactory : PeldaZo.Locks.DBO.DefaultLockFactory
    {
        /// <summary>
        /// Protected so outside code goes through Instance; the singleton itself is created during
        /// static initialization.
        /// </summary>
        protected LockFactory() {}

        public static LockFactory Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Resolved from the current provider each time, so each new Lock gets the ID in effect
        /// when it is created.
        /// </summary>
        public Guid DBInstanceID
        {
            get
            {
                return DatabaseInstanceIDProvider.Current.GetID();
            }
        }

        public Action<int, string> Logger { get; set; }

        private static LockFactory _instance = new LockFactory();

        /// <summary>
        /// Runs the input through the base factory's GetDecodedBytes, then hands the decoded bytes,
        /// optional fobs, lock information, deletion flag, this factory, database ID and logger to
        /// the Lock constructor.
        /// </summary>
        public virtual ILock CreateLockFromEncodedBytes(byte[] bytes, IFobInfo routeFob, IFobInfo zoneFob, IAutoTraqLockInformation atLockInfo, bool isDeleted)
        {
            byte[] decodedBytes = GetDecodedBytes(bytes);
            return new Lock(decodedBytes, routeFob, zoneFob, atLockInfo, isDeleted,this, DBInstanceID, Logger);
        }

        public override ILock CreateLockFromEncodedBytes(byte[] bytes)
        {
            return CreateLockFromEncodedBytes(bytes, null, null, null, false);
        }

        public virtual ILock CreateLockFromEncodedBytes(byte[] bytes, IAutoTraqLockInformation atLockInfo, bool isDeleted)
        {
            return CreateLockFromEncodedBytes(bytes, null, null, atLockInfo, isDeleted);
        }

        public override ILock CreateLockFromEncodedBytes(byte[] bytes, IFobInfo routeFob, IFobInfo zoneFob)
        {
            return CreateLockFromEncodedBytes(bytes, routeFob,zoneFob,null,false);
        }

        /// <summary>
        /// Converts the encoded ID to bytes with ConvertLockIDToBytes and then follows the byte
        /// overload, so an encoded ID is decoded exactly as an encoded byte array would be.
        /// </summary>
        public virtual ILock CreateLockFromEncodedLockID(int encodedID, IFobInfo routeFob, IFobInfo zoneFob, IAutoTraqLockInformation atLockInfo, bool isDeleted)
        {
            byte[] temp = ConvertLockIDToBytes(encodedID);
            return CreateLockFromEncodedBytes(temp, routeFob, zoneFob, atLockInfo, isDeleted);
        }

        public override ILock CreateLockFromEncodedLockID(int encodedID)
        {
            return CreateLockFromEncodedLockID(encodedID, null, null, null, false);
        }

        public virtual ILock CreateLockFromEncodedLockID(int encodedID, IAutoTraqLockInformation atLockInfo, bool isDeleted)
        {
            return CreateLockFromEncodedLockID(encodedID, null, null, atLockInfo, isDeleted);
        }

        public override ILock CreateLockFromEncodedLockID(int encodedID, IFobInfo routeFob, IFobInfo zoneFob)
        {
            return CreateLockFromEncodedLockID(encodedID, routeFob, zoneFob, null, false);
        }

        /// <summary>
        /// Takes an already decoded lock ID and skips any decoding step.
        /// </summary>
        public virtual ILock CreateLockFromLockID(int lockId, IFobInfo routeFob, IFobInfo zoneFob, IAutoTraqLockInformation atLockInfo, bool isDeleted)
        {
            return new Lock(lockId, routeFob, zoneFob, atLockInfo, isDeleted, this, DBInstanceID, Logger);
        }

        public override ILock CreateLockFromLockID(int lockId)
        {
            return CreateLockFromLockID(lockId, null, null, null, false);
        }

        public virtual ILock CreateLockFromLockID(int lockId, IAutoTraqLockInformation atLockInfo, bool isDeleted)
        {
            return CreateLockFromLockID(lockId, null, null, atLockInfo, isDeleted);
        }

        public override ILock CreateLockFromLockID(int lockId, IFobInfo routeFob, IFobInfo zoneFob)
        {
            return CreateLockFromLockID(lockId, routeFob, zoneFob, null, false);
        }


        /// <summary>
        /// Sets Deleted on a Lock; null or non-Lock arguments are ignored.
        /// </summary>
        public virtual void MarkLockDeleted(ILock lockInfo, DateTimeOffset dateDeleted)
        {
            if (lockInfo != null)
            {
                if (lockInfo is Lock)
                {
                    ((Lock)lockInfo).Deleted = true;
                }
            }
        }

        /// <summary>
        /// Reverses a deletion and records the in-service date on the same Lock; null or non-Lock
        /// arguments are ignored.
        /// </summary>
        public virtual void MarkLockInService(ILock lockInfo, DateTimeOffset dateInService)
        {
            if (lockInfo != null)
            {
                if (lockInfo is Lock)
                {
                    ((Lock)lockInfo).Deleted = false;
                    ((Lock)lockInfo).DateInService = dateInService;
                }
            }
        }

        /// <summary>
        /// Passes just the two fobs to the Lock's own UpdateInformation. The overloads below pass
        /// the descriptive fields, or the fobs and fields together.
        /// </summary>
        public virtual void UpdateLockFobs(ILock lockInfo, IFobInfo salesRouteFob, IFobInfo zoneRouteFob)
        {
            if (lockInfo is Lock)
            {
                ((Lock)lockInfo).UpdateInformation(salesRouteFob, zoneRouteFob);
            }
        }

        public virtual void UpdateLockInfo(ILock lockInfo, string assetTag, string customerTag, PeldaZo.DBO.Users.IUser assignedUser, int salesNumber,
            int zoneNumber, string locationName, PeldaZo.DBO.Users.IPhysicalAddress address)
        {
            if(lockInfo is Lock)
            {
                ((Lock)lockInfo).UpdateInformation(assetTag, customerTag, assignedUser, salesNumber, zoneNumber, locationName, address);
            }
        }

        public virtual void UpdateLockInfo(ILock lockInfo, IFobInfo salesRouteFob, IFobInfo zoneRouteFob, string assetTag, string customerTag, PeldaZo.DBO.Users.IUser assignedUser,
            int salesNumber, int zoneNumber, string locationName, PeldaZo.DBO.Users.IPhysicalAddress address)
        {
            if(lockInfo is Lock)
            {
                ((Lock)lockInfo).UpdateInformation(salesRouteFob, zoneRouteFob, assetTag, customerTag, assignedUser, salesNumber, zoneNumber, locationName, address);
            }
        }
    }
}
