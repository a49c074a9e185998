/*
 * Runs Program's private static RegisterFactories by reflection, then asks Repository for the
 * factory under each base type and checks its concrete type. The time provider it expects is
 * StationTimeProvider, whereas RemoteDBFixture.RegisterFactories puts BasicTimeProvider in its
 * place.
 */
using System;
using System.Reflection;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.DBO.Factories;
using PeldaZo.Fobs.DBO;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.Start
{
    /// <summary>
    /// The start's rules that need no window, through Program's own steps.
    /// </summary>
    public class StartTests
    {
        // The start registers the program's factories; the cradle sessions, the data objects and the
        // providers then find each one by the base they know.
        [Fact]
        public void RegisterFactories_LetsEachBaseFindTheProgramsFactory()
        {
            // The method is private and static, so it is invoked with a null target and no
            // arguments.
            typeof(Program).GetMethod("RegisterFactories", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            // The start must register the station's clock here, not the basic one.
            Assert.IsType<StationTimeProvider>(Repository.GetFactory(typeof(PeldaZo.DBO.Time.TimeProvider)));
            Assert.IsType<DefaultFobTypeFactory>(Repository.GetFactory(typeof(PeldaZo.DBO.Fobs.FobTypeFactory)));
            Assert.IsType<DefaultFobConstraintsModeFactory>(Repository.GetFactory(typeof(PeldaZo.DBO.Fobs.FobConstraintsModeFactory)));
            Assert.IsType<DefaultFobSettingsTemplateFactory>(Repository.GetFactory(typeof(PeldaZo.DBO.Fobs.FobSettingsTemplateFactory)));
            Assert.IsType<AutoTraq.DBO.DistributorFactory>(Repository.GetFactory(typeof(PeldaZo.DBO.Fobs.DistributorFactory)));
            Assert.IsType<AutoTraq.DBO.UserFactory>(Repository.GetFactory(typeof(PeldaZo.DBO.Users.UserFactory)));
            Assert.IsType<AutoTraq.DBO.FobFactory>(Repository.GetFactory(typeof(PeldaZo.DBO.Fobs.FobFactory)));
            Assert.IsType<AutoTraq.DBO.LockFactory>(Repository.GetFactory(typeof(PeldaZo.DBO.Locks.LockFactory)));
            Assert.IsType<AutoTraq.DBO.AuditTrailFactory>(Repository.GetFactory(typeof(PeldaZo.DBO.Audit.AuditTrailFactory)));
            // This factory is looked up under its own type rather than under a base.
            Assert.IsType<AutoTraq.DBO.FobCategoryFactory>(Repository.GetFactory(typeof(AutoTraq.DBO.FobCategoryFactory)));
            Assert.IsType<AutoTraq.DBO.DefaultAutoTraqFobSettingsFactory>(Repository.GetFactory(typeof(AutoTraq.DBO.AutoTraqFobSettingsFactory)));
        }
    }
}
