namespace PeldaZo.AutoTraq.DBO
{
    using System;
    using System.Diagnostics;
    using PeldaZo.DBO.Fobs;
    using PeldaZo.DBO.Locks;
    using PeldaZo.DBO.Users;
    using PeldaZo.Locks.DBO;

    /// <summary>
    /// Class to represent a record of a view perspective of Lock data that is used to create
    /// a database perpkective to use for auditing purposes.  
    /// </summary>
    [DebuggerDisplay( "{LockID};" )]
    [Obsolete( "This class is most likely not needed anymore" )]
    public class HistoricalLockRecord : Lock
    {
        /// <summary>Stores the date that the lock was decommissioned.</summary>
        public DateTimeOffset DecomissionDate { get; set; }

        /// <summary>
        /// Internal constructor that is intended to be used from from a LockFactory
        /// </summary>
        /// <param name="lockID">A Unique, database-wide per lock ID</param>
        /// <param name="routeFob">A Unique, switch-fob combination per lock/customer</param>
        /// <param name="zoneFob">A switch fob for the lock's zone</param>
        /// <param name="atLockInfo">The information about this Lock</param>
        /// <param name="isDeleted">The deleted flag</param>
        /// <param name="decomissionDate">The date and time that the lock historical record was decomissioned</param>
        /// <param name="factory">The LockFactory instance that created it if any</param>
        /// <param name="dbInstanceID">The Guid of the DBInstance that created this object</param>
        internal protected HistoricalLockRecord( int lockID, IFobInfo routeFob, IFobInfo zoneFob, IAutoTraqLockInformation atLockInfo, bool isDeleted, DateTimeOffset decomissionDate, LockFactory factory, Guid dbInstanceID, Action<int, string> logger )
            : base( lockID, routeFob, zoneFob, atLockInfo, isDeleted, factory, dbInstanceID, logger )
        {
            // Set after the base constructor has filled in all the lock information.
            this.DecomissionDate = decomissionDate;
        }

        /// <summary>Initializes an instance of the Lock class from a compressed byte array.</summary>
        /// <param name="lockBytes">The byte[] array of a compressed lock.</param>
        /// <param name="routeFob">A Unique, switch-fob combination per lock/customer</param>
        /// <param name="zoneFob">A switch fob for the lock's zone</param>
        /// <param name="atLockInfo">The information about this Lock</param>
        /// <param name="isDeleted">The deleted flag</param>
        /// <param name="decomissionDate">The date and time that the lock historical record was decomissioned</param>
        /// <param name="factory">The LockFactory instance that created it if any</param>
        /// <param name="dbInstanceID">The Guid of the DBInstance that created this object</param>
        internal protected HistoricalLockRecord( byte[] lockBytes, IFobInfo routeFob, IFobInfo zoneFob, IAutoTraqLockInformation atLockInfo, bool isDeleted, DateTimeOffset decomissionDate, LockFactory factory, Guid dbInstanceID, Action<int, string> logger )
            : base( lockBytes, routeFob, zoneFob, atLockInfo, isDeleted, factory, dbInstanceID, logger )
        {
            // Set after the base constructor, which reads the lock from its byte form.
            this.DecomissionDate = decomissionDate;
        }        
    }
}
