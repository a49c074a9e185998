/*
 * Reads lock records from the database through stored procedures and turns each result row into an
 * ILock built by LockFactory, as one part of the MockDB class. Each public method logs, calls
 * EnsureInitialized, opens its own connection from GetDBConnection, sets the DBInstanceID
 * parameter, and disposes the reader, command and connection before returning. The three row
 * readers map columns the same way: a fob only when its four columns are all non-null, empty
 * strings or 0 for null text and route numbers, BasicPhysicalAddress.NONE when every address part
 * is blank, and users looked up through UsersInfoProvider. GetLocks and GetLockHistory test once
 * per result whether the trusted-source columns exist, while GetLockInfo tests on its single row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using PeldaZo.AutoTraq.DBO.HelperTypes;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.DBO.Time;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
    using Locks = PeldaZo.DBO.Locks;
    using Fobs = PeldaZo.DBO.Fobs;

    partial class MockDB
    {
        #region IAutoTraqDB Implementation

        /// <summary>
        /// Returns the lock with the given ID as the stored procedure reports it at the given date,
        /// or null when no row comes back, when the connection does not reach the Open state, or
        /// when the row is marked deleted and includeDeletedLocks is false. Only the first row is
        /// read; any further rows are ignored.
        /// </summary>
        public Locks.ILock GetLockInfo(int lockID, DateTimeOffset date, bool includeDeletedLocks)
        {
            LogMessageVerbose("Getting information about lock with ID = {0}, as of {1}", lockID, date);

            // Is the data source set and/or is the data source available
            EnsureInitialized();

            // Locks.ILock to return back
            Locks.ILock lockInfo = null;

            // The using block disposes the connection on every exit, including exceptions thrown
            // by Open, ExecuteReader or the column conversions below.
            using (IDbConnection connection = GetDBConnection())
            {
                // Open throws if the connection cannot be made; nothing here catches it, so the
                // exception reaches the caller after the connection is disposed.
                connection.Open();

                // If Open returns without the state becoming Open, everything below is skipped and
                // lockInfo stays null, so the caller sees the same result as for a missing lock.
                if (connection.State == ConnectionState.Open)
                {
                    // Create an IDbCommand
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        // Set up the command
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = "TT_AT_getLockDetails";

                        // The parameter objects are held in locals because their values are
                        // assigned only after Prepare, further down.
                        IDataParameter DBIDParam = CreateParameter(command, "DBInstanceID", DbType.Guid, false);
                        IDataParameter lockIDParam = CreateParameter(command, "LockID", DbType.Int32, false);
                        // PointInTime is declared as Int32, so the DateTimeOffset argument is not
                        // sent as a date but as the integer produced by
                        // TimeProvider.ConvertToSeconds2KUTC below.
                        IDataParameter dateParam = CreateParameter(command, "PointInTime", DbType.Int32, false);

                        command.Prepare();
                        // Here the instance ID comes only from DatabaseInstanceIDProvider.Current;
                        // GetLockHistory may instead take it from the lock object it is given.
                        DBIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                        lockIDParam.Value = lockID;
                        dateParam.Value = TimeProvider.ConvertToSeconds2KUTC(date);

                        // Execute the command
                        IDataReader theReader = command.ExecuteReader();

                        // The finally block disposes the reader even when a cast or Convert call
                        // below throws; such exceptions are not caught and reach the caller.
                        try
                        {
                            // Note: There should be 1, and only 1, result returned
                            if (theReader.Read())
                            {
                                // Deleted?
                                bool isDeleted = !(Convert.ToInt32(theReader["Deleted"]) == 0);

                                // A Deleted value of 0 means live and any other value, such as 1
                                // or -1, counts as deleted. A deleted row is mapped only when
                                // includeDeletedLocks is true; otherwise lockInfo stays null and
                                // the method returns null.
                                if (includeDeletedLocks || !isDeleted)
                                {
                                    // Setup route fob
                                    Fobs.IFobInfo routeFob = null;
                                    // The route fob is built only when all four route fob columns
                                    // hold values; if any one is DBNull, for example RouteFobIndex
                                    // alone, routeFob stays null and the lock is created without a
                                    // route fob.
                                    if (!(theReader["RouteFobDistributor"] is DBNull) &&
                                        !(theReader["RouteFobCode"] is DBNull) &&
                                        !(theReader["RouteFobIndex"] is DBNull) &&
                                        !(theReader["RouteFobType"] is DBNull))
                                    {
                                        // The distributor comes from the integer column through
                                        // DistributorFactory and the fob type from the text column
                                        // through FobTypeFactory; the (string) cast throws
                                        // InvalidCastException if RouteFobType holds anything
                                        // other than a string.
                                        IDistributor distributor = DistributorFactory.CreateDistributor(Convert.ToInt32(theReader["RouteFobDistributor"]));
                                        Int32 code = Convert.ToInt32(theReader["RouteFobCode"]);
                                        Int32 fobIndex = Convert.ToInt32(theReader["RouteFobIndex"]);
                                        IFobType fobType = FobTypeFactory.FobTypeFrom((string)theReader["RouteFobType"]);

                                        routeFob = FobFactory.CreateFobInfo(distributor, fobType, code, fobIndex);

                                    }

                                    // Setup zone fob
                                    Fobs.IFobInfo zoneFob = null;
                                    // Same all-or-nothing rule, applied to the four zone fob
                                    // columns independently of the route fob, so a lock can end up
                                    // with either fob, both or neither.
                                    if (!(theReader["ZoneFobDistributor"] is DBNull) &&
                                        !(theReader["ZoneFobCode"] is DBNull) &&
                                        !(theReader["ZoneFobIndex"] is DBNull) &&
                                        !(theReader["ZoneFobType"] is DBNull))
                                    {
                                        IDistributor distributor = DistributorFactory.CreateDistributor(Convert.ToInt32(theReader["ZoneFobDistributor"]));
                                        Int32 code = Convert.ToInt32(theReader["ZoneFobCode"]);
                                        Int32 fobIndex = Convert.ToInt32(theReader["ZoneFobIndex"]);
                                        IFobType fobType = FobTypeFactory.FobTypeFrom((string)theReader["ZoneFobType"]);

                                        zoneFob = FobFactory.CreateFobInfo(distributor, fobType, code, fobIndex);
                                    }

                                    // Asset Tag
                                    string assetTag = !(theReader["AssetTag"] is DBNull) ? (string)theReader["AssetTag"] : string.Empty;
                                    // Customer Tag
                                    string customerTag = !(theReader["CustomerTag"] is DBNull) ? (string)theReader["CustomerTag"] : string.Empty;
                                    // Sales Route Number
                                    int salesRouteNumber = !(theReader["SalesRouteNumber"] is DBNull) ? Convert.ToInt32(theReader["SalesRouteNumber"]) : 0;
                                    // Zone Route Number
                                    int zoneRouteNumber = !(theReader["ZoneRouteNumber"] is DBNull) ? Convert.ToInt32(theReader["ZoneRouteNumber"]) : 0;
                                    // Location name
                                    string location = !(theReader["Location"] is DBNull) ? (string)theReader["Location"] : string.Empty;

                                    // Location address
                                    string address = !(theReader["Address"] is DBNull) ? (string)theReader["Address"] : string.Empty;
                                    // Each address part becomes an empty string when its column is
                                    // DBNull, so the blank test below only ever sees strings.
                                    string addressLine2 = !(theReader["AddressLine2"] is DBNull) ? (string)theReader["AddressLine2"] : string.Empty;
                                    string city = !(theReader["City"] is DBNull) ? (string)theReader["City"] : string.Empty;
                                    string state = !(theReader["State"] is DBNull) ? (string)theReader["State"] : string.Empty;
                                    string zip = !(theReader["Zip"] is DBNull) ? (string)theReader["Zip"] : string.Empty;
                                    string country = !(theReader["Country"] is DBNull) ? (string)theReader["Country"] : string.Empty;
                                    // NONE is kept unless at least one of the six parts has
                                    // non-whitespace text. Example: with only Zip set and the
                                    // other five DBNull, a BasicPhysicalAddress is built from five
                                    // empty strings and the zip; with all six null or only spaces,
                                    // NONE is used.
                                    IPhysicalAddress physicalAddress = BasicPhysicalAddress.NONE;
                                    if (!string.IsNullOrWhiteSpace(address) ||
                                        !string.IsNullOrWhiteSpace(addressLine2) ||
                                        !string.IsNullOrWhiteSpace(city) ||
                                        !string.IsNullOrWhiteSpace(state) ||
                                        !string.IsNullOrWhiteSpace(zip) ||
                                        !string.IsNullOrWhiteSpace(country))
                                    {
                                        physicalAddress = new BasicPhysicalAddress(address, addressLine2, city, state, zip, country);
                                    }

                                    // Date in service
                                    Int32 dateInService = Convert.ToInt32(theReader["DateInService"]);
                                    // Unlike the columns above, DateInService has no DBNull check,
                                    // so the procedure must return a value here; Convert.ToInt32
                                    // throws InvalidCastException on DBNull.
                                    DateTimeOffset inServiceDate = TimeProvider.GetLocalTimeFromSeconds2KUTC(dateInService, DateTimeOffset.MinValue);

                                    // EndDate
                                    Int32 untilDate = Convert.ToInt32(theReader["EndDate"]);
                                    // EndDate likewise has no DBNull check; its conversion is
                                    // given DateTimeOffset.MaxValue where the in-service date is
                                    // given MinValue, and the two calls differ only in that
                                    // argument.
                                    DateTimeOffset endDate = TimeProvider.GetLocalTimeFromSeconds2KUTC(untilDate, DateTimeOffset.MaxValue);

                                    // Assigned User
                                    IUser assignedUser = null;
                                    // The name columns are read only when the AssignedUser GUID is
                                    // present; a first or last name that is DBNull is passed on as
                                    // null, not as an empty string, to GetUserOrStub.
                                    if (!(theReader["AssignedUser"] is DBNull))
                                    {
                                        string firstName = !(theReader["AssignedUserFirstName"] is DBNull) ? (string)theReader["AssignedUserFirstName"] : null;
                                        string lastName = !(theReader["AssignedUserLastName"] is DBNull) ? (string)theReader["AssignedUserLastName"] : null;
                                        // The (Guid) cast requires the AssignedUser column to hold
                                        // a uniqueidentifier value.
                                        assignedUser = UsersInfoProvider.Current.GetUserOrStub((Guid)theReader["AssignedUser"], firstName, lastName);
                                    }

                                    // Authorized By User (April 11, 2012)
                                    IUser authorizedBy = null;
                                    // AuthorizedBy follows the same pattern with its own GUID and
                                    // name columns; a null GUID leaves authorizedBy null and the
                                    // name columns unread.
                                    if (!(theReader["AuthorizedBy"] is DBNull))
                                    {
                                        string firstName = !(theReader["AuthorizedByFirstName"] is DBNull) ? (string)theReader["AuthorizedByFirstName"] : null;
                                        string lastName = !(theReader["AuthorizedByLastName"] is DBNull) ? (string)theReader["AuthorizedByLastName"] : null;
                                        authorizedBy = UsersInfoProvider.Current.GetUserOrStub((Guid)theReader["AuthorizedBy"], firstName, lastName);
                                    }

                                    // Is Info Source Trusted
                                    bool reportedByTrustedSource = false;
                                    // These defaults stay in place when the result has neither an
                                    // IsTrusted nor a Source column: untrusted, with source
                                    // "UNKNOWN".
                                    string sourceInname = "UNKNOWN";
                                    for (int i = 0; i < theReader.FieldCount; i++)
                                    {
                                        // Finding either column name reads both columns, so the
                                        // result must carry IsTrusted and Source together.
                                        // IsTrusted counts as trusted only when greater than zero,
                                        // so 1 gives true while 0 or -1 give false. The loop stops
                                        // at the first match.
                                        if (theReader.GetName(i) == "IsTrusted" || theReader.GetName(i) == "Source")
                                        {
                                            reportedByTrustedSource = Convert.ToInt32(theReader["IsTrusted"]) > 0;
                                            sourceInname = (string)theReader["Source"];
                                            break;
                                        }
                                    }

                                    // ATLockInfo gathers every mapped value; the same fob objects
                                    // are also passed separately to CreateLockFromLockID below.
                                    ATLockInfo info = new ATLockInfo();

                                    info.AssetTag = assetTag;
                                    info.CustomerTag = customerTag;
                                    info.AssignedUser = assignedUser;

                                    // Null route numbers arrive here as 0, so a stored 0 and a
                                    // missing value look the same to callers.
                                    info.SalesRouteNumber = salesRouteNumber;
                                    info.ZoneRouteNumber = zoneRouteNumber;
                                    info.LocationName = location;
                                    // LocationAddress is either BasicPhysicalAddress.NONE or the
                                    // address built above from the six parts.
                                    info.LocationAddress = physicalAddress;
                                    info.DateInService = inServiceDate;

                                    info.RouteFob = routeFob;
                                    info.ZoneFob = zoneFob;
                                    info.EndDate = endDate;
                                    info.IsInfoSourceTrusted = reportedByTrustedSource;
                                    info.InfoSource = sourceInname;
                                    info.AuthorizedBy = authorizedBy;



                                    // Create the Lock
                                    lockInfo = LockFactory.CreateLockFromLockID(lockID, routeFob, zoneFob, info, isDeleted);

                                } // includeDeleted
                            }
                        }
                        finally
                        {
                            // Always call Close when done reading.
                            theReader.Dispose();
                        }
                    } // End IDbCommand
                }
            } // End IDbConnection

            // Null here covers three cases: no row, a deleted row that was filtered out, or a
            // connection that did not open; callers cannot tell them apart from the return value.
            return lockInfo;
        }

        
        /// <summary>
        /// Gets the lock history.
        /// </summary>
        /// <param name="lockInfo">Lock info.</param>
        /// <remarks>Currently this methods just takes the lockID and DBInstance and ignores the rest of the information.</remarks>
        /// <returns>The lock history.</returns>
        public ICollection<Locks.ILock> GetLockHistory(Locks.ILock lockInfo)
        {
            // lockInfo must not be null: its LockID is read for the log message before any other
            // work, so a null argument throws NullReferenceException at once.
            LogMessageVerbose("Getting historical information about lock with ID = {0}", lockInfo.LockID);

            EnsureInitialized();

            // Returned empty, not null, when the procedure yields no rows or the connection does
            // not reach the Open state.
            List<Locks.ILock> lockHistory = new List<ILock>();

            using (IDbConnection connection = GetDBConnection())
            {
                connection.Open();

                // As in GetLockInfo, a connection that opens without reaching the Open state skips
                // the query and the empty list is returned.
                if (connection.State == ConnectionState.Open)
                {
                    // Create an IDbCommand
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        // Set up the command
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = "TT_AT_getLockHistory";

                        // Set up the parameters to help stop SQL Injection attacks.
                        IDataParameter DBIDParam = CreateParameter(command, "DBInstanceID", DbType.Guid, false);
                        IDataParameter lockIDParam = CreateParameter(command, "LockID", DbType.Int32, false);

                        command.Prepare();

                        // A lock that carries its own database instance ID is looked up in that
                        // instance; any other ILock implementation falls back to the current
                        // provider's ID, as the other queries in this class do.
                        if (lockInfo is IDBInstanceObject)
                        {
                            DBIDParam.Value = ((IDBInstanceObject)lockInfo).DBInstanceID;
                        }
                        else
                        {
                            DBIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                        }
                        lockIDParam.Value = lockInfo.LockID;
                                
                        // Execute the command
                        // ExecuteReader is for SELECT queries based on the SP
                        IDataReader theReader = command.ExecuteReader();
                        // The finally block disposes the reader even if mapping a row throws; in
                        // that case the exception leaves the method and the partly filled list is
                        // not returned.
                        try
                        {
                            // Check whether the result holds the trusted source columns
                            bool reportedByTrustedSource = false;
                            // The column test runs once, before any Read, since every row of one
                            // result has the same columns; the flag here only records that the
                            // columns exist, and the per-row values are read further down.
                            for (int i = 0; i < theReader.FieldCount; i++)
                            {
                                if (theReader.GetName(i) == "IsTrusted" || theReader.GetName(i) == "Source")
                                {
                                    reportedByTrustedSource = true;
                                    break;
                                }
                            }

                            // One lock per history record
                            while (theReader.Read())
                            {
                                // Setup route fob
                                Fobs.IFobInfo routeFob = null;
                                // Every history row is kept, deleted ones included, unlike
                                // GetLocks; each lock gets the LockID of the argument rather than
                                // a column from the row. Fobs follow the same all-or-nothing rule
                                // as in GetLockInfo: any DBNull among the four route fob columns
                                // leaves routeFob null for this row.
                                if (!(theReader["RouteFobDistributor"] is DBNull) &&
                                    !(theReader["RouteFobCode"] is DBNull) &&
                                    !(theReader["RouteFobIndex"] is DBNull) &&
                                    !(theReader["RouteFobType"] is DBNull))
                                {
                                    IDistributor distributor = DistributorFactory.CreateDistributor(Convert.ToInt32(theReader["RouteFobDistributor"]));
                                    Int32 code = Convert.ToInt32(theReader["RouteFobCode"]);
                                    Int32 fobIndex = Convert.ToInt32(theReader["RouteFobIndex"]);
                                    IFobType fobType = FobTypeFactory.FobTypeFrom((string)theReader["RouteFobType"]);

                                    routeFob = FobFactory.CreateFobInfo(distributor, fobType, code, fobIndex);

                                }

                                // Setup zone fob
                                Fobs.IFobInfo zoneFob = null;
                                // The zone fob is judged on its own four columns, so one row may
                                // have a route fob and no zone fob while the next row has both.
                                if (!(theReader["ZoneFobDistributor"] is DBNull) &&
                                    !(theReader["ZoneFobCode"] is DBNull) &&
                                    !(theReader["ZoneFobIndex"] is DBNull) &&
                                    !(theReader["ZoneFobType"] is DBNull))
                                {
                                    IDistributor distributor = DistributorFactory.CreateDistributor(Convert.ToInt32(theReader["ZoneFobDistributor"]));
                                    Int32 code = Convert.ToInt32(theReader["ZoneFobCode"]);
                                    Int32 fobIndex = Convert.ToInt32(theReader["ZoneFobIndex"]);
                                    IFobType fobType = FobTypeFactory.FobTypeFrom((string)theReader["ZoneFobType"]);

                                    zoneFob = FobFactory.CreateFobInfo(distributor, fobType, code, fobIndex);
                                }

                                // Asset Tag
                                string assetTag = !(theReader["AssetTag"] is DBNull) ? (string)theReader["AssetTag"] : string.Empty;
                                // Customer Tag
                                string customerTag = !(theReader["CustomerTag"] is DBNull) ? (string)theReader["CustomerTag"] : string.Empty;
                                // Sales Route Number
                                int salesRouteNumber = !(theReader["SalesRouteNumber"] is DBNull) ? Convert.ToInt32(theReader["SalesRouteNumber"]) : 0;
                                // Zone Route Number
                                int zoneRouteNumber = !(theReader["ZoneRouteNumber"] is DBNull) ? Convert.ToInt32(theReader["ZoneRouteNumber"]) : 0;
                                // Location name
                                string location = !(theReader["Location"] is DBNull) ? (string)theReader["Location"] : string.Empty;

                                // Location address
                                string address = !(theReader["Address"] is DBNull) ? (string)theReader["Address"] : string.Empty;
                                string addressLine2 = !(theReader["AddressLine2"] is DBNull) ? (string)theReader["AddressLine2"] : string.Empty;
                                string city = !(theReader["City"] is DBNull) ? (string)theReader["City"] : string.Empty;
                                string state = !(theReader["State"] is DBNull) ? (string)theReader["State"] : string.Empty;
                                string zip = !(theReader["Zip"] is DBNull) ? (string)theReader["Zip"] : string.Empty;
                                string country = !(theReader["Country"] is DBNull) ? (string)theReader["Country"] : string.Empty;
                                // Same rule as GetLockInfo: NONE unless at least one of the six
                                // parts has non-whitespace text.
                                IPhysicalAddress physicalAddress = BasicPhysicalAddress.NONE;
                                if (!string.IsNullOrWhiteSpace(address) ||
                                    !string.IsNullOrWhiteSpace(addressLine2) ||
                                    !string.IsNullOrWhiteSpace(city) ||
                                    !string.IsNullOrWhiteSpace(state) ||
                                    !string.IsNullOrWhiteSpace(zip) ||
                                    !string.IsNullOrWhiteSpace(country))
                                {
                                    physicalAddress = new BasicPhysicalAddress(address, addressLine2, city, state, zip, country);
                                }

                                // Date in service
                                Int32 dateInService = Convert.ToInt32(theReader["DateInService"]);
                                // As in GetLockInfo, DateInService and EndDate are read without a
                                // DBNull check, so every history row must hold values for both.
                                DateTimeOffset inServiceDate = TimeProvider.GetLocalTimeFromSeconds2KUTC(dateInService, DateTimeOffset.MinValue);

                                // EndDate
                                Int32 untilDate = Convert.ToInt32(theReader["EndDate"]);
                                DateTimeOffset endDate = TimeProvider.GetLocalTimeFromSeconds2KUTC(untilDate, DateTimeOffset.MaxValue);

                                // Assigned User
                                IUser assignedUser = null;
                                if (!(theReader["AssignedUser"] is DBNull))
                                {
                                    string firstName = !(theReader["AssignedUserFirstName"] is DBNull) ? (string)theReader["AssignedUserFirstName"] : null;
                                    string lastName = !(theReader["AssignedUserLastName"] is DBNull) ? (string)theReader["AssignedUserLastName"] : null;
                                    // GetUserOrStub is called once per row, so a user named on
                                    // many history rows is looked up once for each of them.
                                    assignedUser = UsersInfoProvider.Current.GetUserOrStub((Guid)theReader["AssignedUser"], firstName, lastName);
                                }

                                // Authorized By User
                                IUser authorizedBy = null;
                                if (!(theReader["AuthorizedBy"] is DBNull))
                                {
                                    string firstName = !(theReader["AuthorizedByFirstName"] is DBNull) ? (string)theReader["AuthorizedByFirstName"] : null;
                                    string lastName = !(theReader["AuthorizedByLastName"] is DBNull) ? (string)theReader["AuthorizedByLastName"] : null;
                                    authorizedBy = UsersInfoProvider.Current.GetUserOrStub((Guid)theReader["AuthorizedBy"], firstName, lastName);
                                }


                                // Create the info
                                ATLockInfo info = new ATLockInfo();
                                info.AssetTag = assetTag;
                                info.CustomerTag = customerTag;
                                info.AssignedUser = assignedUser;

                                info.SalesRouteNumber = salesRouteNumber;
                                info.ZoneRouteNumber = zoneRouteNumber;
                                info.LocationName = location;
                                info.LocationAddress = physicalAddress;
                                info.DateInService = inServiceDate;

                                info.RouteFob = routeFob;
                                info.ZoneFob = zoneFob;
                                info.EndDate = endDate;
                                // Per-row trust values are read only when the columns were found
                                // above; IsTrusted greater than zero means trusted, so 2 gives
                                // true and 0 gives false. Without the columns each row gets false
                                // and "UNKNOWN".
                                if (reportedByTrustedSource)
                                {
                                    info.IsInfoSourceTrusted = Convert.ToInt32(theReader["IsTrusted"]) > 0;
                                    info.InfoSource = (string)theReader["Source"];
                                }
                                else
                                {
                                    info.IsInfoSourceTrusted = false;
                                    info.InfoSource = "UNKNOWN";
                                }

                                // The Deleted flag is read after the info is filled and passed to
                                // LockFactory with it, so deleted history entries come back marked
                                // as deleted rather than being dropped.
                                info.AuthorizedBy = authorizedBy;

                                // Deleted?
                                bool isDeleted = !(Convert.ToInt32(theReader["Deleted"]) == 0);

                                // Create the Lock
                                Locks.ILock lockOut = LockFactory.CreateLockFromLockID(Convert.ToInt32(lockInfo.LockID), routeFob, zoneFob, info, isDeleted);

                                // Add the Locks
                                lockHistory.Add(lockOut);
                            }
                        }
                        finally
                        {
                            theReader.Dispose();
                        } // End IDataReader
                    } // End IDbCommand
                }
            } // End Connection

            // Locks appear in the order the procedure returns its rows; no sorting or
            // de-duplication is done here.
            return lockHistory;
        }

        /// <summary>
        /// Returns the count the procedure yields for the current database instance, or 0 when the
        /// connection does not reach the Open state or the scalar result is null or DBNull.
        /// </summary>
        public int CountLocks()
        {

            LogMessageVerbose("Getting number of locks.");

            EnsureInitialized();

            int count = 0;

            using (IDbConnection connection = GetDBConnection())
            {
                connection.Open();


                // A connection that opens without reaching the Open state skips the query and
                // count stays 0.
                if (connection.State == ConnectionState.Open)
                {
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        // Set up the command
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = "TT_AT_getLocksCount";

                        IDataParameter DBIDParam = CreateParameter(command, "DBInstanceID", DbType.Guid, false);

                        command.Prepare();
                        DBIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();

                        // ExecuteScalar returns the first column of the first row, or null when
                        // there are no rows. Null and DBNull both leave count at 0; any other
                        // value is converted, for example a bigint 42 becomes 42, and a value
                        // beyond the Int32 range makes Convert.ToInt32 throw OverflowException.
                        object objCount = command.ExecuteScalar();
                        if (objCount != null && !(objCount is DBNull))
                        {
                            count = Convert.ToInt32(objCount);
                        }            
                    }
                }
            } // End IDbConnection

            return count;
        }

        /// <summary>
        /// Gets all <see cref="ILock"/>s from the data source.
        /// </summary>
        /// <returns>List of all <see cref="ILock"/>s.</returns>
        public IList<Locks.ILock> GetLocks()
        {
            LogMessageVerbose("Getting information about all locks.");

            EnsureInitialized();

            // Starts empty and stays empty when the connection does not reach the Open state or
            // the result holds no live locks.
            IList<Locks.ILock> sources = new List<ILock>();

            using (IDbConnection connection = GetDBConnection())
            {
                connection.Open();

                if (connection.State == ConnectionState.Open)
                {
                    // Create an IDbCommand
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        // Set up the command
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = "TT_AT_getLocks";

                        IDataParameter DBIDParam = CreateParameter(command, "DBInstanceID", DbType.Guid, false);
                        command.Prepare();
                        // All locks are fetched for the current database instance only; no other
                        // filter is passed to the procedure.
                        DBIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();

                        // Execute the command
                        using (IDataReader theReader = command.ExecuteReader())
                        {
                            // Check whether the result holds the trusted source columns
                            bool reportedByTrustedSource = false;
                            // Tested once per result, as in GetLockHistory; only the presence of
                            // the columns is recorded here, and their values are read per row
                            // below.
                            for (int i = 0; i < theReader.FieldCount; i++)
                            {
                                if (theReader.GetName(i) == "IsTrusted" || theReader.GetName(i) == "Source")
                                {
                                    reportedByTrustedSource = true;
                                    break;
                                }
                            }


                            // LockID and Deleted are converted for every row before the deleted
                            // filter, so both must be non-null even on rows that are skipped. Rows
                            // with a non-zero Deleted are dropped entirely, so the isDeleted
                            // passed to LockFactory inside the filter is always false.
                            while (theReader.Read())
                            {
                                //Get Lock ID
                                int lockID = Convert.ToInt32(theReader["LockID"]);
                                // Deleted?
                                bool isDeleted = !(Convert.ToInt32(theReader["Deleted"]) == 0);
                                // Don't include deleted locks
                                if (!isDeleted)
                                {
                                    // Setup route fob
                                    Fobs.IFobInfo routeFob = null;
                                    // Same all-or-nothing fob rule as the other readers: any
                                    // DBNull among the four route fob columns leaves routeFob
                                    // null.
                                    if (!(theReader["RouteFobDistributor"] is DBNull) &&
                                        !(theReader["RouteFobCode"] is DBNull) &&
                                        !(theReader["RouteFobIndex"] is DBNull) &&
                                        !(theReader["RouteFobType"] is DBNull))
                                    {
                                        IDistributor distributor = DistributorFactory.CreateDistributor(Convert.ToInt32(theReader["RouteFobDistributor"]));
                                        Int32 code = Convert.ToInt32(theReader["RouteFobCode"]);
                                        Int32 fobIndex = Convert.ToInt32(theReader["RouteFobIndex"]);
                                        IFobType fobType = FobTypeFactory.FobTypeFrom((string)theReader["RouteFobType"]);

                                        routeFob = FobFactory.CreateFobInfo(distributor, fobType, code, fobIndex);

                                    }

                                    // Setup zone fob
                                    Fobs.IFobInfo zoneFob = null;
                                    // Zone fob columns are checked independently of the route fob
                                    // columns, with the same all-or-nothing rule.
                                    if (!(theReader["ZoneFobDistributor"] is DBNull) &&
                                        !(theReader["ZoneFobCode"] is DBNull) &&
                                        !(theReader["ZoneFobIndex"] is DBNull) &&
                                        !(theReader["ZoneFobType"] is DBNull))
                                    {
                                        IDistributor distributor = DistributorFactory.CreateDistributor(Convert.ToInt32(theReader["ZoneFobDistributor"]));
                                        Int32 code = Convert.ToInt32(theReader["ZoneFobCode"]);
                                        Int32 fobIndex = Convert.ToInt32(theReader["ZoneFobIndex"]);
                                        IFobType fobType = FobTypeFactory.FobTypeFrom((string)theReader["ZoneFobType"]);

                                        zoneFob = FobFactory.CreateFobInfo(distributor, fobType, code, fobIndex);
                                    }

                                    // Asset Tag
                                    string assetTag = !(theReader["AssetTag"] is DBNull) ? (string)theReader["AssetTag"] : string.Empty;
                                    // Customer Tag
                                    string customerTag = !(theReader["CustomerTag"] is DBNull) ? (string)theReader["CustomerTag"] : string.Empty;
                                    // Sales Route Number
                                    int salesRouteNumber = !(theReader["SalesRouteNumber"] is DBNull) ? Convert.ToInt32(theReader["SalesRouteNumber"]) : 0;
                                    // Zone Route Number
                                    int zoneRouteNumber = !(theReader["ZoneRouteNumber"] is DBNull) ? Convert.ToInt32(theReader["ZoneRouteNumber"]) : 0;
                                    // Location name
                                    string location = !(theReader["Location"] is DBNull) ? (string)theReader["Location"] : string.Empty;

                                    // Location address
                                    string address = !(theReader["Address"] is DBNull) ? (string)theReader["Address"] : string.Empty;
                                    string addressLine2 = !(theReader["AddressLine2"] is DBNull) ? (string)theReader["AddressLine2"] : string.Empty;
                                    string city = !(theReader["City"] is DBNull) ? (string)theReader["City"] : string.Empty;
                                    string state = !(theReader["State"] is DBNull) ? (string)theReader["State"] : string.Empty;
                                    string zip = !(theReader["Zip"] is DBNull) ? (string)theReader["Zip"] : string.Empty;
                                    string country = !(theReader["Country"] is DBNull) ? (string)theReader["Country"] : string.Empty;
                                    IPhysicalAddress physicalAddress = BasicPhysicalAddress.NONE;
                                    // NONE unless at least one of the six parts has non-whitespace
                                    // text, as in the other two readers.
                                    if (!string.IsNullOrWhiteSpace(address) ||
                                        !string.IsNullOrWhiteSpace(addressLine2) ||
                                        !string.IsNullOrWhiteSpace(city) ||
                                        !string.IsNullOrWhiteSpace(state) ||
                                        !string.IsNullOrWhiteSpace(zip) ||
                                        !string.IsNullOrWhiteSpace(country))
                                    {
                                        physicalAddress = new BasicPhysicalAddress(address, addressLine2, city, state, zip, country);
                                    }

                                    // Date in service
                                    Int32 dateInService = Convert.ToInt32(theReader["DateInService"]);
                                    // DateInService and EndDate must be non-null on every live
                                    // row, since neither is checked for DBNull before conversion.
                                    DateTimeOffset inServiceDate = TimeProvider.GetLocalTimeFromSeconds2KUTC(dateInService, DateTimeOffset.MinValue);

                                    // EndDate
                                    Int32 untilDate = Convert.ToInt32(theReader["EndDate"]);
                                    DateTimeOffset endDate = TimeProvider.GetLocalTimeFromSeconds2KUTC(untilDate, DateTimeOffset.MaxValue);

                                    // Assigned User
                                    IUser assignedUser = null;
                                    if (!(theReader["AssignedUser"] is DBNull))
                                    {
                                        string firstName = !(theReader["AssignedUserFirstName"] is DBNull) ? (string)theReader["AssignedUserFirstName"] : null;
                                        string lastName = !(theReader["AssignedUserLastName"] is DBNull) ? (string)theReader["AssignedUserLastName"] : null;
                                        // User lookups happen once per live row through
                                        // GetUserOrStub, with null names passed on when their
                                        // columns are DBNull.
                                        assignedUser = UsersInfoProvider.Current.GetUserOrStub((Guid)theReader["AssignedUser"], firstName, lastName);
                                    }

                                    // Authoried By User
                                    IUser authorizedBy = null;
                                    if (!(theReader["AuthorizedBy"] is DBNull))
                                    {
                                        string firstName = !(theReader["AuthorizedByFirstName"] is DBNull) ? (string)theReader["AuthorizedByFirstName"] : null;
                                        string lastName = !(theReader["AuthorizedByLastName"] is DBNull) ? (string)theReader["AuthorizedByLastName"] : null;
                                        authorizedBy = UsersInfoProvider.Current.GetUserOrStub((Guid)theReader["AuthorizedBy"], firstName, lastName);
                                    }

                                    // Create the info
                                    ATLockInfo info = new ATLockInfo();
                                    info.AssetTag = assetTag;
                                    info.CustomerTag = customerTag;
                                    info.AssignedUser = assignedUser;

                                    info.SalesRouteNumber = salesRouteNumber;
                                    info.ZoneRouteNumber = zoneRouteNumber;
                                    info.LocationName = location;
                                    info.LocationAddress = physicalAddress;
                                    info.DateInService = inServiceDate;

                                    info.RouteFob = routeFob;
                                    info.ZoneFob = zoneFob;
                                    info.EndDate = endDate;
                                    // Uses the per-result flag from above: with the columns
                                    // present, IsTrusted greater than zero means trusted, so 1
                                    // gives true and 0 false; without them every lock gets false
                                    // and "UNKNOWN".
                                    if (reportedByTrustedSource)
                                    {
                                        info.IsInfoSourceTrusted = Convert.ToInt32(theReader["IsTrusted"]) > 0;
                                        info.InfoSource = (string)theReader["Source"];
                                    }
                                    else
                                    {
                                        info.IsInfoSourceTrusted = false;
                                        info.InfoSource = "UNKNOWN";
                                    }

                                    // AuthorizedBy is set last; it stays null when the
                                    // AuthorizedBy GUID column was DBNull.
                                    info.AuthorizedBy = authorizedBy;


                                    // Create the Lock
                                    Locks.ILock lockOut = LockFactory.CreateLockFromLockID(lockID, routeFob, zoneFob, info, isDeleted);

                                    // Add the Locks
                                    sources.Add(lockOut);
                                }
                            } // End Read()
                        } // End IDataReader
                    } // End IDbCommand
                }
            } // End IDbConnection

            // Returns only live locks, in the procedure's row order; an empty list means either no
            // live locks or a connection that did not reach the Open state.
            return sources;
        }


        #endregion
    }

}
