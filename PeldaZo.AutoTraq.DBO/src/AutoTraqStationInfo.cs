/*
 * Declares read-only contracts for stored records: a holder of a database instance ID, and station
 * information that adds identity, registration, software and last-seen data to the station
 * settings. IStationInfo declares TimeZone again over the inherited one, and one public TimeZone
 * property on an implementing class satisfies both.
 */
using System;

namespace PeldaZo.AutoTraq.DBO
{
    public interface IDBInstanceObject
    {
        Guid DBInstanceID { get; }
    }
    public interface IStationInfo : IStationSettings
    {
        Guid StationID { get; }
        string StationName { get; }
        string CradleLabel { get; }
        string MachineID { get; }
        string SoftwareLabel { get; }
        bool IsRegistered { get; }
        String OperatingSystem { get; }
        String SoftwareVersion { get; }
        DateTimeOffset LastSeen { get; }
        TimeZoneInfo TimeZone { get;  }
    }
    public interface IStationSettings
    {
        bool ExecuteUnattended { get; }
        bool AutoPrint { get; }
        bool IsPurgeStation { get; }
        int DaysToPurge { get; }
        DateTimeOffset DisableDate { get; }
        TimeZoneInfo TimeZone { get; }
        int CradleLogLevelOverride { get; }
        int LogLevelOverride { get; }
        int IsolatedRestartsAllowed { get; }
    }
}
