using System;

using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    /// <summary>
    /// A fob whose type must be the factory's Economy type.
    /// </summary>
    public class EconomyFob
    : FOBInfo, IEconomyFob
    {
        #region -- Non-Static Members --
        #region -- Member Variables --
        #endregion

        #region -- Public Interface --
        /// <summary>
        /// Build a Standard Fob Information object.
        /// </summary>
        /// <param name="distributor">The fob distributor information.</param>
        /// <param name="fobType">The fob type.</param>
        /// <param name="keyCode">The key code.</param>
        /// <param name="factory">The owning factory.</param>
        /// <seealso cref="IFobType"/>
        protected internal EconomyFob(IDistributor distributor, IFobType fobType, int keyCode, FobFactory factory)
        : base(distributor, fobType, keyCode, 0, factory)
        {
            // Checked against the Economy type of the fob type's own factory, not a global
            // instance. This constructor fixes the key index at 0.
            if (fobType.CompareTo(fobType.GetFactory().Economy) != 0)
                throw new ArgumentException("The fob type must be Economy", "fobType");
        }

        protected internal EconomyFob(IDistributor distributor, IFobType fobType, int keyCode, int keyIndex, FobFactory factory)
        :base(distributor, fobType, keyCode, keyIndex, factory)
        {
            if (fobType.CompareTo(fobType.GetFactory().Economy) != 0)
                throw new ArgumentException("The fob type must be Economy", "fobType");
        }
        #endregion
        #endregion
    }
}
