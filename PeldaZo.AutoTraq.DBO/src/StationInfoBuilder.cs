/*
 * Collects station settings through individual setter calls, in any order, and turns them into an
 * IStationInfo only when Build is called. Station ID and time zone go to the InternalStationInfo
 * constructor, and every other value is copied into a property afterwards. Fields that were never
 * set keep their C# defaults, such as Guid.Empty, null, false, zero or DateTimeOffset.MinValue.
 */
namespace PeldaZo.AutoTraq.DBO
{
    using System;

    public class StationInfoBuilder
    {
        private bool _isBuilt;
        /// <summary>
        /// Holds the most recent Build result; each Build replaces it with a new instance.
        /// </summary>
        private InternalStationInfo _station;

        // Initial values to be properly typed for builder
        private Guid stationID;
        private string stationName;
        private string cradleLabel;
        private string softwareLabel;
        private string machineID;
        private string operatingSystem;
        private string softwareVersion;
        private bool executeUnattended;
        private bool autoPrint;
        private bool isPurgeStation;
        private int daysToPurge;
        private DateTimeOffset disableDate;
        private DateTimeOffset lastSeen;
        /// <summary>
        /// Passed to the constructor together with the ID rather than assigned afterwards, so it is
        /// in place before any property is set.
        /// </summary>
        private TimeZoneInfo timezone;
        private int logLevelOverride;
        private int cradleLogLevelOverride;
        private int isolatedRestartsAllowed;

        public StationInfoBuilder() {}

        public void SetStationID(Guid stationId)
        {
            this.stationID = stationId;
        }
        public void SetStationName(string name)
        {
            this.stationName = name;
        }
        public void SetCradleLabel(string cradleLabel)
        {
            this.cradleLabel = cradleLabel;
        }
        public void SetSoftwareLabel(string softLabel)
        {
            this.softwareLabel = softLabel;
        }
        public void SetMachineID(string machineID)
        {
            this.machineID = machineID;
        }
        public void SetOperatingSystem(string os)
        {
            this.operatingSystem = os;
        }
        public void SetIsPurgeStation(bool isPurgeStation)
        {
            this.isPurgeStation = isPurgeStation;
        }
        public void SetTimezone(TimeZoneInfo timezone)
        {
            this.timezone = timezone;
        }
        public void SetAutoPrint(bool autoPrint)
        {
            this.autoPrint = autoPrint;
        }
        /// <summary>
        /// Stored as given with no range check, so zero or negative counts pass straight through to
        /// the station.
        /// </summary>
        public void SetDaysToPurge(int daysToPurge)
        {
            this.daysToPurge = daysToPurge;
        }
        public void SetDisableDate( DateTimeOffset disableDate)
        {
            this.disableDate = disableDate;
        }
        public void SetLastSeen( DateTimeOffset lastSeen)
        {
            this.lastSeen = lastSeen;
        }
        public void SetExecuteUnattended( bool unattended)
        {
            this.executeUnattended = unattended;
        }
        public void SetSoftwareVersion( string softwareVersion)
        {
            this.softwareVersion = softwareVersion;
        }

        public void SetLogLevelOverride(int logLevel)
        {
            this.logLevelOverride = logLevel;
        }

        public void SetCradleLogLevelOverride(int logLevel)
        {
            this.cradleLogLevelOverride = logLevel;
        }

        public void SetIsolatedRestartsAllowed(int value)
        {
            this.isolatedRestartsAllowed = value;
        }

        /// <summary>
        /// Every call builds a fresh object from the current field values, so a result returned
        /// earlier keeps the values copied into it even if setters run afterwards. Nothing is
        /// validated, so an unset station ID reaches the constructor as Guid.Empty.
        /// </summary>
        public IStationInfo Build()
        {
            _station = new InternalStationInfo(this.stationID, this.timezone);
            _station.StationName = stationName;
            _station.CradleLabel = cradleLabel;
            _station.SoftwareLabel = softwareLabel;
            _station.MachineID = machineID;
            _station.OperatingSystem = operatingSystem;
            _station.SoftwareVersion = softwareVersion;
            _station.IsPurgeStation = isPurgeStation;
            _station.AutoPrint = autoPrint;
            _station.DaysToPurge = daysToPurge;
            _station.DisableDate = disableDate;
            _station.LastSeen = lastSeen;
            _station.ExecuteUnattended = executeUnattended;
            _station.CradleLogLevelOverride = cradleLogLevelOverride;
            _station.LogLevelOverride = logLevelOverride;
            _station.IsolatedRestartsAllowed = isolatedRestartsAllowed;
            return _station;
        }
    }
}
