/*
 * Checks union, intersection and removal on registered privileges, and parsing of combined names.
 * It also checks that a physical address leaves out separators around its empty parts.
 */
using System.Collections.Generic;
using PeldaZo.DBO.Users;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.BaseLibraries
{
    public class UsersTests
    {
        /// <summary>
        /// These privileges are registered once when the class is initialised. Parse finds them by
        /// these names.
        /// </summary>
        private static readonly Privilege A = Privilege.RegisterPrivilege("basetest.a", "A");
        private static readonly Privilege B = Privilege.RegisterPrivilege("basetest.b", "B");
        private static readonly Privilege C = Privilege.RegisterPrivilege("basetest.c", "C");

        [Fact]
        public void PrivilegeSetsCombineIntersectAndRemove()
        {
            Privilege all = A | B | C;
            Assert.Equal(new HashSet<Privilege> { A, B, C }, new HashSet<Privilege>(Privilege.Enumerate(all)));
            Assert.True((all & (B | C)) == (B | C));
            Assert.True((all - B) == (A | C));
            Assert.True((all - (A | C)) == B);
            // Parse accepts spaces around the bar and upper-case names.
            Assert.True(Privilege.Parse("basetest.a | BASETEST.C") == (A | C));
        }

        [Fact]
        public void RemovingEveryPrivilegeGivesNone()
        {
            // Removing both privileges in one step and removing them one at a time must both end
            // at Privilege.NONE.
            Assert.True(((A | B) - (A | B)) == Privilege.NONE);
            Assert.True(((A | B) - A - B) == Privilege.NONE);
        }

        /// <summary>
        /// With an empty city, the state and zip are left out as well. A country follows after a
        /// comma in the one-line form and goes on its own line in the multi-line form.
        /// </summary>
        [Theory]
        [InlineData("", null, "1 Main", "1 Main")]
        [InlineData("", "USA", "1 Main, USA", "1 Main\r\nUSA")]
        [InlineData("Town", null, "1 Main, Town, ST 1", "1 Main\r\nTown, ST 1")]
        public void AddressHasNoDanglingSeparator(string city, string country, string oneLine, string multiLine)
        {
            var address = new BasicPhysicalAddress("1 Main", null, city, "ST", "1", country);
            Assert.Equal(oneLine, address.FormatOneLine(true, true));
            Assert.Equal(multiLine, address.FormatMultiLine(true, true));
        }
    }
}
