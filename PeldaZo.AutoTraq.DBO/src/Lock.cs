namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using PeldaZo.DBO.Fobs;
    using PeldaZo.DBO.Locks;
    using PeldaZo.DBO.Users;
    using PeldaZo.Locks.DBO;

    /// <summary>
    /// Class that is similar to the PeldaZo.Locks.DBO.Lock parent class that allows for
    /// specific extended information to be tracked and reported on debugging purposes when
    /// compared with <see cref="HistoricalLockRecord"/>. <see cref="Lock"/> instances are
    /// the "primary row" as for a (LockID, RouteFob, ZoneFob) combination stored in the DB.
    /// </summary>
    [DebuggerDisplay( "{LockID};" )]
    public class Lock : PeldaZo.Locks.DBO.Lock, IAutoTraqLockInformation, IDBInstanceObject
    {
        /// <summary>Function used for logging.</summary>
        private Action<int, string> _logger;

        /// <summary>Sales Route Number</summary>        
        private int _salesRouteNumber = Convert.ToInt32( 0 );

        /// <summary>Gets or Sets the SalesRouteNumber</summary>
        public int SalesRouteNumber
        {
            get { return this._salesRouteNumber; }
            set
            {
                // Unlike User, the Lock setters raise no event; UpdateInformation compares values
                // itself to report changes.
                if ( this._salesRouteNumber != value )
                {
                    this._salesRouteNumber = value;
                }
            }
        }

        /// <summary>Zone Route Number</summary>        
        private int _zoneRouteNumber = Convert.ToInt32( 0 );

        /// <summary>Gets or Sets the ZoneRouteNumber</summary>
        public int ZoneRouteNumber 
        {
            get { return this._zoneRouteNumber; }
            set
            {
                if ( this._zoneRouteNumber != value )
                {
                    this._zoneRouteNumber = value;
                }
            }
        }

        /// <summary>Asset Tag</summary>        
        private String _assetTag = String.Empty;

        /// <summary>Customer Tag</summary>        
        private String _customerTag = String.Empty;

        /// <summary>
        /// Gets or Sets the asset tag for this lock.
        /// </summary>
        public String AssetTag 
        {
            get { return this._assetTag; }
            set
            {
                if ( this._assetTag != value )
                {
                    this._assetTag = value;
                }
            }
        }

        /// <summary>
        /// Gets or Sets the customer tag for this lock.
        /// </summary>
        public String CustomerTag 
        {
            get { return this._customerTag; }
            set
            {
                if ( this._customerTag != value )
                {
                    this._customerTag = value;
                }
            }
        }

        /// <summary>The user assigned to this lock custodially speaking.</summary>        
        public IUser AssignedUser { get; private set; }

        /// <summary>Location Name</summary>        
        private string _locationName = String.Empty;

        /// <summary>The location name of the lock.</summary>
        public string LocationName 
        {
            get { return this._locationName; }
            set
            {
                if ( this._locationName != value )
                {
                    this._locationName = value;
                }
            }
        }       

        /// <summary>Location Address</summary>        
        private IPhysicalAddress _locationAddress = BasicPhysicalAddress.NONE;

        /// <summary>
        /// Location address of the lock if known, otherwise it will be set to
        /// BasicPhysicalAddress.NONE.
        /// </summary>
        public IPhysicalAddress LocationAddress 
        {
            get { return this._locationAddress; }
            set
            {
                // Null and NONE are both stored as the shared NONE instance, so the getter never
                // returns null.
                if ( value == null || value == BasicPhysicalAddress.NONE )
                {
                    // Compared with operators on the interface type, which means reference
                    // comparison unless the static types define otherwise.
                    if (this._locationAddress != BasicPhysicalAddress.NONE)
                    {
                        this._locationAddress = BasicPhysicalAddress.NONE;
                    }
                }
                else if ( this._locationAddress != value )
                {
                    this._locationAddress = value;
                }
            }
        }

        /// <summary>
        /// Gets or Sets the Date In Service Information associated with this Lock.
        /// </summary>
        public DateTimeOffset DateInService { get; internal set; }

        /// <summary>
        /// Gets or Sets the EndDate Information associated with this Lock.
        /// </summary>
        public DateTimeOffset EndDate { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether or not the lock is marked as Deleted.
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// Wether or not the source of this information (a.k.a Station) is believed to be trusted.
        /// </summary>
        public bool IsInfoSourceTrusted { get; set; }

        /// <summary>
        /// The name of the station that generated the information/updated it lasts last.
        /// </summary>
        public string InfoSource { get; set; }

        /// <summary>
        /// The user that authorized this information being stored/sent by the station if known.
        /// </summary>
        public IUser AuthorizedBy { get; private set; }

        /// <summary>Gets or Sets the Guid of the DBInstance it was loaded from</summary>
        public Guid DBInstanceID { get; private set; }

        /// <summary>
        /// MInternal method that is intended to propogate changes in the lock.
        /// In AutoTraq, information has both routefob and zonefob as part of it's
        /// tuple (LockID, RouteFob, ZoneFob), each of the instances must be indicated
        /// to keep their own tracking information.  Hence, this method will update
        /// the routefob and zonefob whenever the lock is updated.
        /// </summary>
        /// <param name="routeFob">The new route fob for this lock</param>
        /// <param name="zoneFob">The new zone fob for this lock.</param>
        internal void UpdateInformation( IFobInfo routeFob, IFobInfo zoneFob )
        {
            // The fobs are compared by reference, so equal but distinct fob objects still cause
            // SetFobs to run.
            if ( !ReferenceEquals( this.RouteFob, routeFob ) || !ReferenceEquals( this.ZoneFob, zoneFob ) )
            {
                this.SetFobs( routeFob, zoneFob );
            }
        }

        /// <summary>
        /// Updates hte underlying information of this lock based on
        /// data from AutoTraq that was not used as actual part of
        /// the "key" for the object, including the assetTag, customerTag, assignedUser etc
        /// </summary>
        /// <param name="assetTag">The new asset tag</param>
        /// <param name="customerTag">The new customer tag.</param>
        /// <param name="assignedUser">New assigned user</param>
        /// <param name="salesNumber">New sales route number</param>
        /// <param name="zoneNumber">New zone route number</param>
        /// <param name="locationName">The new locationName.</param>
        /// <param name="address">The new address.</param>
        internal bool UpdateInformation( string assetTag, string customerTag, IUser assignedUser, int salesNumber, int zoneNumber, string locationName, IPhysicalAddress address )
        {
            bool hasChanged = false;

            // Each flag is computed before the assignment so it compares the old value with the
            // new one.
            hasChanged |= this.AssetTag != assetTag;
            this.AssetTag = assetTag;

            hasChanged |= this.CustomerTag != customerTag;
            this.CustomerTag = customerTag;

            // The assigned user is compared by reference, so a reloaded copy of the same user
            // still counts as a change.
            hasChanged |= !ReferenceEquals( this.AssignedUser, assignedUser );
            this.AssignedUser = assignedUser;

            hasChanged |= this.SalesRouteNumber != salesNumber;
            this.SalesRouteNumber = salesNumber;

            hasChanged |= this.ZoneRouteNumber != zoneNumber;
            this.ZoneRouteNumber = zoneNumber;

            hasChanged |= this.LocationName != locationName;
            this.LocationName = locationName;

            // Compared with the raw argument before normalising, so passing null when the address
            // is already NONE still reports a change.
            hasChanged |= !ReferenceEquals( this.LocationAddress, address );
            this.LocationAddress = address ?? BasicPhysicalAddress.NONE;

            // Returns whether anything differed; unlike User.UpdateInformation, no event is
            // raised, so the caller must act on the result.
            return hasChanged;
        }

        /// <summary>
        /// Updates hte underlying information of this lock based on
        /// data from AutoTraq that was not used as actual part of
        /// the "key" for the object, including the assetTag, customerTag, assignedUser etc
        /// </summary>
        /// <param name="routeFob">The new route fob</param>
        /// <param name="zoneFob">The new zone fob.</param>
        /// <param name="assetTag">The new asset tag</param>
        /// <param name="customerTag">The new customer tag.</param>
        /// <param name="assignedUser">New assigned user</param>
        /// <param name="salesNumber">New sales route number</param>
        /// <param name="zoneNumber">New zone route number</param>
        /// <param name="locationName">The new locationName.</param>
        /// <param name="address">The new address.</param>
        internal bool UpdateInformation( IFobInfo routeFob, IFobInfo zoneFob, string assetTag, string customerTag, IUser assignedUser, int salesNumber, int zoneNumber, string locationName, IPhysicalAddress address )
        {
            bool hasChanged = false;

            // Fobs go first so that SetFobs has run before the other fields are updated; the
            // change flag covers both.
            if ( !ReferenceEquals( this.RouteFob, routeFob ) || !ReferenceEquals( this.ZoneFob, zoneFob ) )
            {
                hasChanged = true;
                this.SetFobs( routeFob, zoneFob );
            }

            hasChanged |= this.AssetTag != assetTag;
            this.AssetTag = assetTag;

            hasChanged |= this.CustomerTag != customerTag;
            this.CustomerTag = customerTag;

            hasChanged |= !ReferenceEquals( this.AssignedUser, assignedUser );
            this.AssignedUser = assignedUser;

            hasChanged |= this.SalesRouteNumber != salesNumber;
            this.SalesRouteNumber = salesNumber;

            hasChanged |= this.ZoneRouteNumber != zoneNumber;
            this.ZoneRouteNumber = zoneNumber;

            hasChanged |= this.LocationName != locationName;
            this.LocationName = locationName;

            hasChanged |= !ReferenceEquals( this.LocationAddress, address );
            // A null address is stored as NONE, matching the LocationAddress setter.
            this.LocationAddress = address ?? BasicPhysicalAddress.NONE;

            return hasChanged;
        }

        /// <summary>
        /// Internal constructor that is intended to be used from from a LockFactory
        /// </summary>
        /// <param name="lockID">A Unique, database-wide per lock ID</param>
        /// <param name="routeFob">A Unique, switch-fob combination per lock/customer</param>
        /// <param name="zoneFob">A switch fob for the lock's zone</param>
        /// <param name="atLockInfo">The information about this Lock</param>
        /// <param name="isDeleted">The deleted flag</param>
        /// <param name="factory">The LockFactory instance that created it if any</param>
        /// <param name="dbInstanceID">The Guid of the DBInstance that created this object</param>
        internal protected Lock( int lockID, IFobInfo routeFob, IFobInfo zoneFob, IAutoTraqLockInformation atLockInfo, bool isDeleted, LockFactory factory, Guid dbInstanceID, Action<int, string> logger )
            : base( lockID, routeFob, zoneFob, factory )
        {
            this._logger = logger;
            // With no lock information, the tags and location name keep their empty-string
            // defaults and the address stays NONE.
            if ( atLockInfo != null )
            {
                this.AssetTag = atLockInfo.AssetTag;
                this.CustomerTag = atLockInfo.CustomerTag;
                this.AssignedUser = atLockInfo.AssignedUser;
                this.LocationName = atLockInfo.LocationName;
                this.LocationAddress = atLockInfo.LocationAddress;
                this.DateInService = atLockInfo.DateInService;
                this.EndDate = atLockInfo.EndDate;
                this.SalesRouteNumber = atLockInfo.SalesRouteNumber;
                this.ZoneRouteNumber = atLockInfo.ZoneRouteNumber;

                // The local parameters are reassigned here, after the base constructor has
                // already received them, so the fallbacks are passed on through SetFobs below.
                if ( ReferenceEquals( routeFob, null ) )
                {
                    routeFob = atLockInfo.RouteFob;
                }

                // This tests routeFob, which the step above may have just replaced, so zoneFob's
                // fallback depends on the route fob rather than on zoneFob itself.
                if ( ReferenceEquals( routeFob, null ) )
                {
                    zoneFob = atLockInfo.ZoneFob;
                }

                this.SetFobs( routeFob, zoneFob );

                this.InfoSource = atLockInfo.InfoSource;
                this.IsInfoSourceTrusted = atLockInfo.IsInfoSourceTrusted;
                this.AuthorizedBy = atLockInfo.AuthorizedBy;
            }

            // Set after the optional information block so that it applies whether or not
            // atLockInfo was given.
            this.DBInstanceID = dbInstanceID;
            this.Deleted = isDeleted;
        }

        /// <summary>Initializes an instance of the Lock class from a compressed byte array.</summary>
        /// <param name="lockBytes">The byte[] array of a compressed lock.</param>
        /// <param name="routeFob">A Unique, switch-fob combination per lock/customer</param>
        /// <param name="zoneFob">A switch fob for the lock's zone</param>
        /// <param name="atLockInfo">The information about this Lock</param>
        /// <param name="isDeleted">The deleted flag</param>
        /// <param name="factory">The LockFactory instance that created it if any</param>
        /// <param name="dbInstanceID">The Guid of the DBInstance that created this object</param>
        internal protected Lock( byte[] lockBytes, IFobInfo routeFob, IFobInfo zoneFob, IAutoTraqLockInformation atLockInfo, bool isDeleted, LockFactory factory, Guid dbInstanceID, Action<int, string> logger )
            : base( lockBytes, routeFob, zoneFob, factory )
        {
            // This mirrors the lockID constructor; the two must be kept in step when a field is
            // added.
            this._logger = logger;
            if ( atLockInfo != null )
            {
                this.AssetTag = atLockInfo.AssetTag;
                this.CustomerTag = atLockInfo.CustomerTag;
                this.AssignedUser = atLockInfo.AssignedUser;
                this.LocationName = atLockInfo.LocationName;
                this.LocationAddress = atLockInfo.LocationAddress;
                this.DateInService = atLockInfo.DateInService;
                this.EndDate = atLockInfo.EndDate;
                this.SalesRouteNumber = atLockInfo.SalesRouteNumber;
                this.ZoneRouteNumber = atLockInfo.ZoneRouteNumber;

                if ( ReferenceEquals( routeFob, null ) )
                {
                    routeFob = atLockInfo.RouteFob;
                }

                if ( ReferenceEquals( routeFob, null ) )
                {
                    zoneFob = atLockInfo.ZoneFob;
                }

                this.SetFobs( routeFob, zoneFob );

                this.InfoSource = atLockInfo.InfoSource;
                this.IsInfoSourceTrusted = atLockInfo.IsInfoSourceTrusted;
                this.AuthorizedBy = atLockInfo.AuthorizedBy;
            }

            this.DBInstanceID = dbInstanceID;
            this.Deleted = isDeleted;
        }
    }
}
