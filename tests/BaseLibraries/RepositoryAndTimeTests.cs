/*
 * Checks lookup by type in the static factory repository. It also checks how the basic time
 * provider converts between local times and whole seconds since 2000-01-01 UTC, including times
 * that fall outside that count.
 */
using System;
using PeldaZo.DBO;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Time;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.BaseLibraries
{
    public class RepositoryAndTimeTests
    {
        /// <summary>
        /// These empty probes exist only to be registered and looked up. The abstract base serves
        /// as the shared lookup key.
        /// </summary>
        private abstract class ProbeFactory : IDBOFactory { }
        private class FirstProbe : ProbeFactory { }
        private class SecondProbe : ProbeFactory { }
        private class UnregisteredProbe : ProbeFactory { }

        [Fact]
        public void RepositoryFindsTheLatestFactoryOfABaseType()
        {
            var first = new FirstProbe();
            var second = new SecondProbe();
            Repository.RegisterFactory(first);
            // A lookup by base type returns the most recently registered factory derived from it,
            // so the result moves from first to second. The repository is static, so these
            // registrations persist for the rest of the run.
            Assert.Same(first, Repository.GetFactory(typeof(ProbeFactory)));
            Repository.RegisterFactory(second);
            Assert.Same(second, Repository.GetFactory(typeof(ProbeFactory)));
            Assert.Same(first, Repository.GetFactory(typeof(FirstProbe)));
            // A lookup by concrete type finds only that type, and a type that was never registered
            // gives null.
            Assert.Null(Repository.GetFactory(typeof(UnregisteredProbe)));
        }

        /// <summary>
        /// 86400 seconds is one day, so it lands on 2000-01-02. int.MaxValue gives the last second
        /// that can be counted.
        /// </summary>
        [Theory]
        [InlineData(1, "2000-01-01T00:00:01Z")]
        [InlineData(86400, "2000-01-02T00:00:00Z")]
        [InlineData(int.MaxValue, "2068-01-19T03:14:07Z")]
        public void SecondsSince2000AreUTCShownInTheLocalZone(int seconds, string utc)
        {
            TimeProvider time = BasicTimeProvider.Instance;
            DateTimeOffset local = time.GetLocalTimeFromSeconds2KUTC(seconds, DateTimeOffset.MinValue);
            Assert.Equal(DateTimeOffset.Parse(utc), local);
            // The result is the same instant as the UTC string but carries the local zone's offset
            // for that instant.
            Assert.Equal(time.LocalTimeZone.GetUtcOffset(local), local.Offset);
            Assert.Equal(seconds, time.ConvertToSeconds2KUTC(local));
        }

        [Fact]
        public void TimesThatCannotBeCountedMapBackToTheDefault()
        {
            TimeProvider time = BasicTimeProvider.Instance;
            // MinValue and MaxValue can't be counted as int seconds, so both convert to 0.
            Assert.Equal(0, time.ConvertToSeconds2KUTC(DateTimeOffset.MinValue));
            Assert.Equal(0, time.ConvertToSeconds2KUTC(DateTimeOffset.MaxValue));
            // Zero or negative seconds return whatever default is passed in.
            Assert.Equal(DateTimeOffset.MaxValue, time.GetLocalTimeFromSeconds2KUTC(0, DateTimeOffset.MaxValue));
            Assert.Equal(DateTimeOffset.MinValue, time.GetLocalTimeFromSeconds2KUTC(-5, DateTimeOffset.MinValue));
            Assert.Equal(DateTimeOffset.MinValue, time.ConvertToLocalTime(DateTimeOffset.MinValue));
        }
    }
}
