namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using System.Linq;
    using PeldaZo.DBO.Fobs;
    using PeldaZo.DBO.Users;

    /// <summary>
    /// Simple class that is intended to abstract away some of the intricate/detailed
    /// creation/generation and interactions between objects in the model.  In particular great
    /// care has been taken to ensure that a user can only enter the UserName portion of the
    /// tuple (UserName, Password) once into the system.  attempting to do so again           
    /// </summary>
    internal class SupervisorUser : User, ISupervisorUser
    {
        /// <summary>
        /// Internal constructor that is intended to be used from from a UserFactory
        /// </summary>
        /// <param name="userID">The "primary key"</param>
        /// <param name="firstName">First name</param>
        /// <param name="lastName">Last name</param>
        /// <param name="address">Some User's have addresses</param>
        /// <param name="phone">Phone of the User</param>
        /// <param name="email">Email of the User</param>
        /// <param name="deleted">The Deleted flag from the database</param>
        /// <param name="uti">Access to changedby, creationtime, etc</param>
        /// <param name="factory">The factory</param>
        protected internal SupervisorUser(
             IComparable userID
            ,string firstName
            ,string lastName
            ,IPhysicalAddress address
            ,string phone
            ,string email
            ,bool deleted
            ,UserTimingInfo uti
            ,UserFactory factory
            ,Guid dbInstanceID
            ,Action<int,string> logger
            )
            : base( userID, firstName, lastName, address, phone, email, deleted, uti, factory, dbInstanceID, logger )
        { }
    }
}
