using System;
using System.Linq.Expressions;
using System.Diagnostics;

using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    /// <summary>
    /// Represents a type of fob.
    /// </summary>    
    [DebuggerDisplay("FobType={TypeName}; Id={TypeID};")]
    public class FOBType
    : DBObject, IFobType
    {
        #region -- Non-Static Members --
        #region -- Member Variables --
        private FobTypeFactory _factory;
        #endregion
        #region -- Public Interface Members --
        /// <summary>
        /// Build a FobType.
        /// </summary>
        /// <param name="fobTypeId">Unique ID for the FobType.</param>
        /// <param name="fobType">Short string that describes the FobType.</param>
        /// <param name="supportsConstraints">Does the FOB Type Support Constraints.</param>
        /// <param name="swVersion">The SW version for the FobType.</param>
        /// <param name="lastSN">The last serial number for the FobType.</param>
        /// <param name="factory">The factory that owns this instance.</param>
        protected internal FOBType(int fobTypeId, string fobType, bool supportsConstraints, int lastSN, string swVersion, FobTypeFactory factory)
        : base(fobTypeId)
        {
            if (factory == null)
                throw new ArgumentNullException("factory", "The factory must be a valid instance of a class that extends FobTypeFactory");
            _factory = factory;
            this.TypeName = fobType;
            this.SupportsConstraints = supportsConstraints;
            this.SoftVersion = swVersion;
            this.LastSN = lastSN;
        }
        #endregion
        #endregion
        #region -- IFobType --
        public FobTypeFactory GetFactory()
        {
            return _factory;
        }

        /// <summary>
        /// The (cached) unique identifier for the fob type.
        /// </summary>
        public int TypeID { get { return (int)base.UniqueId; } }

        public string TypeName { get; private set; }

        /// <summary>
        /// The first character of the name. It throws for an empty name.
        /// </summary>
        public string TypeLabel
        {
            get
            {
                return TypeName.Substring(0, 1);
            }
        }

        /// <summary>
        /// Software version.
        /// </summary>
        public string SoftVersion { get; set; }

        /// <summary>
        /// Does the Fob support constraints.
        /// </summary>
        public bool SupportsConstraints { get; set; }

        /// <summary>
        /// Last serial number assigned by the factory
        /// </summary>
        public int LastSN { get; set; }

        #endregion
        #region -- Overrides --
        /// <summary>
        /// A string representation of this instance.
        /// </summary>
        /// <returns>A string representation of this instance.</returns>
        public override string ToString()
        {
            return this.TypeName;
        }        

        #endregion
        #region -- Implicit Convert Operators --
        /// <summary>
        /// An explicit conversion operator that returns the Id for a given instance.
        /// </summary>
        /// <param name="instance">The instance to convert to an Id.</param>
        /// <returns>The Id assigned to this instance.</returns>
        public static explicit operator int(FOBType instance)
        {
            // Both explicit operators throw NullReferenceException for a null instance.
            return instance.TypeID;
        }

        /// <summary>
        /// An explicit conversion operator that returns the TypeCode (string) for a given instance.
        /// </summary>
        /// <param name="instance">The instance to convert to an Id.</param>
        /// <returns>The Id assigned to this instance.</returns>
        public static explicit operator string(FOBType instance)
        {
            return instance.TypeName;
        }

        /// <summary>
        /// Override Equals
        /// </summary>
        /// <param name="obj">Another IFobType-derived object to compare.</param>
        /// <returns>Returns <c>true</c> if <c>obj</c> is the <b>same</b> as this instance, <b>else</b> <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            IFobType other = obj as IFobType;
            if (other == null)
                return false;
            // Equal only when both the id and the case-insensitive name match. The hash uses only
            // the id, which stays consistent with that rule.
            if ((this.TypeID == other.TypeID) && (string.Compare(this.TypeName, other.TypeName, true) == 0))
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            return this.TypeID.GetHashCode();
        }
        #endregion
    }
}
