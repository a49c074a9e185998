using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    public class FobSafeKeypadEmulator
    : FOBInfo
    {
        #region -- Public Interface --

        /// <summary>
        /// Build a Fob Safe Keypad Emulator from the supplied information.
        /// </summary>
        /// <param name="dist"></param>
        /// <param name="fobType"></param>
        /// <param name="keyCode"></param>
        /// <param name="keyIndex"></param>
        /// <param name="factory"></param>
        protected internal FobSafeKeypadEmulator(IDistributor dist, IFobType fobType, int keyCode, int keyIndex, FobFactory factory)
        : base(dist, fobType, keyCode, keyIndex, factory)
        {
        }

        /// <summary>
        /// Key index 0xFF and 0xFE get fixed labels. Every other index is labelled "Keypad Access".
        /// </summary>
        protected override string GenerateKeyLabel()
        {
            string label = "Keypad Access";

            switch(KeyIndex)
            {
                case 0xFF:
                    label = "FACTORY CODE";
                    break;
                case 0xFE:
                    label = "USER CODE";
                    break;
                default:
                    label = "Keypad Access";
                    break;
            }
            return label;
        }


        protected override byte[] EncodeToBytes()
        {
            return base.EncodeToBytes();
        }

        /// <summary>
        /// Is the FOB emulated.
        /// </summary>
        /// <returns><c>true</c> if it is emulated, else <c>false</c>.</returns>
        public override bool IsEmulated()
        {
            return true;
        }
        #endregion
        #region -- Properties --
        #endregion
        #region -- Member Variables --
        #endregion
    }
}
