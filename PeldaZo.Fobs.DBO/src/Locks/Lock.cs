using System;

using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;

namespace PeldaZo.Locks.DBO
{
    /// <summary>
    /// A lock, identified by its lock ID, with the route and zone fobs it was set up with.
    /// </summary>
    public class Lock
    : DBObject, ILock
    {
        /// <summary>
        /// Fob safes are numbered in the block of lock IDs whose top byte is 0x7F.
        /// </summary>
        private const int FobSafeIDBlock = 0x7F;

        private readonly LockFactory _factory;

        protected internal Lock(int lockID, IFobInfo routeFob, IFobInfo zoneFob, LockFactory factory)
        : base(lockID)
        {
            _factory = factory;
            SetFobs(routeFob, zoneFob);
        }

        /// <summary>
        /// From the (decoded) lock ID bytes, most significant first.
        /// </summary>
        protected internal Lock(byte[] lockBytes, IFobInfo routeFob, IFobInfo zoneFob, LockFactory factory)
        : this(ToLockID(lockBytes), routeFob, zoneFob, factory)
        {
        }

        public int LockID
        {
            get { return (int)this.UniqueId; }
        }

        public byte[] GetLockIDBytes()
        {
            return _factory.ConvertLockIDToBytes(this.LockID);
        }

        public bool IsFobSafe
        {
            get { return ((this.LockID >> 24) & 0xFF) == FobSafeIDBlock; }
        }

        public IFobInfo RouteFob { get; private set; }

        public IFobInfo ZoneFob { get; private set; }

        public LockFactory GetFactory()
        {
            return _factory;
        }

        public override string ToString()
        {
            return this.LockID.ToString();
        }

        protected void SetFobs(IFobInfo routeFob, IFobInfo zoneFob)
        {
            this.RouteFob = routeFob;
            this.ZoneFob = zoneFob;
        }

        private static int ToLockID(byte[] lockBytes)
        {
            int id = 0;
            foreach (byte b in lockBytes)
                id = (id << 8) | b;
            return id;
        }
    }
}
