using System;
using System.Security.Cryptography;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// Singleton audit factory that builds audit events keyed by a Guid made from time, fob, lock
    /// and access type.
    /// </summary>
    public class AuditTrailFactory : PeldaZo.DBO.Audit.AuditTrailFactory
    {
        #region Constructor

        /// <summary>
        /// The instance is created when the type initialises, so the SHA-256 object exists before
        /// any event is built.
        /// </summary>
        static private AuditTrailFactory _instance = new PeldaZo.AutoTraq.DBO.AuditTrailFactory();
        /// <summary>
        /// A single HashAlgorithm instance is shared by every caller of the singleton.
        /// </summary>
        private HashAlgorithm hashAlgo = null;

        protected AuditTrailFactory()
        {
            hashAlgo = SHA256.Create();
        }

        static public AuditTrailFactory Instance
        {
            get
            {
                return _instance;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Get the database instance ID
        /// </summary>
        public Guid DBInstanceID
        {
            get
            {
                return DatabaseInstanceIDProvider.Current.GetID();
            }
        }

        public Action<int, string> Logger { get; set; }

        #endregion

        #region Main Public Method

        /// <summary>
        /// Builds an Audit event.
        /// </summary>
        /// <param name="accessTime"></param>
        /// <param name="accessFob"></param>
        /// <param name="accessedLock"></param>
        /// <param name="accessType"></param>
        /// <returns></returns>
        public override IAuditEvent CreateEvent(DateTimeOffset accessTime, IFobInfo accessFob,
            ILock accessedLock, AccessType accessType, IUser user, object preProcessingInfo)
        {
            //Build an audit trail ID that is guaranteed to be unique
            Guid auditTrailID = BuildAuditTrailID(accessTime, accessFob, accessedLock, accessType);

            AuditEvent auditEvent = new AuditEvent(auditTrailID, accessTime, accessFob, accessedLock, accessType,
                preProcessingInfo, this, DBInstanceID, Logger);
            auditEvent.User = user;

            return auditEvent;
        }

        public override IAuditEvent CreateEvent(System.DateTimeOffset accessTime, IFobInfo accessFob, ILock accessedLock, AccessType accessType, object preProcessingInfo)
        {
            // The overloads all funnel into the full version, passing null for the user or the
            // pre-processing info.
            return CreateEvent(accessTime, accessFob, accessedLock, accessType, null, preProcessingInfo);
        }

        public override IAuditEvent CreateEvent(System.DateTimeOffset accessTime, IFobInfo accessFob, ILock accessedLock, AccessType accessType, IUser user)
        {
            return CreateEvent(accessTime, accessFob, accessedLock, accessType, user, null);
        }

        public override IAuditEvent CreateEvent(System.DateTimeOffset accessTime, IFobInfo accessFob, ILock accessedLock, AccessType accessType)
        {
            return CreateEvent(accessTime, accessFob, accessedLock, accessType, null, null);
        }

        /// <summary>
        /// BUilds an audit event ID
        /// </summary>
        /// <param name="accessTime"></param>
        /// <param name="accessFob"></param>
        /// <param name="accessedLock"></param>
        /// <param name="accessType"></param>
        /// <returns></returns>
        private Guid BuildAuditTrailID(DateTimeOffset accessTime, IFobInfo accessFob, ILock accessedLock, AccessType accessType)
        {
            //Create an empty byte array to store the components of the ID in.
            byte[] auditTrailBytes = new byte[16];

            //Encode the time
            byte timeYearHigh = (byte)((accessTime.Year / 256) & 0x0F); //Bitmask just 4 bits
            // The year is split into a 4-bit high part and an 8-bit low part, so only 12 bits
            // survive; for 2024 the high part is 7 and the low part is 232, and years from 4096 on
            // wrap.
            byte timeYearLow = (byte)(accessTime.Year % 256);  //LObits of year encoded as 1 byte
            byte timeMonth = (byte)(accessTime.Month);

            // Bytes 10 to 15 are never hashed over, so they keep the readable timestamp: 12 bits
            // of year, 4 of month, 5 of day, 5 of hour, 6 of minute, 6 of second.
            auditTrailBytes[10] = (byte)((timeYearHigh << 4) | (timeYearLow & 0xF0) >> 4);
            auditTrailBytes[11] = (byte)(((timeYearLow & 0x0F) << 4) | (timeMonth & 0x0F));
            // The hour takes 5 bits: its top three bits end this byte and its low two bits start
            // the next one.
            auditTrailBytes[12] = (byte)(((accessTime.Day & 0x1F) << 3) | ((accessTime.Hour & 0x1C) >> 2));
            auditTrailBytes[13] = (byte)(((accessTime.Hour & 0x03) << 6) | (accessTime.Minute & 0x3F));
            // Seconds fill the top six bits; the low two bits stay zero.
            auditTrailBytes[14] = (byte)((accessTime.Second & 0x3F) << 2);
            auditTrailBytes[15] = (byte)((int)accessType >> 8); //The access type's second byte, where the upper 8 milliseconds would go

            //Encode the fob type
            auditTrailBytes[8] = (byte)(accessFob.Type.TypeID);

            //Encode the access type
            auditTrailBytes[9] = (byte)accessType;

            //Copy the encoded fob ID
            Array.Copy(accessFob.EncodedBytes, 0, auditTrailBytes, 4, 4);

            //Encode lock ID
            byte[] lockIDbytes = accessedLock.GetFactory().GetEncodedBytes(accessedLock.GetLockIDBytes());
            // The lock ID is copied after the fob bytes, so a lock ID longer than 4 bytes
            // overwrites the start of the fob ID, and one longer than 16 bytes throws.
            Array.Copy(lockIDbytes, 0, auditTrailBytes, 0, lockIDbytes.Length);

            //Hash and encrypt the lower 10 bytes to anonymize the data
            byte[] hash;
            lock (hashAlgo)
            {
                hash = hashAlgo.ComputeHash(auditTrailBytes, 0, auditTrailBytes.Length);
            }

            // Each of the first ten bytes is folded from three SHA-256 bytes 11 apart, at most
            // index 31, which stays inside the 32-byte hash.
            for (int index = 0; index < 10; index++)
            {
                auditTrailBytes[index] = (byte)(hash[index] ^ hash[index + 11] ^ hash[index + 22]);
            }

            //Finally, do something tiny to encrypt the lock ID hash part a little more
            auditTrailBytes[0] = (byte)(auditTrailBytes[6] ^ hash[10]);
            // This runs after the loop, so the loop's values in bytes 0 and 9 are overwritten;
            // byte 9 mixes byte 15 (the access type's second byte) with a hash byte.
            auditTrailBytes[9] = (byte)(auditTrailBytes[15] ^ hash[21]);

            //Finished, convert to a guid unique ID
            Guid guid = new Guid(auditTrailBytes);

            return guid;
        }

        #endregion
    }
}
