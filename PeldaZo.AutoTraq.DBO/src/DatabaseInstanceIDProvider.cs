using System;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// Singleton class used to determine the EngineID (for instance, could be a serial number or assigned by installer) of the database.
    /// </summary>
    public class DatabaseInstanceIDProvider
    {
        #region Members/Constructor

        /// <summary>
        /// Fixed schema version that this code expects; it does not change at run time.
        /// </summary>
        static private readonly Version _currentDatabaseVersion = new Version(29, 7);
        private Guid _guid;
        private string _instancename;

        static private readonly DatabaseInstanceIDProvider _instance = new DatabaseInstanceIDProvider();

        private DatabaseInstanceIDProvider()
        {
        }

        #endregion

        #region Static Properties

        public static DatabaseInstanceIDProvider Current
        {
            get
            {
                return _instance;
            }
        }

        #endregion

        #region Getter Methods

        /// <summary>
        /// Until SetID is called this returns Guid.Empty, and every object built with it carries
        /// that value.
        /// </summary>
        public Guid GetID()
        {
            return _guid;
        }

        public string GetInstanceName()
        {
            // Unlike GetID, reading the name before it is set throws rather than returning a
            // default.
            if (_instancename == null)
            {
                throw new InvalidOperationException("Attempted to get Database Instance Name before setting it!");
            }
            return _instancename;
        }

        public static Version CurrentDatabaseVersion
        {
            get { return _currentDatabaseVersion; }
        }

        #endregion

        #region Setter methods

        /// <summary>
        /// Sets the ID of this database instance.
        /// Used when opening a database file.
        /// This gets set on the database file and should not be changed. If connecting
        /// to an existing database, call SetId() BEFORE reading the numerators
        /// </summary>
        /// <param name="guid"></param>
        public void SetID(Guid guid)
        {
            // Objects created earlier keep the old ID; only ones created after this call see the
            // new one.
            _guid = guid;
        }

        /// <summary>
        /// Sets the friendly name of this database instance
        /// </summary>
        /// <param name="instanceName"></param>
        public void SetInstanceName(string instanceName)
        {
            _instancename = instanceName;
        }

        #endregion
    }
}
