/*
 * Checks the AutoTraq user factory. Each create method yields a user that implements its own role
 * interface and every role below it, keeps the contact details it was given, and takes the current
 * database instance id unless it is a global admin. Privilege and fob-category updates are checked
 * together with the time they stamp. The catalogue of user privileges is checked for distinct
 * members that parse back by name.
 */
using System;
using System.Linq;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.DBO.Users;
using UserFactory = PeldaZo.AutoTraq.DBO.UserFactory;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.AutoTraqDBO
{
    public class UserFactoryTests
    {
        /// <summary>
        /// A fixed instant lets timing fields be compared exactly; Timing fills all four of them
        /// with it.
        /// </summary>
        private static readonly DateTimeOffset T0 = new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.Zero);
        private static UserTimingInfo Timing() { return new UserTimingInfo(T0, T0, T0, T0); }

        /// <summary>
        /// Each row gives a role and whether the created user should be a global admin, a local
        /// admin and a supervisor. Each role implies every role in the rows below it.
        /// </summary>
        public static TheoryData<string, bool, bool, bool> Roles()
        {
            // role created -> is IGlobalAdminUser, ILocalAdminUser, ISupervisorUser
            return new TheoryData<string, bool, bool, bool>
            {
                { "GlobalAdmin", true, true, true },
                { "LocalAdmin", false, true, true },
                { "Supervisor", false, false, true },
                { "Operator", false, false, false },
            };
        }

        [Theory]
        [MemberData(nameof(Roles))]
        public void EachRoleGetsItsClassAndTheRolesBelowIt(string role, bool global, bool local, bool supervisor)
        {
            // The program's fixed database instance (Program.Main sets it the same way).
            DatabaseInstanceIDProvider.Current.SetID(new Guid(1, 0, 0, new byte[8]));
            var f = UserFactory.Instance;
            IUser u;
            // Any name not matched, here "Operator", falls through to CreateUser, which makes a
            // user with none of the three role interfaces.
            switch (role)
            {
                case "GlobalAdmin": u = f.CreateGlobalAdmin(1, "A", "B", null, "a@b", "1", Timing()); break;
                case "LocalAdmin": u = f.CreateLocalAdmin(2, "A", "B", null, "a@b", "1", Timing()); break;
                case "Supervisor": u = f.CreateSupervisor(3, "A", "B", null, "a@b", "1", Timing()); break;
                default: u = f.CreateUser(4, "A", "B", null, "a@b", "1", Timing()); break;
            }

            Assert.Equal(global, u is IGlobalAdminUser);
            Assert.Equal(local, u is ILocalAdminUser);
            Assert.Equal(supervisor, u is ISupervisorUser);
            Assert.Equal("a@b", u.GetPrimaryEmailAddress());
            Assert.Equal("1", u.GetPrimaryPhoneNumber());
            // Only global admins belong to no database instance.
            Assert.Equal(global ? Guid.Empty : new Guid(1, 0, 0, new byte[8]), ((User)u).DBInstanceID);
        }

        [Fact]
        public void PrivilegesAndCategoriesAreSetWithTheirTime()
        {
            var f = UserFactory.Instance;
            // A new user has no privileges set, so HasPrivilegesSet stays false until an update.
            IUser u = f.CreateUser(5, "A", "B", null, null, null, Timing());
            Assert.False(f.HasPrivilegesSet(u));

            var later = T0.AddDays(1);
            // Setting two flags marks privileges as set and stamps TimeUpdatedPrivileges with the
            // given time, one day after T0.
            f.UpdateUserPrivileges(u, UserPrivileges.CanAddFobs | UserPrivileges.CanDeleteUsers, later);
            Assert.True(f.HasPrivilegesSet(u));
            // Enumerate splits the combined value back into its members. Sorting by name makes the
            // comparison independent of their order.
            Assert.Equal(new[] { UserPrivileges.CanAddFobs, UserPrivileges.CanDeleteUsers },
                Privilege.Enumerate(((User)u).Privileges).OrderBy(p => p.ToString()).ToArray());
            Assert.Equal(later, ((User)u).TimingInfo.TimeUpdatedPrivileges);

            // Null privileges are stored as the shared Privilege.NONE instance itself.
            f.UpdateUserPrivileges(u, null, later);
            Assert.Same(Privilege.NONE, ((User)u).Privileges);

            // A fob-category update stamps the same TimeUpdatedPrivileges field, here two days
            // after T0.
            f.UpdateUserFobCategories(u, null, later.AddDays(1));
            Assert.Equal(later.AddDays(1), ((User)u).TimingInfo.TimeUpdatedPrivileges);
        }

        [Fact]
        public void CataloguePrivilegesAreDistinctAndParseBackByName()
        {
            var all = new[]
            {
                UserPrivileges.CanAddFobs, UserPrivileges.CanModifyFobs, UserPrivileges.CanModifyAllFobs,
                UserPrivileges.CanDeleteFobs, UserPrivileges.CanModifyLocks, UserPrivileges.CanDeleteLocks,
                UserPrivileges.CanAddUsers, UserPrivileges.CanModifyUsers, UserPrivileges.CanDeleteUsers
            };
            // Nine names give nine distinct values, so no two catalogue entries share one
            // privilege.
            Assert.Equal(9, all.Distinct().Count());
            // Parsing each privilege's ToString text must return that same instance, not just an
            // equal one.
            foreach (var p in all)
                Assert.Same(p, Privilege.Parse(p.ToString()));
        }
    }
}
