/*
 * Marks a user as a local administrator by adding ILocalAdminUser to the base User and forwarding
 * every constructor argument unchanged, which lets UserFactory cast it to that interface.
 */
namespace PeldaZo.AutoTraq.DBO
{
    using System;
using PeldaZo.DBO.Users;

    internal class LocalAdminUser : User, ILocalAdminUser
    {
        protected internal LocalAdminUser(IComparable userID, string firstName, string lastName, IPhysicalAddress address, string phone, string email, bool deleted, UserTimingInfo uti, UserFactory factory, Guid dbInstanceID, Action<int, string> logger) : 
            base(userID, firstName, lastName, address, phone, email, deleted, uti, factory, dbInstanceID, logger) {}
    }
}
