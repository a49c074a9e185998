namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using System.Diagnostics;
    using PeldaZo.DBO;
    using PeldaZo.DBO.Fobs;

    /// <summary>
    /// A singleton intented to be used as an instance object to track various global parameters
    /// for an instance of AutoTraq.
    /// </summary>
    [DebuggerDisplay( "" )]
    public class Settings : DBObject
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dbVersion">The version string of the database structure</param>
        /// <param name="adminPassword">The admin password</param>
        /// <param name="syncCityCodes">Flags that track wiether or not/when the station last dn a sync of a particular type</param>
        /// <param name="syncSupervisors">Flags that track wiether or not/when the station last dn a sync of a particular type</param>
        /// <param name="syncUsers">Flags that track wiether or not/when the station last dn a sync of a particular type</param>
        /// <param name="syncKeys">Flags that track wiether or not/when the station last dn a sync of a particular type</param>
        /// <param name="syncLastRefresh">Flags that track wiether or not/when the station last dn a sync of a particular type</param>
        /// <param name="syncLocks">Flags that track wiether or not/when the station last dn a sync of a particular type</param>
        /// <param name="syncKeyCat">Flags that track wiether or not/when the station last dn a sync of a particular type</param>
        /// <param name="purgeDays">The number of days to keep purged data in temp storage instead of deleting it permanantly.</param>
        /// <param name="lastArchiveDate">The last archive date</param>
        public Settings(
                     String dbVersion
                    ,String adminPassword
                    ,int syncCityCodes
                    ,int syncSupervisors
                    ,int syncUsers
                    ,int syncKeys
                    ,int syncLastRefresh
                    ,int syncLocks
                    ,int syncKeyCat
                    ,byte keyHryLog
                    ,byte maxKeySetID
                    ,int purgeDays
                    ,byte opt1
                    ,int lastArchiveDate
                    ,byte opt3
            )
            : base( null )
        {
            // Passing null to the base leaves this object without a unique id.
            this.DBVersion = dbVersion;
            this.AdminPassword = adminPassword;
            this.SyncCityCodes = syncCityCodes;
            this.SyncSupervisors = syncSupervisors;
            this.SyncUsers = syncUsers;
            this.SyncKeys = syncKeys;
            // Arguments are assigned by name, not in parameter order; SyncLocks and
            // SyncLastRefresh come in swapped relative to the signature.
            this.SyncLocks = syncLocks;
            this.SyncLastRefresh = syncLastRefresh;
            this.SyncKeyCategories = syncKeyCat;
            // Assigned in a different order from the parameters, where keyHryLog comes before
            // maxKeySetID.
            this.MaxKeySetID = maxKeySetID;
            this.KeyHryLog = keyHryLog;
            this.PurgeDays = purgeDays;
            this.Opt1 = opt1;
            this.LastArchiveDate = lastArchiveDate;
            this.Opt3 = opt3;
        }

        /// <summary>Gets or Sets the version of the database</summary>
        public String DBVersion { get; set; }

        /// <summary>Gets or Sets the default password used by administrator no longer used/obsolete.</summary>
        public String AdminPassword { get; set; }
       
        /// <summary>Gets or Sets the time when the last citycode sync was</summary>
        public int SyncCityCodes { get; set; }

        /// <summary>Gets or Sets the time when the last supervisor sync was</summary>
        public int SyncSupervisors { get; set; }

        /// <summary>Gets or Sets the time when the last user sync was</summary>
        public int SyncUsers { get; set; }

        /// <summary>Gets or Sets the last time the database was refreshed.</summary>
        public int SyncLastRefresh { get; set; }

        /// <summary>Gets or Sets the time when the last locks sync was</summary>
        public int SyncLocks { get; set; }

        /// <summary>Gets or Sets the time when the last key sync was</summary>
        public int SyncKeys { get; set; }

        /// <summary>Gets or Sets the time when the last Key Categories sync was</summary>
        public int SyncKeyCategories { get; set; }

        /// <summary>
        /// Raw byte copied from the constructor argument of the same name.
        /// </summary>
        public byte KeyHryLog { get; set; }

        /// <summary>
        /// Raw byte copied from the constructor argument of the same name.
        /// </summary>
        public byte MaxKeySetID { get; set; }

        /// <summary>Gets or Sets the number of days to keep purged data in temp storage instead of deleting it permanantly.</summary>
        public int PurgeDays { get; set; }

        /// <summary>
        /// Raw byte copied from the constructor argument opt1.
        /// </summary>
        public byte Opt1 { get; set; }

        /// <summary>Gets or Sets the last archive date</summary>
        public int LastArchiveDate { get; set; }

        /// <summary>
        /// Raw byte copied from the constructor argument opt3.
        /// </summary>
        public byte Opt3 { get; set; }
    }
}
