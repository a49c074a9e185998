using System;

using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    /// <summary>
    /// A basic implementation of a distributor.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DistributorID} : {Code,nq} : {Name}{!IsComplete?\" --> Incomplete!!\":\"\",nq}")]
    public class Distributor
    : DBObject, IDistributor
    {
        #region -- Member Variables --
        private DistributorFactory _factory;
        #endregion

        #region -- Public Interface --
        /// <summary>
        /// Get the factory that owns the distributor.
        /// </summary>
        /// <returns>Returns a DistributorFactory.</returns>
        public DistributorFactory GetFactory()
        {
            return _factory;
        }

        /// <summary>
        /// Build a distributor from the supplied parameters.
        /// </summary>
        /// <param name="uniqueId">The unique id.</param>
        /// <param name="distributorID">Distributor id.</param>
        /// <param name="code">Distributor code (3-character code)</param>
        /// <param name="name">Distributor name.</param>
        /// <param name="contact">The contact person.</param>
        /// <param name="phone">Phone number.</param>
        /// <param name="address">The distributor address.</param>
        /// <param name="factory">The owning factory.</param>
        protected internal Distributor(IComparable uniqueId, int distributorID, string code, string name, string contact, string phone, string address, DistributorFactory factory)
        :base(uniqueId)
        {
            // The factory must be set before the check below, which uses it to confirm that the id
            // and code agree in both directions. For example, id 27 must map to "BB" and "BB" must
            // map back to 27.
            if (factory == null)
                throw new ArgumentNullException("factory", "The factory must be a valid instance of a class the extends DistributorFactory");
            _factory = factory;
            if ((factory.DistributorCodeFromId(distributorID) != code) || (factory.DistributorIdFromCode(code) != distributorID))
                throw new ArgumentException("The distributor id doesn't match the distributor code");

            this.DistributorID = distributorID;
            this.Code = code;
            this.Name = name;
            this.Contact = contact;
            this.Phone = phone;
            this.Address = address;
            // Builds the cached ToString value now. Because it is cached, later changes to Name
            // are not reflected until the format changes.
            this.SetDisplayFormat("{0}");
        }

        /// <summary>
        /// Used to make a distributor into the blank distributor
        /// </summary>
        internal void MakeBlank()
        {
            // Runs after construction, so these values bypass the id/code consistency check done
            // in the constructor.
            this.DistributorID = 2047;
            this.Code = "ZZZ";
            this.Name = this.Code;
            this.Address = "";
            this.Contact = "";
            this.Phone = "";
            _cachedToStringValue = string.Format(_displayFormat, this.Code, this.Name);
        }

        /// <summary>
        /// Gets the Distributor ID
        /// </summary>
        public int DistributorID { get; private set; }

        /// <summary>
        /// Gets the distributors 3-character code.
        /// </summary>
        public string Code { get; private set; }

        /// <summary>
        /// Gets or sets the distributor name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the distributors contact.
        /// </summary>
        public string Contact { get; set; }

        /// <summary>
        /// Gets or sets the phone number of the distributor.
        /// </summary>
        public string Phone { get; set; }

        /// <summary>
        /// Gets or sets the address of the distributor.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Sets the display format for use in ToString() (for data-bindings).
        /// </summary>
        /// <param name="format">The format string to use in ToString().</param>
        public void SetDisplayFormat(string format)
        {
            // Recomputed only when the format differs. {0} is Code and {1} is Name, captured at
            // this moment.
            if (_displayFormat != format)
            {
                _displayFormat = format;
                _cachedToStringValue = string.Format(_displayFormat, this.Code, this.Name);
            }
        }

        /// <summary>
        /// Get the string value of the distributor.
        /// </summary>
        /// <returns>Returns the Code for the distributor (a three character string).</returns>
        public override string ToString()
        {
            return _cachedToStringValue;
        }

        #region -- Extra safety --
        /// <summary>
        /// The implicit conversions throw NullReferenceException for a null instance.
        /// </summary>
        static public implicit operator string(Distributor instance)
        {
            return instance.Code;
        }

        static public implicit operator Int32(Distributor instance)
        {
            return instance.DistributorID;
        }

        #endregion
        #endregion

        #region -- Private Members
        #region -- Member Variables --
        private string _displayFormat;
        private string _cachedToStringValue;
        #endregion
        #endregion
    }
}
