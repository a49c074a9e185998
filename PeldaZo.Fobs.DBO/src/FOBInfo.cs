using System;

using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    /// <summary>
    /// A fob: its distributor, type, key code and key index.
    /// <para/>
    /// The four bytes a device holds: byte 0 is the key index (the master ID of a zone fob);
    /// bytes 1 to 3 hold 23 bits, the 11-bit distributor id above the 12-bit key code. Bit 7 of
    /// byte 1 is left clear (devices use it to mark an AutoTraq zone fob). An erased key reads
    /// all ones, which is distributor 2047, the blank distributor.
    /// </summary>
    public class FOBInfo
    : DBObject, IFobInfo
    {
        #region -- Member Variables --
        private readonly FobFactory _factory;
        #endregion

        #region -- Public Interface --
        protected internal FOBInfo(IDistributor dist, IFobType fobType, int keyCode, int keyIndex, FobFactory factory)
        : base(MakeUniqueKey(dist, fobType, keyCode, keyIndex))
        {
            _factory = factory;
            this.Distributor = dist;
            this.Type = fobType;
            this.KeyCode = keyCode;
            this.KeyIndex = keyIndex;
            // Built once the parts above are set, so that an override can read them.
            this.KeyLabel = GenerateKeyLabel();
        }

        public IDistributor Distributor { get; private set; }

        public IFobType Type { get; private set; }

        public int KeyCode { get; private set; }

        public int KeyIndex { get; private set; }

        /// <summary>
        /// A new array on every call; callers change the bytes they get.
        /// </summary>
        public byte[] EncodedBytes
        {
            get { return EncodeToBytes(); }
        }

        public string KeyLabel { get; private set; }

        /// <summary>
        /// A key that holds the blank distributor (an erased or unprogrammed key).
        /// </summary>
        public virtual bool IsBlankKey()
        {
            return this.Distributor.DistributorID == this.Distributor.GetFactory().GetBlankDistributor().DistributorID;
        }

        public virtual bool IsAutotraq()
        {
            return IsType(this.Type.GetFactory().AutoTraqRoute) || IsType(this.Type.GetFactory().AutoTraqZone);
        }

        public virtual bool IsStandard()
        {
            return IsType(this.Type.GetFactory().StandardRoute) || IsType(this.Type.GetFactory().StandardZone);
        }

        public virtual bool IsEconomy()
        {
            return IsType(this.Type.GetFactory().Economy);
        }

        public virtual bool IsP1()
        {
            return IsType(this.Type.GetFactory().P1);
        }

        public virtual bool IsRoute()
        {
            FobTypeFactory ftf = this.Type.GetFactory();
            return IsType(ftf.AutoTraqRoute) || IsType(ftf.StandardRoute) || IsType(ftf.SwitchRouteEmulator);
        }

        public virtual bool IsZone()
        {
            return IsType(this.Type.GetFactory().AutoTraqZone) || IsType(this.Type.GetFactory().StandardZone);
        }

        public virtual bool IsEmulated()
        {
            return false;
        }

        public FobFactory GetFactory()
        {
            return _factory;
        }

        public override string ToString()
        {
            return this.KeyLabel;
        }
        #endregion

        #region -- Protected Members --
        /// <summary>
        /// The label printed on the key: distributor code and key code, e.g. "ABC0042".
        /// </summary>
        protected virtual string GenerateKeyLabel()
        {
            return this.Distributor.Code + this.KeyCode.ToString("D4");
        }

        protected virtual byte[] EncodeToBytes()
        {
            int bits = ((this.Distributor.DistributorID & 0x7FF) << 12) | (this.KeyCode & 0xFFF);
            return new byte[] { (byte)this.KeyIndex, (byte)((bits >> 16) & 0x7F), (byte)(bits >> 8), (byte)bits };
        }
        #endregion

        #region -- Internal Members --
        /// <summary>
        /// The unique id of a fob, also the key DefaultFobFactory.GenerateUniqueKey gives.
        /// </summary>
        internal static IComparable MakeUniqueKey(IDistributor dist, IFobType fobType, int keyCode, int keyIndex)
        {
            return string.Format("{0}:{1}:{2}:{3}", dist.DistributorID, fobType.TypeID, keyCode, keyIndex);
        }

        private bool IsType(IFobType fobType)
        {
            return this.Type.CompareTo(fobType) == 0;
        }
        #endregion
    }
}
