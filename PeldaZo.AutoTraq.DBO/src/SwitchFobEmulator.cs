using PeldaZo.Fobs.DBO;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// Simple class intended to allow a to be used as an emulation of an actual fob when needed
    /// or appropriate such as when setting up routefobs and zonefobs.  Technically this is really
    /// a regulart FobInfo object, so we may want to request that PeldaZo attach the constructor
    /// to the base class and restructure this class as a naked helper interface.
    /// <para/>
    /// This should remain a "real" class rathre than moving it inline with other factory stuff
    /// because it is montently possible that this may change to some kind of subclass of base
    /// fob info
    /// </summary>
    public class SwitchFobEmulator : FOBInfo
    {
        /// <summary>
        /// Dedicated constructor
        /// </summary>
        /// <param name="dist">distributer object</param>
        /// <param name="fobType">Fob type object</param>
        /// <param name="keyCode">the keycode</param>
        /// <param name="keyIndex">the specific keyindex</param>
        /// <param name="factory">the factory</param>
        protected internal SwitchFobEmulator( PeldaZo.DBO.Fobs.IDistributor dist, PeldaZo.DBO.Fobs.IFobType fobType, int keyCode, int keyIndex, PeldaZo.DBO.Fobs.FobFactory factory )
            : base( dist, fobType, keyCode, keyIndex, factory )
        {

        }

        /// <summary>
        /// Returns true always for this class because indeed it is really
        /// an emulated fob
        /// </summary>
        /// <returns>true, always, for this class</returns>
        public override bool IsEmulated() { return true; }
    }
}
