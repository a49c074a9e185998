using System;

using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    /// <summary>
    /// A fob whose type must be Standard Route, Standard Zone, P1 or Gen1 from the type's own
    /// factory.
    /// </summary>
    public class StandardFob
    : FOBInfo, IStandardFob
    {
        /// <summary>
        /// Build a Standard Fob Information object.
        /// </summary>
        /// <param name="distributor">The fob distributor information.</param>
        /// <param name="fobType">The fob type.</param>
        /// <param name="keyCode">The key code.</param>
        /// <param name="keyIndex">The key index.</param>
        /// <param name="factory">The owning factory.</param>
        protected internal StandardFob(IDistributor distributor, IFobType fobType, int keyCode, int keyIndex, FobFactory factory)
            : base(distributor, fobType, keyCode, keyIndex, factory)
        {
            // Compared against the fob type's own factory, so the allowed types come from whatever
            // factory created it.
            FobTypeFactory ftf = fobType.GetFactory();

            if ((fobType.CompareTo(ftf.StandardRoute) != 0) && (fobType.CompareTo(ftf.StandardZone) != 0) && (fobType.CompareTo(ftf.P1) != 0) && (fobType.CompareTo(ftf.Gen1) != 0))
                throw new ArgumentException("The fob type must be either Standard Route or Standard Zone (or specialty P1 of Gen1 fob)", "fobType");
        }
    }
}
