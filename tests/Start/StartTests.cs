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
        [Theory]
        [InlineData(typeof(PeldaZo.DBO.Time.TimeProvider), typeof(StationTimeProvider))]
        [InlineData(typeof(PeldaZo.DBO.Fobs.FobTypeFactory), typeof(DefaultFobTypeFactory))]
        [InlineData(typeof(PeldaZo.DBO.Fobs.FobConstraintsModeFactory), typeof(DefaultFobConstraintsModeFactory))]
        [InlineData(typeof(PeldaZo.DBO.Fobs.FobSettingsTemplateFactory), typeof(DefaultFobSettingsTemplateFactory))]
        [InlineData(typeof(PeldaZo.DBO.Fobs.DistributorFactory), typeof(AutoTraq.DBO.DistributorFactory))]
        [InlineData(typeof(PeldaZo.DBO.Users.UserFactory), typeof(AutoTraq.DBO.UserFactory))]
        [InlineData(typeof(PeldaZo.DBO.Fobs.FobFactory), typeof(AutoTraq.DBO.FobFactory))]
        [InlineData(typeof(PeldaZo.DBO.Locks.LockFactory), typeof(AutoTraq.DBO.LockFactory))]
        [InlineData(typeof(PeldaZo.DBO.Audit.AuditTrailFactory), typeof(AutoTraq.DBO.AuditTrailFactory))]
        [InlineData(typeof(AutoTraq.DBO.FobCategoryFactory), typeof(AutoTraq.DBO.FobCategoryFactory))]
        [InlineData(typeof(AutoTraq.DBO.AutoTraqFobSettingsFactory), typeof(AutoTraq.DBO.DefaultAutoTraqFobSettingsFactory))]
        public void RegisterFactories_LetsEachBaseFindTheProgramsFactory(Type asked, Type registered)
        {
            typeof(Program).GetMethod("RegisterFactories", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.IsType(registered, Repository.GetFactory(asked));
        }
    }
}
