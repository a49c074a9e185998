using System;

using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    /// <summary>
    /// Default Distributor Factory.
    /// </summary>
    public class DefaultDistributorFactory
    : DistributorFactory
    {
        #region -- Instance and Initialization -- 
        private static readonly DefaultDistributorFactory _instance;        

        static DefaultDistributorFactory()
        { 
            _instance = new DefaultDistributorFactory();
        }

        protected DefaultDistributorFactory()
        {
        }
        #endregion

        #region -- Wait-for-safety code --
        private object lazyBlankLock = new object();
        private IDistributor _blankDistributor;
        #endregion

        #region -- Non-Static Members --

        #region -- Public Interface --
        /// <summary>
        /// Get an instance of the DistributorFactory.
        /// </summary>
        public static DefaultDistributorFactory Instance
        {
            get { return _instance; }
        }
        #endregion

        #region -- DistributorFactory --
        /// <summary>
        /// Create a IDistributor that has no DB Key.
        /// </summary>
        /// <param name="distributorId">The Distributor Id.</param>
        /// <returns>Returns an IDistributor instance.</returns>
        public override IDistributor CreateDistributor(int distributorId)
        {
            string code = this.DistributorCodeFromId(distributorId);
            // The id doubles as the unique id and the code doubles as the name. The constructor's
            // round-trip check throws for ids whose code does not map back.
            return new Distributor(distributorId, distributorId, code, code, null, null, null, this);
        }

        /// <summary>
        /// Create a Distributor with no DB key instance using the DistributorCode to get the Id.
        /// </summary>
        /// <param name="distributorCode">The distributor code.</param>
        /// <returns>Returns an IDistributor instance.</returns>
        public override IDistributor CreateDistributor(string distributorCode)
        {
            int id = this.DistributorIdFromCode(distributorCode);
            return new Distributor(id, id, distributorCode, distributorCode, null, null, null, this);
        }

        /// <summary>
        /// Create an IDistributor that has no DB key and a name.
        /// </summary>
        /// <param name="distributorID">The distributor id.</param>
        /// <param name="name">The distributor name.</param>
        /// <returns>Returns an IDistributor instance.</returns>
        /// <seealso cref="CreateDistributor(int)"/>
        public override IDistributor CreateDistributor(int distributorID, string name)
        {
            string code = this.DistributorCodeFromId(distributorID);
            return new Distributor(distributorID, distributorID, code, name, null, null, null, this);
        }

        /// <summary>
        /// Create an IDistributor that has no DB key and a name, using the DistributorCode to get the Id.
        /// </summary>
        /// <param name="distributorCode">The distributor code.</param>
        /// <param name="name">The distributor name.</param>
        /// <returns>Returns an IDistributor instance.</returns>
        /// <seealso cref="CreateDistributor(string)"/>
        public override IDistributor CreateDistributor(string distributorCode, string name)
        {
            int id = this.DistributorIdFromCode(distributorCode);
            return new Distributor(id, id, distributorCode, name, null, null, null, this);
        }

        /// <summary>
        /// Provide a full method for creation of a distributor.
        /// </summary>
        /// <param name="uniqueId">The unique id of the distributor.</param>
        /// <param name="distributorID">The distributor id.</param>
        /// <param name="name">The distributor name.</param>
        /// <param name="contact">The contact name.</param>
        /// <param name="phone">The phone number for the distributor.</param>
        /// <returns>Returns a new IDistributor instance.</returns>
        public virtual IDistributor CreateDistributor(IComparable uniqueId, int distributorID, string code, string name, string contact, string phone, string address)
        {
            return new Distributor(uniqueId, distributorID, code, name, contact, phone, address, this);
        }

        /// <summary>
        /// Gets the blank Distributor.
        /// </summary>
        /// <returns>Returns an IDistributor instance.</returns>
        public override IDistributor GetBlankDistributor()
        {
            IDistributor d;

            // Double-checked lazy creation, so that concurrent callers share a single blank
            // instance.
            if (_blankDistributor == null)
            {
                lock (lazyBlankLock)
                {
                    if (_blankDistributor == null)
                    {
                        // Built through the normal path with the real code for 2047, so it passes
                        // the constructor check before MakeBlank replaces the code.
                        d = this.CreateDistributor(2047, 2047, DistributorCodeFromId(2047), "", "", "", "");
                        ((Distributor)d).MakeBlank();
                        _blankDistributor = d;
                    }
                }
            }
            return _blankDistributor;
        }

        /// <summary>
        /// Gets the default code for an id.
        /// </summary>
        /// <param name="distributorId">The distributor id.</param>
        /// <returns>Returns a 2 or 3 character string the represents the code.</returns>
        public override string DistributorCodeFromId(int distributorId)
        {
            // These ranges reorder ids before lettering and are the exact inverse of the remapping
            // in DistributorIdFromCode. Both must change together. For example, 27 becomes 28
            // ("BB"), 40 becomes 67 ("CO"), and 78 becomes 27 ("BA").
            if (distributorId >= 27 && distributorId < 40)
            {
                distributorId = distributorId + 1;
            }
            else if (distributorId >= 40 && distributorId < 52)
            {
                distributorId = distributorId + 27;
            }
            else if (distributorId >= 52 && distributorId < 66)
            {
                distributorId = distributorId + 1;
            }
            else if (distributorId >= 66 && distributorId < 78)
            {
                distributorId = distributorId - 25;
            }
            else if (distributorId == 78)
            {
                distributorId = 27;
            }

            int[] places = new int[3];
            // Base-26 digits run 1 to 26 (A to Z). The hundreds place is capped at 26, so ids
            // above 17576 do not produce letters past Z.
            places[2] = ((distributorId - 1) / 676) + 1;
            if (places[2] > 26)
                places[2] = 26;
            places[1] = ((distributorId - ((places[2] - 1) * 676) - 1) / 26) + 1;
            if (places[1] > 26)
                places[1] = 26;
            // A remainder of 0 means Z (26). For example, id 26 gives places [26,1,1], which is
            // "AZ".
            places[0] = distributorId % 26;
            if (places[0] == 0)
                places[0] = 26;

            char[] code;
            // Ids up to 676 give two letters, and the first letter comes from places[1]. Id 677
            // gives "BAA".
            if (places[2] <= 1)
            {   // 2 digit code...
                code = new char[2];
                code[0] = (char)((byte)'A' + (places[1] - 1));
                code[1] = (char)((byte)'A' + (places[0] - 1));
            }
            else
            {   // 3 digit code...
                code = new char[3];
                code[0] = (char)((byte)'A' + (places[2] - 1));
                code[1] = (char)((byte)'A' + (places[1] - 1));
                code[2] = (char)((byte)'A' + (places[0] - 1));
            }
            return new string(code);
        }

        /// <summary>
        /// Gets the default id for a code
        /// </summary>
        /// <param name="distributorCode">The code string.</param>
        /// <returns>Returns an integer that represents the id.</returns>
        public override int DistributorIdFromCode(string distributorCode)
        {
            char[] code = distributorCode.ToCharArray();
            int[] places = new int[code.Length];
            int i;

            for (i = 0; i < code.Length; i++)
            {
                // places[0] is the last character. Values are zero-based here, with A = 0.
                places[i] = code[code.Length - i - 1] - 65;
            }
            int id = 0;

            if (places.Length == 2)
            {
                id = (places[1] * 26) + places[0] + 1;
            }
            else if (places.Length == 3)
            {
                id = (places[2] * 676) + (places[1] * 26) + places[0] + 1;
            }
            else
            {
                id = places[0] + 1;
            }
            // This reverses the remapping in DistributorCodeFromId. For example, "BB" gives 28,
            // which maps back to 27.
            if (id >= 28 && id < 41)
            {
                id = id - 1;
            }
            else if (id >= 41 && id < 53)
            {
                id = id + 25;
            }
            else if (id >= 53 && id < 67)
            {
                id = id - 1;
            }
            else if (id >= 67 && id <= 78)
            {
                id = id - 27;
            }
            else if (id == 27)
            {
                id = 78;
            }
            return id;            
        }
        #endregion
        #endregion
    }
}
