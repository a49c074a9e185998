using System;

using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    /// <summary>
    /// Creates the fob class that fits each fob type, and decodes fobs from device bytes (the
    /// layout is described on FOBInfo).
    /// </summary>
    public class DefaultFobFactory
    : FobFactory
    {
        protected DefaultFobFactory()
        {
        }

        /// <summary>
        /// The registered fob type factory, else the default one.
        /// </summary>
        public FobTypeFactory FobTypeFactory
        {
            get { return (Repository.GetFactory(typeof(FobTypeFactory)) as FobTypeFactory) ?? DefaultFobTypeFactory.Instance; }
        }

        /// <summary>
        /// The registered distributor factory, else the default one.
        /// </summary>
        private static DistributorFactory GetDistributorFactory()
        {
            return (Repository.GetFactory(typeof(DistributorFactory)) as DistributorFactory) ?? DefaultDistributorFactory.Instance;
        }

        public override IFobInfo CreateFobInfo(IDistributor distributor, IFobType fobtype, int keycode, int keyindex)
        {
            FobTypeFactory ftf = fobtype.GetFactory();
            if (fobtype.CompareTo(ftf.StandardRoute) == 0 || fobtype.CompareTo(ftf.StandardZone) == 0
                || fobtype.CompareTo(ftf.P1) == 0 || fobtype.CompareTo(ftf.Gen1) == 0)
                return new StandardFob(distributor, fobtype, keycode, keyindex, this);
            if (fobtype.CompareTo(ftf.Economy) == 0)
                return new EconomyFob(distributor, fobtype, keycode, keyindex, this);
            if (fobtype.CompareTo(ftf.FobSafeKeypadEmulator) == 0)
                return new FobSafeKeypadEmulator(distributor, fobtype, keycode, keyindex, this);
            if (fobtype.CompareTo(ftf.AutoTraqRoute) == 0 || fobtype.CompareTo(ftf.AutoTraqZone) == 0)
                return new AutoTraqFob(distributor, fobtype, keycode, keyindex, this);
            return new FOBInfo(distributor, fobtype, keycode, keyindex, this);
        }

        /// <summary>
        /// Decodes the four device bytes of a key. Distributor 2047 (all bits set) and 0 (never
        /// issued) give the blank distributor.
        /// </summary>
        public override IFobInfo FobInfoFromBytes(byte[] bytes, IFobType fobType)
        {
            int bits = ((bytes[1] & 0x7F) << 16) | (bytes[2] << 8) | bytes[3];
            int distributorID = bits >> 12;
            DistributorFactory distributors = GetDistributorFactory();
            IDistributor distributor = (distributorID == 0 || distributorID == 2047)
                ? distributors.GetBlankDistributor()
                : distributors.CreateDistributor(distributorID);
            return CreateFobInfo(distributor, fobType, bits & 0xFFF, bytes[0]);
        }

        public override bool UpdateAutoTraqFobProperties(IAutoTraqFob fob, IAutoTraqFobProperties autoTraqProperties)
        {
            AutoTraqFob atFob = fob as AutoTraqFob;
            return atFob != null && atFob.ApplyFobProperties(autoTraqProperties);
        }

        public override bool UpdateAutoTraqFobReportedConstraints(IAutoTraqFob fob, IFobConstraints constraints, DateTimeOffset expirationTime)
        {
            AutoTraqFob atFob = fob as AutoTraqFob;
            return atFob != null && atFob.ApplyReportedConstraints(constraints, expirationTime);
        }

        /// <summary>
        /// The key a fob with these parts is known by; equal to that fob's UniqueId.
        /// </summary>
        protected IComparable GenerateUniqueKey(IDistributor distributor, IFobType fobtype, int keycode, int keyindex)
        {
            return FOBInfo.MakeUniqueKey(distributor, fobtype, keycode, keyindex);
        }
    }
}
