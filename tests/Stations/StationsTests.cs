using System;
using System.Linq;
using System.Threading;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.AutoTraq.Tests.RemoteDB;
using PeldaZo.Cradle;
using PeldaZo.DBO.Time;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.Stations
{
    /// <summary>
    /// The station administration of the stations window: settings saved for a station through
    /// StationSettings.UpdateRemoteStationSettings reach that station on its next SyncRemotely.
    /// This process's station is registered in the setup through StationSettings.UpdateRegistration.
    /// </summary>
    [Collection("RemoteDB")]
    public class StationsTests : IDisposable
    {
        public StationsTests()
        {
            if (!StationSettings.CurrentSettings.IsRegistered)
            {
                StationSettings.CurrentSettings.UpdateRegistration(new CradleID(0x51A7), "CR-51A7", "Stations test", "SL-TEST", "");
            }
            // The first hint connects the monitor; after a test that lost the connection, its own
            // timer finds the database again within its check period.
            RemoteConnectionMonitor.Instance.HintConnectionLost();
            Assert.True(SpinWait.SpinUntil(() => RemoteConnectionMonitor.Instance.IsConnected, TimeSpan.FromSeconds(40)));
            // The first sync registers the station in the remote database.
            StationSettings.CurrentSettings.SyncRemotely();
        }

        /// <summary>
        /// Leaves the station as registration left it: no overrides, local zone, no disable date.
        /// </summary>
        public void Dispose()
        {
            var builder = new StationInfoBuilder();
            builder.SetTimezone(TimeZoneInfo.Local);
            builder.SetDisableDate(DateTimeOffset.MaxValue);
            StationSettings.UpdateRemoteStationSettings(StationSettings.CurrentSettings.StationID, builder.Build());
            StationSettings.CurrentSettings.SyncRemotely();
        }

        private static StationInfoBuilder Listed(out IStationInfo station)
        {
            station = StationSettings.GetAllStations().Single(s => s.StationID == StationSettings.CurrentSettings.StationID);
            var builder = new StationInfoBuilder();
            builder.SetStationID(station.StationID);
            builder.SetExecuteUnattended(station.ExecuteUnattended);
            builder.SetAutoPrint(station.AutoPrint);
            builder.SetTimezone(station.TimeZone);
            builder.SetDisableDate(station.DisableDate);
            builder.SetLogLevelOverride(station.LogLevelOverride);
            builder.SetCradleLogLevelOverride(station.CradleLogLevelOverride);
            builder.SetIsolatedRestartsAllowed(station.IsolatedRestartsAllowed);
            return builder;
        }

        [Fact]
        public void SavedSettingsReachTheStationOnItsNextSync()
        {
            StationSettings settings = StationSettings.CurrentSettings;
            IStationInfo station;
            StationInfoBuilder builder = Listed(out station);
            Assert.Equal(settings.StationName, station.StationName);
            Assert.Equal(settings.OperatingSystem, station.OperatingSystem);
            Assert.NotEqual(DateTimeOffset.MinValue, station.LastSeen);

            TimeZoneInfo zone = TimeZoneInfo.CreateCustomTimeZone("Test/Plus5", TimeSpan.FromHours(5), "Test +5", "Test +5");
            bool autoPrint = !settings.AutoPrint;
            bool unattended = !settings.ExecuteUnattended;
            int isolated = settings.IsolatedRestartsAllowed + 3;
            builder.SetExecuteUnattended(unattended);
            builder.SetAutoPrint(autoPrint);
            builder.SetTimezone(zone);
            builder.SetLogLevelOverride(5);
            builder.SetCradleLogLevelOverride(4);
            builder.SetIsolatedRestartsAllowed(isolated);
            StationSettings.UpdateRemoteStationSettings(station.StationID, builder.Build());

            // Nothing changes on the station until it syncs.
            Assert.NotEqual(autoPrint, settings.AutoPrint);
            settings.SyncRemotely();
            Assert.Equal(unattended, settings.ExecuteUnattended);
            Assert.Equal(autoPrint, settings.AutoPrint);
            Assert.Equal("Test/Plus5", settings.TimeZone.Id);
            Assert.Equal(5, settings.LogLevelOverride);
            Assert.Equal(4, settings.CradleLogLevelOverride);
            Assert.Equal(isolated, settings.IsolatedRestartsAllowed);
            // The sync stored them locally as well: a reload from the local database keeps them.
            Assert.True(settings.Reload());
            Assert.Equal(autoPrint, settings.AutoPrint);
            Assert.Equal(isolated, settings.IsolatedRestartsAllowed);
        }

        /// <summary>
        /// Program.InitializeStationSettings stops the start when, after the sync, the station's
        /// DisableDate is earlier than the station clock's local time.
        /// </summary>
        [Theory]
        [InlineData(-1, true)]
        [InlineData(1, false)]
        public void DisableDateStopsTheStartOnceItHasPassed(int days, bool stops)
        {
            IStationInfo station;
            StationInfoBuilder builder = Listed(out station);
            builder.SetDisableDate(DateTimeOffset.Now.AddDays(days));
            StationSettings.UpdateRemoteStationSettings(station.StationID, builder.Build());

            StationSettings.CurrentSettings.SyncRemotely();
            bool stationNotEnabled = StationSettings.CurrentSettings.DisableDate < (StationTimeProvider.Instance as TimeProvider).GetLocalTime();
            Assert.Equal(stops, stationNotEnabled);
        }
    }
}
