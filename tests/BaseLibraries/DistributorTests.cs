/*
 * Checks the default distributor factory's mapping between numeric ids and letter codes. It tests
 * chosen pairs, then every id from 1 to 17576, then the blank distributor's id and code.
 */
using PeldaZo.Fobs.DBO;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.BaseLibraries
{
    public class DistributorTests
    {
        /// <summary>
        /// Each pair is checked in both directions, code from id and id from code.
        /// </summary>
        [Theory]
        [InlineData(1, "AA")]
        [InlineData(26, "AZ")]
        [InlineData(27, "BB")]
        [InlineData(40, "CO")]
        [InlineData(52, "CA")]
        [InlineData(66, "BO")]
        [InlineData(78, "BA")]
        [InlineData(677, "BAA")]
        [InlineData(17576, "ZZZ")]
        public void IdAndCodeMapBothWays(int id, string code)
        {
            var factory = DefaultDistributorFactory.Instance;
            Assert.Equal(code, factory.DistributorCodeFromId(id));
            Assert.Equal(id, factory.DistributorIdFromCode(code));
        }

        [Fact]
        public void EveryIdSurvivesTheRoundTrip()
        {
            var factory = DefaultDistributorFactory.Instance;
            // Covers the whole range that the pairs above span, ending at 17576, "ZZZ".
            for (int id = 1; id <= 17576; id++)
                Assert.Equal(id, factory.DistributorIdFromCode(factory.DistributorCodeFromId(id)));
        }

        [Fact]
        public void BlankDistributorShowsItsBlankCode()
        {
            var blank = DefaultDistributorFactory.Instance.GetBlankDistributor();
            // The blank distributor has id 2047 but shows "ZZZ", and its ToString returns that
            // code.
            Assert.Equal(2047, blank.DistributorID);
            Assert.Equal("ZZZ", blank.Code);
            Assert.Equal("ZZZ", blank.ToString());
        }
    }
}
