using System;

namespace PeldaZo.DBO.Users
{
    /// <summary>
    /// Represents a data object for PeldaZo Users.
    /// </summary>
    [Factory(FactoryType = typeof(UserFactory))]
    public interface IUser : IDBObject
    {
        /// <summary>
        /// Any comparable id type is allowed, matching the factory signatures.
        /// </summary>
        IComparable UserID { get; }

        string FirstName { get; }

        string LastName { get; }

        /// <summary>
        /// Use BasicPhysicalAddress.NONE rather than null when no address is known.
        /// </summary>
        IPhysicalAddress Address { get; }

        string GetFullName();

        string GetPrimaryEmailAddress();

        string GetPrimaryPhoneNumber();

        string GetPrimaryFaxNumber();

        /// <summary>
        /// Represents the user's privileges for a lock.
        /// </summary>
        Privilege Privileges { get; }
    }
}
