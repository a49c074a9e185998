namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using PeldaZo.DBO;
    using PeldaZo.DBO.Users;

    /// <summary>
    /// This class is intended to serve as an unique span of user information that
    /// can be placed inside a really large audit log trail that hapens to have all
    /// of the information at addition, deletion or update to a user record.  Note
    /// eventually the data will either be stored as part of the AuditEvent table
    /// instead of as its own table OR there will be two special types of AuditEvents with
    /// User and Lock data.
    /// </summary>
    public class UserChangeRecord : DBObject, IDBInstanceObject
    {
        /// <summary>Constructor</summary>
        /// <param name="historyIndex">A unique integer to keep track of the record (needed for the permanant storage/bubble logic)</param>        
        /// <param name="timechanged">The time that the user is changed in the history</param>
        /// <param name="userId">The Guid of the change user id</param>
        /// <param name="userType">The specific user type of the user</param>
        /// <param name="dbInstanceID">The guid of the DBInstance that generated this object</param>
        /// <param name="changedByUserId">The Guid of the user that did this change (who is performing this?)</param>
        /// <param name="changedByUsername">The Name of the user that did the change</param>
        /// <param name="changeStationID">The Station ID of the user that did the change</param>
        public UserChangeRecord( int historyIndex, DateTimeOffset timechanged, Guid userId, UserType userType, Guid dbInstanceID, Guid changedByUserId, string changedByUsername, Guid changeStationID )
            :base( historyIndex )
        {
            // FullName, FullAddress, Phone, Email and the change flags are not set here, so they
            // stay at their defaults until assigned.
            this.DBInstanceID = dbInstanceID;
            this.UserID = userId;
            this.UserType = userType;
            this.ChangedByUserID = changedByUserId;
            this.ChangedByUserName = changedByUsername;
            // The history index passed to the base is the record's unique id, separate from the
            // user Guid.
            this.TimeChanged = timechanged;
            this.ChangeStationID = changeStationID;
        }

        /// <summary>Gets the UserGuid</summary>
        public Guid UserID { get; private set; }

        /// <summary>Gets the UserType</summary>
        public UserType UserType { get; private set; }

        /// <summary>Gets or Sets the fullname of the user.</summary>
        public string FullName { get; set; }

        /// <summary>Gets or Sets the full address of the User</summary>
        public string FullAddress { get; set; }

        /// <summary>Gets or Sets the phone number</summary>
        public string Phone { get; set; }

        /// <summary>Gets or Sets the email address</summary>
        public string Email { get; set; }

        /// <summary>Gets or Sets whether or not the user is deleted.</summary>
        public bool Deleted { get; set; }

        /// <summary>Gets or Sets whether or not the privileges changed</summary>
        public bool ChangedPrivileges { get; set; }

        /// <summary>Gets or Sets whether or not the username/password changed</summary>
        public bool ChangedCredentials { get; set; }

        /// <summary>Gets or Sets the Extended info stmping contained in an XML block</summary>
        public string ExtendedInfo { get; set; }

        /// <summary>Gets the Database GUID for the instance this object came from.</summary>
        public Guid DBInstanceID { get; private set; }        

        /// <summary>Gets the Guid of the user that performed the change.</summary>
        public Guid ChangedByUserID { get; private set; }

        /// <summary>Gets the username of the user that performed the change</summary>
        public string ChangedByUserName { get; private set; }

        /// <summary>
        /// Gets the date and time that the change was actually performed
        /// </summary>
        public DateTimeOffset TimeChanged { get; private set; }

        /// <summary>gets the Station ID that was used to perform the change</summary>
        public Guid ChangeStationID { get; private set; }
    }
}
