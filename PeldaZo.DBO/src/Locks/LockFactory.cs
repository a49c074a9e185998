using System;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.DBO.Locks
{
    /// <summary>
    /// Creates locks from their id or from the four bytes a device holds. A device keeps the id
    /// big-endian, each byte XOR-ed with 45 23 12 32 (the same mask the audit trail records use,
    /// so an id of 0 is stored as the mask itself).
    /// </summary>
    public abstract class LockFactory : IDBOFactory
    {
        private static readonly byte[] DeviceMask = { 0x45, 0x23, 0x12, 0x32 };

        public abstract ILock CreateLockFromEncodedBytes(byte[] bytes);

        public abstract ILock CreateLockFromEncodedBytes(byte[] bytes, IFobInfo routeFob, IFobInfo zoneFob);

        public abstract ILock CreateLockFromEncodedLockID(int encodedID);

        public abstract ILock CreateLockFromEncodedLockID(int encodedID, IFobInfo routeFob, IFobInfo zoneFob);

        public abstract ILock CreateLockFromLockID(int lockId);

        public abstract ILock CreateLockFromLockID(int lockId, IFobInfo routeFob, IFobInfo zoneFob);

        /// <summary>
        /// Lock id bytes to the device form.
        /// </summary>
        public byte[] GetEncodedBytes(byte[] lockIdBytes)
        {
            return ApplyDeviceMask(lockIdBytes);
        }

        /// <summary>
        /// Device form to lock id bytes.
        /// </summary>
        public byte[] GetDecodedBytes(byte[] encodedBytes)
        {
            return ApplyDeviceMask(encodedBytes);
        }

        /// <summary>
        /// An encoded id (the device bytes read as one big-endian int) back to its four bytes.
        /// </summary>
        public byte[] ConvertLockIDToBytes(int encodedID)
        {
            return new byte[] { (byte)(encodedID >> 24), (byte)(encodedID >> 16), (byte)(encodedID >> 8), (byte)encodedID };
        }

        private static byte[] ApplyDeviceMask(byte[] bytes)
        {
            byte[] result = new byte[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
                result[i] = (byte)(bytes[i] ^ DeviceMask[i % DeviceMask.Length]);
            return result;
        }
    }
}
