/*
 * Implements a distributor factory as a singleton that caches every distributor it creates in two
 * dictionaries, one keyed by numeric ID and one by code, so a lookup by either key returns the
 * same instance. A missing key is converted with DistributorCodeFromId or DistributorIdFromCode,
 * inherited from the base factory, and the new object is registered in both maps. The overloads
 * that take a name also rename a cached instance when the name differs and raise its change
 * notification. Each new distributor receives the current global database instance ID and the
 * Logger.
 */
using System;
using System.Collections.Generic;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.AutoTraq.DBO;

namespace PeldaZo.AutoTraq.DBO
{
    #region Class

    public class DistributorFactory : PeldaZo.Fobs.DBO.DefaultDistributorFactory
    {
        #region Constructor

        /// <summary>
        /// The Instance property is typed as the base DistributorFactory, so callers reach the
        /// subclass only through overridden members.
        /// </summary>
        static private PeldaZo.DBO.Fobs.DistributorFactory _instance = new DistributorFactory();
        /// <summary>
        /// The two maps must stay in step, because every create adds the new distributor to both.
        /// </summary>
        private Dictionary<Int32, IDistributor> _idToDistributorMap = new Dictionary<Int32, IDistributor>();
        private Dictionary<String, IDistributor> _codeToDistributorMap = new Dictionary<String, IDistributor>();

        protected DistributorFactory()
        {
        }

        static public PeldaZo.DBO.Fobs.DistributorFactory Instance
        {
            get
            {
                return _instance;
            }
        }
        #endregion

        #region Public properties

        //Gets the instance ID for this database instance (singleton)
        public Guid DBInstanceID
        {
            get
            {
                return DatabaseInstanceIDProvider.Current.GetID();
            }
        }

        public Action<int, string> Logger { get; set; }

        #endregion
        
        #region Interface methods

        // Overridden methods which return an instance of distributor object.

        public override IDistributor CreateDistributor(Int32 distributorId)
        {
            // A hit returns the cached instance without touching its name.
            if (_idToDistributorMap.ContainsKey(distributorId))
                return _idToDistributorMap[distributorId];
            
            String code = DistributorCodeFromId(distributorId);
            // The ID fills both of the first two constructor arguments, and with no name given the
            // code is used as the display name too.
            Distributor distributor = new Distributor(distributorId, distributorId, code, code, null, null, null, this, DBInstanceID, Logger);
            _idToDistributorMap.Add(distributorId, distributor);
            // Dictionary.Add throws if the code is already present in this map even though the ID
            // was not, so the two maps must agree.
            _codeToDistributorMap.Add(distributor.Code, distributor);
            return distributor;
        }

        public override IDistributor CreateDistributor(String distributorCode)
        {
            if (_codeToDistributorMap.ContainsKey(distributorCode))
                return _codeToDistributorMap[distributorCode];
            
            // The inverse of the ID path: the numeric ID is derived from the code.
            Int32 id = DistributorIdFromCode(distributorCode);
            Distributor distributor = new Distributor(id, id, distributorCode, distributorCode, null, null, null, this, DBInstanceID, Logger);
            // The entry is keyed by the constructed object's DistributorID, which is the id passed
            // in above.
            _idToDistributorMap.Add(distributor.DistributorID, distributor);
            
            _codeToDistributorMap.Add(distributorCode, distributor);
            return distributor;
        }

        public override PeldaZo.DBO.Fobs.IDistributor CreateDistributor(Int32 distributorID, String name)
        {
            if (_idToDistributorMap.ContainsKey(distributorID))
            {
                // An existing distributor is renamed in place rather than recreated, so holders of
                // the old reference see the new name.
                UpdateDistributor(_idToDistributorMap[distributorID], name);
                return _idToDistributorMap[distributorID];
            }
            
            String code = DistributorCodeFromId(distributorID);
            // Here the supplied name, not the code, becomes the display name.
            Distributor distributor = new Distributor(distributorID, distributorID, code, name, null, null, null, this, DBInstanceID, Logger);
            _idToDistributorMap.Add(distributor.DistributorID, distributor);
            
            _codeToDistributorMap.Add(distributor.Code, distributor);
            return distributor;
        }

        public override PeldaZo.DBO.Fobs.IDistributor CreateDistributor(String distributorCode, String name)
        {
            if (_codeToDistributorMap.ContainsKey(distributorCode))
            {
                UpdateDistributor(_codeToDistributorMap[distributorCode], name);
                return _codeToDistributorMap[distributorCode];
            }
            
            Int32 id = DistributorIdFromCode(distributorCode);
            Distributor distributor = new Distributor(id, id, distributorCode, name, null, null, null, this, DBInstanceID, Logger);
            _idToDistributorMap.Add(distributor.DistributorID, distributor);
            
            _codeToDistributorMap.Add(distributor.Code, distributor);
            return distributor;
        }

        /// <summary>
        /// Does nothing when the name is unchanged or the object is not the concrete Distributor
        /// type. Otherwise it sets the name and calls InvokeDistributorChanged, which raises the
        /// distributor's change notification.
        /// </summary>
        public void UpdateDistributor(IDistributor distributor, String name)
        {
            if (distributor.Name != name)
            {
                if (distributor is Distributor)
                {
                    Distributor oldDist = (Distributor)distributor;
                    
                    oldDist.Name = name;
                    oldDist.InvokeDistributorChanged();
                }
            }
        }


        #endregion
    }
    #endregion
}
