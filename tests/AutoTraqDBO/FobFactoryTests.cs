/*
 * Checks the AutoTraq fob factory singleton. Route and zone fobs are cached as one object per key,
 * while switch emulators are built anew on each call. The settings kept for a fob respond to
 * change hints, deletion and undeletion. Every fob here comes from distributor 31 with key code
 * 700. The factory instance is shared by all tests in the run, so tests that must not share cached
 * fobs use different key indexes.
 */
using System;
using PeldaZo.DBO.Fobs;
using PeldaZo.Fobs.DBO;
using Xunit;
using DistributorFactory = PeldaZo.AutoTraq.DBO.DistributorFactory;
using FobFactory = PeldaZo.AutoTraq.DBO.FobFactory;
using SettingsFactory = PeldaZo.AutoTraq.DBO.DefaultAutoTraqFobSettingsFactory;

namespace PeldaZo.AutoTraq.Tests.AutoTraqDBO
{
    public class FobFactoryTests
    {
        private static readonly FobTypeFactory Types = DefaultFobTypeFactory.Instance;

        /// <summary>
        /// The cast holds for the AutoTraq route and zone types that the callers pass.
        /// </summary>
        private static IAutoTraqFob Fob(IFobType type, int keyIndex)
        {
            return (IAutoTraqFob)FobFactory.Instance.CreateFobInfo(DistributorFactory.Instance.CreateDistributor(31), type, 700, keyIndex);
        }

        private static PeldaZo.AutoTraq.DBO.IAutoTraqFobSettings Settings(IAutoTraqFob fob, bool deleteRecord)
        {
            // Each call gets a fresh id, so two settings made for one fob are distinct records.
            var id = Guid.NewGuid().ToString();
            // The flag chooses between a delete record and an ordinary settings record. The other
            // arguments stay null or zero because the tests only look at which record the factory
            // keeps.
            return deleteRecord
                ? SettingsFactory.Instance.CreateFobDeleteRecord(id, fob, DateTimeOffset.Now, null, null, 1, null, null, 0, 0, 0, 0, 0)
                : SettingsFactory.Instance.CreateFobSettings(id, fob, DateTimeOffset.Now, null, null, 1, null, null, 0, 0, 0, 0, 0);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RouteAndZoneFobsAreOneObjectPerKey(bool zone)
        {
            IFobType type = zone ? Types.AutoTraqZone : Types.AutoTraqRoute;
            IAutoTraqFob fob = Fob(type, 1), other = Fob(type, 2);
            Assert.Same(fob, Fob(type, 1));
            Assert.NotSame(fob, other);

            // A change hint for one key drops only that fob's settings.
            FobFactory.Instance.UpdateFobSettings(fob, Settings(fob, false));
            FobFactory.Instance.UpdateFobSettings(other, Settings(other, false));
            // The hint names key index 1, so it matches fob but not other, whose index is 2.
            FobFactory.Instance.HintFobChanged(fob.Distributor, type, 700, 1);
            Assert.Null(FobFactory.Instance.GetMostRecentFobSettings(fob));
            Assert.NotNull(FobFactory.Instance.GetMostRecentFobSettings(other));
        }

        [Fact]
        public void SwitchEmulatorsAreNewEmulatedFobs()
        {
            IFobInfo fob = FobFactory.Instance.CreateFobInfo(DistributorFactory.Instance.CreateDistributor(31), Types.SwitchRouteEmulator, 700, 1);
            Assert.True(fob.IsEmulated());
            Assert.NotSame(fob, FobFactory.Instance.CreateFobInfo(fob.Distributor, Types.SwitchRouteEmulator, 700, 1));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UndeleteDropsOnlyADeleteRecord(bool deleteRecord)
        {
            // Each theory case uses its own key index so that the two cases don't reuse one cached
            // fob and its settings.
            IAutoTraqFob fob = Fob(Types.AutoTraqRoute, deleteRecord ? 10 : 11);
            FobFactory.Instance.UpdateFobSettings(fob, Settings(fob, false));
            // Marking the fob deleted at a real time must also drop its stored settings.
            FobFactory.Instance.SetFobDeleted(fob, DateTimeOffset.Now);
            Assert.True(FobFactory.Instance.IsFobDeleted(fob));
            Assert.Null(FobFactory.Instance.GetMostRecentFobSettings(fob));

            var settings = Settings(fob, deleteRecord);
            FobFactory.Instance.UpdateFobSettings(fob, settings);
            // DateTimeOffset.MinValue as the deletion time undeletes the fob.
            FobFactory.Instance.SetFobDeleted(fob, DateTimeOffset.MinValue);
            Assert.False(FobFactory.Instance.IsFobDeleted(fob));
            // After undeleting, an ordinary settings record stored while the fob was deleted comes
            // back. A delete record is dropped instead, giving null.
            Assert.Equal(deleteRecord ? null : settings, FobFactory.Instance.GetMostRecentFobSettings(fob));
        }
    }
}
