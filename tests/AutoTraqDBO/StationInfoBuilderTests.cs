using System;
using PeldaZo.AutoTraq.DBO;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.AutoTraqDBO
{
    public class StationInfoBuilderTests
    {
        [Fact]
        public void BuildCopiesEveryValueIntoANewStation()
        {
            var b = new StationInfoBuilder();
            var id = Guid.NewGuid();
            var disable = new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
            var seen = disable.AddDays(-1);
            b.SetStationID(id);
            b.SetTimezone(TimeZoneInfo.Utc);
            b.SetStationName("North");
            b.SetCradleLabel("CR-1");
            b.SetSoftwareLabel("SW-1");
            b.SetMachineID("M-1");
            b.SetOperatingSystem("OS");
            b.SetSoftwareVersion("1.2");
            b.SetIsPurgeStation(true);
            b.SetAutoPrint(true);
            b.SetDaysToPurge(7);
            b.SetDisableDate(disable);
            b.SetLastSeen(seen);
            b.SetExecuteUnattended(true);
            b.SetLogLevelOverride(4);
            b.SetCradleLogLevelOverride(5);
            b.SetIsolatedRestartsAllowed(3);

            IStationInfo s = b.Build();

            Assert.Equal(new object[] { id, TimeZoneInfo.Utc, "North", "CR-1", "SW-1", "M-1", "OS", "1.2", true, true, 7, disable, seen, true, 4, 5, 3 },
                new object[] { s.StationID, s.TimeZone, s.StationName, s.CradleLabel, s.SoftwareLabel, s.MachineID, s.OperatingSystem,
                    s.SoftwareVersion, s.IsPurgeStation, s.AutoPrint, s.DaysToPurge, s.DisableDate, s.LastSeen, s.ExecuteUnattended,
                    s.LogLevelOverride, s.CradleLogLevelOverride, s.IsolatedRestartsAllowed });
            Assert.NotSame(s, b.Build());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StationIsRegisteredOnlyWithAStationID(bool withId)
        {
            var b = new StationInfoBuilder();
            if (withId)
                b.SetStationID(Guid.NewGuid());
            Assert.Equal(withId, b.Build().IsRegistered);
        }
    }
}
