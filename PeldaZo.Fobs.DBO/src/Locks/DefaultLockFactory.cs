/*
 * Turns lock IDs into Lock objects. Encoded forms are unmasked first with the base class's device
 * mask, and the overloads without fobs pass null route and zone fobs.
 */
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;

namespace PeldaZo.Locks.DBO
{
    /// <summary>
    /// Creates plain locks; encoded ids and bytes are decoded first.
    /// </summary>
    public class DefaultLockFactory
    : LockFactory
    {
        protected DefaultLockFactory()
        {
        }

        public override ILock CreateLockFromEncodedBytes(byte[] bytes)
        {
            return CreateLockFromEncodedBytes(bytes, null, null);
        }

        public override ILock CreateLockFromEncodedBytes(byte[] bytes, IFobInfo routeFob, IFobInfo zoneFob)
        {
            return new Lock(GetDecodedBytes(bytes), routeFob, zoneFob, this);
        }

        public override ILock CreateLockFromEncodedLockID(int encodedID)
        {
            return CreateLockFromEncodedLockID(encodedID, null, null);
        }

        public override ILock CreateLockFromEncodedLockID(int encodedID, IFobInfo routeFob, IFobInfo zoneFob)
        {
            // Split big-endian, then unmasked: encoded 0x45231232 gives bytes 45 23 12 32, which
            // XOR back to 00 00 00 00, so lock ID 0.
            return CreateLockFromEncodedBytes(ConvertLockIDToBytes(encodedID), routeFob, zoneFob);
        }

        public override ILock CreateLockFromLockID(int lockId)
        {
            return CreateLockFromLockID(lockId, null, null);
        }

        public override ILock CreateLockFromLockID(int lockId, IFobInfo routeFob, IFobInfo zoneFob)
        {
            // A plain lock ID is used as it is, with no mask applied.
            return new Lock(lockId, routeFob, zoneFob, this);
        }
    }
}
