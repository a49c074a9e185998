namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using MELNERA.Events;
    using PeldaZo.DBO;
    using PeldaZo.DBO.Fobs;
    using PeldaZo.DBO.Users;

    /// <summary>
    /// Simple class used to track a individual user of the software and uniquely identify them using a ID number.
    /// This class also implements MELNERA.Events.IWeakEventSource to allow weak listeners to register and obtain weak
    /// event notifications whenever the user is updated.
    /// </summary>
    [DebuggerDisplay("{UserID}: {FirstName} {LastName}")]
    public class User : DBObject, IUser, IDBInstanceObject, IWeakEventSource
    {
        /// <summary>A Simple Wrapper around the standard WeakEventSource base class that allows this
        /// class to have strongly typed Public and Internal methods for invoking the user changed
        /// event</summary>
        private class WeakEventSourceImpl : WeakEventSource
        {
            /// <summary>Constructor</summary>
            /// <param name="logger">The logger to be used for logging weak listener error output</param>
            public WeakEventSourceImpl( Action<int, string> logger )
                : base( new string[] { "User.Changed" }, logger )
            { }

            /// <summary>Invokes the usser changed event</summary>
            /// <param name="args">The relevant event arguments</param>
            public void InvokeChangedEvent(WeakEventArgs args)
            {
                // Index 0 is the position of "User.Changed" in the name array passed to the base
                // constructor, so the two must stay in step if more event names are added.
                this.InvokeListenersForWeakEvent( 0, args );
            }            
        }

        /// <summary>Function used for logging.</summary>
        private readonly Action<int, string> _logger;

        /// <summary>Gets the unique GUID for the PeldaZo.DBO instance this
        /// object came from or is currently stored in</summary>
        public Guid DBInstanceID { get; private set; }

        /// <summary>The Unique ID associated with the previously saved user.</summary>
        public IComparable UserID { get { return this.UniqueId; } }

        /// <summary>The first name of the user</summary>
        private string _firstName = null;

        /// <summary>Gets or Sets the first name of the user</summary>
        public string FirstName 
        {
            get { return this._firstName; }
            set
            {
                // Listeners are notified only when the value actually differs; assigning the same
                // string again raises no event.
                if (this._firstName != value)
                {
                    this._firstName = value;
                    this.InvokeUserChanged();
                }
            }
        }

        /// <summary>The last name of the user</summary>
        private string _lastName = null;

        /// <summary>Gets or Sets the last name of the user</summary>
        public string LastName 
        {
            get { return this._lastName; }
            set
            {
                if (this._lastName != value)
                {
                    this._lastName = value;
                    this.InvokeUserChanged();
                }
            }
        }
        
        /// <summary>Physical Address of the user as specified by IUser.</summary>
        private IPhysicalAddress _address = BasicPhysicalAddress.NONE;

        /// <summary>
        /// Gets or Sets the Physical Address of the user as specified by IUser.
        /// Physical Addresses are optional, so setting the object to null sets the address
        /// to a single empty instance of BasicPhysicalAddress.NONE
        /// </summary>
        public IPhysicalAddress Address 
        {
            get { return this._address; }
            set
            {
                // Compared by reference, so an equal but distinct address object still counts as a
                // change and raises the event.
                if (!ReferenceEquals(this._address, value))
                {
                    // A null address is stored as the shared BasicPhysicalAddress.NONE instance,
                    // so the getter never returns null.
                    if (value != null)
                    {
                        this._address = value;                                            
                    }
                    else
                    {
                        this._address = BasicPhysicalAddress.NONE;
                    }

                    this.InvokeUserChanged();
                }
            }
        }

        /// <summary>The phone number for the user</summary>
        private String _phone = null;

        /// <summary>Gets or Sets the phone number for the user</summary>
        public String Phone 
        {
            get { return this._phone; }
            set
            {
                if (this._phone != value)
                {
                    this._phone = value;
                    this.InvokeUserChanged();
                }
            }
        }

        /// <summary>The Email address of the user</summary>
        private String _email = null;

        /// <summary>Gets or Sets the Email address of the user</summary>
        public String Email 
        {
            get { return this._email; }
            set
            {
                if (this._email != value)
                {
                    this._email = value;
                    this.InvokeUserChanged();
                }
            }
        }

        /// <summary>Indicates whether or not this user is logically deleted in the database</summary>
        public Boolean Deleted { get; internal set; }

        /// <summary>Gets or Sets the extended timing information for the User.</summary>
        public UserTimingInfo TimingInfo { get; internal set; }

        /// <summary>Returns the full name of this user</summary>
        public string GetFullName() 
        {
            // A null first or last name formats as empty, so a user with only a last name yields a
            // leading space.
            return String.Format( "{0} {1}", this.FirstName, this.LastName );
        }

        /// <summary>Returns the primary email address as specified by IUser</summary>
        public string GetPrimaryEmailAddress() { return this.Email; }

        /// <summary>Returns the primary phone number as specified by IUser</summary>
        public string GetPrimaryPhoneNumber() { return this.Phone; }
        
        /// <summary>AutoTraq users do not keep track of a fax number, so this method always returns string.Empty</summary>
        public string GetPrimaryFaxNumber() { return String.Empty; }

        /// <summary>Effective set of privileges that this user possesses</summary>
        public Privilege _privileges = Privilege.NONE;

        /// <summary>
        ///  Gets or sets the effective set of privileges set for this user.
        ///  (This is based on all roles assigned to the user.)
        ///  If set to null, the set of privileges will be reset to be Privilege.NONE
        /// </summary>
        public Privilege Privileges 
        {
            get { return this._privileges; }
            set
            {
                // Unlike the other setters, this raises no change event and marks the privileges
                // as fetched even when the value is unchanged or null.
                if (value != null)
                {
                    this._privileges = value;
                }
                else
                {
                    this._privileges = Privilege.NONE;
                }
                
                // Once set, HasPrivileges stays true for the life of the object; nothing shown
                // clears it.
                _hasPrivileges = true;
            }
        }

        /// <summary>Umbrella value used to show that this info has actually been queried/fetched</summary>
        public bool _hasPrivileges;

        /// <summary>
        /// Gets a value indicating whether or not the Privileges property has actually
        /// been set or not yet.  Useful when modifying User instance and wanting to prevend
        /// overwriting what might already be queried information from the database.</summary>
        public bool HasPrivileges { get { return this._hasPrivileges; } }

        /// <summary>The key categories assigned to this user</summary>
        public IEnumerable<IFobCategory> _fobCategories;

        /// <summary>
        ///  A collection (or set) of key categories that are assigned to this
        ///  user.  Usually null if not explicitly being populated by a call from
        ///  some DBInstance, such as a user authentication
        /// </summary>        
        public IEnumerable<IFobCategory> FobCategories
        {
            get { return this._fobCategories; }
            set
            {
                // Null is accepted here and still marks the categories as fetched, so
                // HasFobCategories can be true while FobCategories is null.
                this._fobCategories = value;
                this._hasFobCategories = true;
            }
        }

        /// <summary>Umbrella value used to show that this info has actually been queried/fetched</summary>
        public bool _hasFobCategories;

        /// <summary>
        /// Gets a value indicating whether or not the FobCategories property has actually
        /// been set or not yet.  Useful when modifying User instance and wanting to prevend
        /// overwriting what might already be queried information from the database.</summary>
        public bool HasFobCategories { get { return this._hasFobCategories; } }

        /// <summary>Simple method to update multiple pieces of information and invoke the appropriate events</summary>
        /// <param name="firstName">The new first name</param>
        /// <param name="lastName">The new last name</param>
        /// <param name="address">The new address</param>
        /// <param name="email">The new email</param>
        /// <param name="phone">The new phone number</param>
        internal void UpdateInformation( String firstName, String lastName, IPhysicalAddress address, String email, String phone )
        {
            bool hasChanged = false;

            // The four text fields are replaced together when any one differs, and the address is
            // checked separately below so that all changes raise at most one event.
            if (this._firstName != firstName || this._lastName != lastName || this._email != email || this._phone != phone )
            { 
                this._firstName = firstName;
                this._lastName = lastName;
                this._email = email;
                this._phone = phone;
                hasChanged = true;
            }

            // A null address is normalised to NONE before the reference check, so passing null
            // when the address is already NONE is not a change.
            IPhysicalAddress addr = address ?? BasicPhysicalAddress.NONE;

            if ( !ReferenceEquals( addr, this._address ) )
            {
                this._address = addr;
                hasChanged = true;
            }

            // Only one notification is raised however many fields changed.
            if ( hasChanged )
            {
                this.InvokeUserChanged();
            }
        }

        /// <summary>Internal method to invoke the user changed event</summary>
        /// <param name="originalEventArgs">The original weak event args used to build these event args</param>
        internal void InvokeUserChanged( WeakEventArgs originalEventArgs )
        {
            // We build a WeakEventArgs object that mimics a mutation of the original event args
            // with a sub-event name and args.
            this._weakEvtSrc.InvokeChangedEvent( new WeakEventArgs( this, "User.Changed", originalEventArgs ) );
        }

        /// <summary>Internal method to invoke the user changed event</summary>
        internal void InvokeUserChanged()
        {
            // Raises the event with no original args, unlike the overload above, which wraps the
            // event that caused it.
            this._weakEvtSrc.InvokeChangedEvent( new WeakEventArgs( this, "User.Changed" ) );
        }

        /// <summary>
        /// Protected bound event source object that keeps track of any weakly bound listeners that
        /// want to be notified whenever a User object has changed.
        /// </summary>
        private readonly WeakEventSourceImpl _weakEvtSrc;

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
        protected internal User(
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
            ,Action<int, string> logger
            )
            : base( userID )
        {
            // The event source must exist before the property setters below run, because each
            // setter raises the changed event.
            this._logger = logger;
            // The logger is handed on to the event source for errors raised by weak listeners.
            this._weakEvtSrc = new User.WeakEventSourceImpl( this._logger );
            // Assigning through the properties raises a changed event during construction, before
            // any listener can be attached.
            this.FirstName = firstName;
            this.LastName = lastName;
            // A null address is turned into BasicPhysicalAddress.NONE by the setter.
            this.Address = address;
            this.Phone = phone;
            this.Email = email;
            this.Deleted = deleted;
            this.TimingInfo = uti;
            this.DBInstanceID = dbInstanceID;
        }

        /// <summary>Returns the list of weak events names</summary>
        public IEnumerable<string> EnumerateWeakEvents()
        {            
            return this._weakEvtSrc.EnumerateWeakEvents();
        }

        /// <summary>Simple utility method to hookup a weak event handler with a particular event for this object</summary>
        /// <param name="eventName">The event name</param>
        /// <param name="target">The target to attach.</param>
        public void AttachEvent(string eventName, IWeakEventTarget target)
        {
            this._weakEvtSrc.AttachEvent( eventName, target );            
        }

        /// <summary>Simple utility method to remove a weak event handler associated with a particular event for this object</summary>
        /// <param name="eventName">The event name</param>
        /// <param name="target">The target to detach.</param>
        public void DetachEvent(string eventName, IWeakEventTarget target)
        {
            this._weakEvtSrc.DetachEvent( eventName, target );
        }

        /// <summary>
        /// Receives weak event notifications, subdivided by eventName.
        /// </summary>
        /// <param name="weakSource">The weak source (not used)</param>
        /// <param name="eventName">The name of the event</param>
        /// <param name="args">The event arguments</param>
        public void WeakEventNotification(IWeakEventSource weakSource, string eventName, WeakEventArgs args)
        {
            // Only this sub-event name is passed on as a user change; every other name is ignored.
            if ( eventName == "SomeSubEventName" )
            {
                this.InvokeUserChanged( args );
            }
        }

        /// <summary>Overridden Object method to build a "printable" textual representation of this
        /// object for debugging or informative purposes.</summary>
        public override string ToString()
        {
            // The ID is placed last even though it is argument zero, giving "First Last (id)".
            return String.Format( "{1} {2} ({0})", this.UserID, this.FirstName, this.LastName );
        }
    }
}
