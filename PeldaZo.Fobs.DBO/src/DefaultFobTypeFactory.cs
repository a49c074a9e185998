using System;
using System.Collections.Generic;

using PeldaZo.DBO.Fobs;

namespace PeldaZo.Fobs.DBO
{
    public class DefaultFobTypeFactory
    : FobTypeFactory
    {
        #region -- Static members --
        static private FobTypeFactory _instance;

        #region -- Instance Access --
        /// <summary>
        /// Returns an instance of the DefaultFobTypeFactory object.
        /// </summary>
        static public FobTypeFactory Instance
        {
            get { return _instance; }
        }
        #endregion

        #region -- Instance Creation --
        /// <summary>
        /// Initializes the DefaultFobTypeFactory.
        /// </summary>
        static DefaultFobTypeFactory()
        { 
            _instance = new DefaultFobTypeFactory();

            DefaultFobTypeFactory sample = new DefaultFobTypeFactory();
            _instance = sample;
        }
        #endregion
        #endregion
        #region -- Change Tracking Members --
        #endregion
        #region -- Non-Static Members --

        #region -- Member Variables --
        private readonly IFobType _cachedUnknownFobType;
        private readonly IFobType _cachedEconomyFobType;
        private readonly IFobType _cachedP1FobType;
        private readonly IFobType _cachedStandardZoneFobType;
        private readonly IFobType _cachedStandardRouteFobType;
        private readonly IFobType _cachedAutoTraqZoneFobType;
        private readonly IFobType _cachedAutoTraqRouteFobType;
        private readonly IFobType _cachedGen1FobType;
        private readonly IFobType _cachedSwitchRouteEmulatorFobType;
        private readonly IFobType _cachedFobsafeKeypadEmulatorFobType;

        private readonly List<IFobType> _fobTypes;
        #endregion

        #region -- Public Interface --

        /// <summary>
        /// Build the Default Fob Type Factory, registering the known fob types.
        /// </summary>
        protected DefaultFobTypeFactory()
        {
            // The list must exist before the registrations below, because
            // CreateFobTypeFromDefinition enumerates it to detect duplicates.
            _fobTypes = new List<IFobType>();
            // Each call registers the type in _fobTypes and caches it. The ids and names must stay
            // unique: a repeated id with another name, or a repeated name with another id, throws.
            _cachedUnknownFobType = this.CreateFobTypeFromDefinition(-1, "Unknown", false);
            _cachedEconomyFobType = this.CreateFobTypeFromDefinition(0, "Economy", false);
            _cachedP1FobType = this.CreateFobTypeFromDefinition(1, "P1", false);
            _cachedAutoTraqRouteFobType = this.CreateFobTypeFromDefinition(2, "AutoTraq Route", true);
            _cachedAutoTraqZoneFobType = this.CreateFobTypeFromDefinition(3, "AutoTraq Zone", true);
            _cachedStandardRouteFobType = this.CreateFobTypeFromDefinition(4, "Standard Route", false);
            _cachedStandardZoneFobType = this.CreateFobTypeFromDefinition(5, "Standard Zone", false);
            _cachedGen1FobType = this.CreateFobTypeFromDefinition(6, "Gen-1 Fob", false);
            _cachedSwitchRouteEmulatorFobType = this.CreateFobTypeFromDefinition(7, "Switch Fob", false);
            _cachedFobsafeKeypadEmulatorFobType = this.CreateFobTypeFromDefinition(8, "Safe Keypad Access", false);
        }

        /// <summary>
        /// Find a FOB Type by type ID.  This is the only method that must be implemented by an
        /// inheritor in order to get all the functionality...
        /// </summary>
        /// <param name="typeid">The type associated with the fob type</param>
        /// <returns>The FOB Type associated with the ID.</returns>
        public override IFobType FobTypeFrom(int typeid)
        {
            foreach (IFobType ft in _fobTypes)
            {
                if (ft.TypeID == typeid)
                    return ft;
            }
            return null;
        }

        /// <summary>
        /// Find a FOB Type by case-insensitive string.
        /// </summary>
        /// <param name="typeCode">The case-insensitive string associated with the FobType.</param>
        /// <returns></returns>
        public override IFobType FobTypeFrom(string typeCode)
        {
            foreach (IFobType ft in _fobTypes)
            {
                if (string.Compare(ft.TypeName, typeCode, true) == 0)
                    return ft;
            }
            return null;
        }

        /// <summary>
        /// Enumerate all of the fob types for the factory.
        /// </summary>
        /// <returns>An IEnumerable for all the FobTypes defined in the factory.</returns>
        protected IEnumerable<IFobType> EnumerateFobTypes()
        {
            return _fobTypes;
        }

        /// <summary>
        /// Register a new FobType into the factory.
        /// </summary>
        /// <param name="fobType">The FobType to be registered.</param>
        protected void RegisterFobType(IFobType fobType)
        {
            _fobTypes.Add(fobType);
        }
        #endregion
        #endregion
        #region -- FobTypeFactory Members --

        #region -- Methods --

        #region -- Create --
        /// <summary>
        /// Creates a IFobType from the definition.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="fobType"></param>
        /// <param name="supportsConstraints"></param>
        /// <returns></returns>
        public override IFobType CreateFobTypeFromDefinition(int id, string fobType, bool supportsConstraints)
        {
            return this.CreateFobTypeFromDefinition(id, fobType, supportsConstraints, 0, "");
        }

        /// <summary>
        /// Creates a IFobType from the definition.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="fobType"></param>
        /// <param name="supportsConstraints"></param>
        /// <param name="lastSerialNo"></param>
        /// <param name="swVersion"></param>
        /// <returns></returns>
        public virtual IFobType CreateFobTypeFromDefinition(int id, string fobType, bool supportsConstraints, int lastSerialNo, string swVersion)
        {
            FOBType ft = null;

            // The cast assumes every registered type is a FOBType. Anything else in the list makes
            // the foreach throw InvalidCastException.
            foreach (FOBType t in this.EnumerateFobTypes())
            {
                if (t.TypeID == id)
                {
                    if (string.Compare(t.TypeName, fobType, true) == 0)
                    {   // We already have a match...  Return the item!
                        t.SoftVersion = swVersion;
                        t.SupportsConstraints = supportsConstraints;
                        t.LastSN = lastSerialNo;
                        ft = t;
                        break;
                    }
                    else
                    {
                        throw new Exception("A FOB Type with the type id " + id.ToString() + " is already defined but has a different name: " + t.TypeName);
                    }
                }
                else
                {
                    // Checked on every iteration, so a name clash with any entry throws, even
                    // after an earlier entry's id has already been compared.
                    if (string.Compare(t.TypeName, fobType, true) == 0)
                    {
                        throw new Exception("The FOB Type {" + fobType + "} is already defined but has a different fob type id: " + t.TypeID.ToString());
                    }
                }
            }
            if (ft == null)
            {
                ft = new FOBType(id, fobType, supportsConstraints, lastSerialNo, swVersion, this);
                this.RegisterFobType(ft);
            }
            return ft;
        }
        #endregion
        #endregion

        #region -- Properties --
        /// <summary>
        /// These cached instances are the ones registered in the constructor. They are shared, and
        /// later redefinitions change them in place.
        /// </summary>
        public override IFobType UnknownFobType { get { return _cachedUnknownFobType; } }

        public override IFobType Economy { get { return _cachedEconomyFobType; } }

        public override IFobType P1 { get { return _cachedP1FobType; } }

        public override IFobType StandardZone { get { return _cachedStandardZoneFobType; } }

        public override IFobType StandardRoute { get { return _cachedStandardRouteFobType; } }

        public override IFobType AutoTraqZone { get { return _cachedAutoTraqZoneFobType; } }

        public override IFobType AutoTraqRoute { get { return _cachedAutoTraqRouteFobType; } }

        public override IFobType Gen1 { get { return _cachedGen1FobType; } }

        public override IFobType SwitchRouteEmulator { get { return _cachedSwitchRouteEmulatorFobType; } }

        public override IFobType FobSafeKeypadEmulator { get { return _cachedFobsafeKeypadEmulatorFobType; } }
        #endregion
        #endregion
    }
}
