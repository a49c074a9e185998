/*
 * Defines the local SQLite database layout for MockLocalDB: a schema version number, one CREATE
 * TABLE statement per table stored as a static string, a bit-valued result code for database
 * initialization, and one shared instance on a fixed file path. Every value here is set by static
 * field initializers, which C# runs in the textual order of this part. The version and the
 * statement strings are therefore already assigned when the constructor call for the shared
 * instance runs. The tables hold settings, fob records, audit events, distributors, fob
 * categories, refresh history, application sessions and print settings, linked by GUID and integer
 * identifiers.
 */
using System;
using System.IO;
using System.Data.SQLite;

using PeldaZo.DBO;
using PeldaZo.AutoTraq.DBO;
using System.Security.Cryptography;
using PeldaZo.Cradle;


namespace PeldaZo.AutoTraq.DBO
{
    internal partial class MockLocalDB
    {
        #region DATA TABLE CREATION Statements

        /// <summary>
        /// Schema version as a plain integer, the same kind of value the Settings table keeps in
        /// its required DBVersion column. Being static readonly, it is fixed when the type is
        /// initialized and cannot be reassigned afterwards.
        /// </summary>
        static readonly int _currentDBVersion = 36;

        /// <summary>
        /// SQLite assigns column affinity by looking for substrings in the declared type, so
        /// TypeID's type contains CHAR and gets TEXT affinity. As the primary key, it rejects a
        /// second row with the same TypeID.
        /// </summary>
        static string createUserTypesTable =
                                    @"CREATE TABLE UserTypes 
                                                                (TypeID VARACHAR(255) PRIMARY KEY,
                                                                 TypeName NVARCHAR(512) NOT NULL
                                                                );";
        /// <summary>
        /// Settings rows are keyed by InstanceID. Any INSERT must supply every NOT NULL column that
        /// has no default: InstanceName, DBVersion, StationID, the three RemoteDB columns and all
        /// five LastSync/Last*ID markers. For example, omitting IsolatedRestarts stores 0 through
        /// its DEFAULT, while omitting LastSyncFobs fails the NOT NULL constraint. GUID contains
        /// none of SQLite's affinity keywords, so those columns get NUMERIC affinity.
        /// </summary>
        static string createSettingsTable =
                                    @"CREATE TABLE Settings 
                                                                (InstanceID GUID PRIMARY KEY,
                                                                 InstanceName NVARCHAR NOT NULL,
                                                                 DBVersion INT NOT NULL,                                                                 
                                                                 StationName NVARCHAR(255),
                                                                 StationID GUID NOT NULL, 
                                                                 CradleLabel VARCHAR(255),
                                                                 CradlePort VARCHAR(255),
                                                                 MachineID VARCHAR(128),
                                                                 SoftwareLabel VARCHAR(128),
                                                                 RegistrationNumber VARCHAR(255),
                                                                 Unattended INT,
                                                                 AutoPrint INT,
                                                                 DisableDate INT,
                                                                 Timezone NVARCHAR(512),
                                                                 LogLevel INT,
                                                                 CradleLogLevel INT,
                                                                 RemoteDBServer NVARCHAR NOT NULL,
                                                                 RemoteDBName NVARCHAR NOT NULL,
                                                                 RemoteDBKind NVARCHAR NOT NULL,
                                                                 IsolatedRestarts INT NOT NULL DEFAULT(0),
                                                                 PrimaryAdminName NVARCHAR,
                                                                 PrimaryAdminEmail NVARCHAR,
                                                                 PrimaryAdminAuthToken VARCHAR,
                                                                 PrimaryAdminAuthSequence INT,
                                                                 LastSyncFobs INT NOT NULL,
                                                                 LastSyncFobCategories INT NOT NULL,
                                                                 LastSyncDistributors INT NOT NULL,
                                                                 LastFobRefreshRID BIGINT NOT NULL,
                                                                 LastAuditTrailsSequenceID BIGINT NOT NULL,
                                                                 SettingsCRC VARCHAR
                                                                );";
        /// <summary>
        /// The table created is AuditTrailsTransient, one row per EventID. The route, zone and
        /// upload fob groups repeat the type, distributor, code and index fields that identify a
        /// fob, and all of them may be NULL. UploadFobDistributor has no declared type, so SQLite
        /// gives it no affinity and stores values as supplied. The type name Guid is matched
        /// case-insensitively, the same as GUID.
        /// </summary>
        static string createAuditTrailsTable =
                                    @"CREATE TABLE AuditTrailsTransient
                                                                (EventID GUID NOT NULL PRIMARY KEY,
                                                                 SessionID GUID NOT NULL,
                                                                 SequenceID INT NOT NULL,
                                                                 AccessTimestamp INT NOT NULL,
                                                                 FobType NVARCHAR NOT NULL,
                                                                 DistributorID INT NOT NULL,
                                                                 FobCode INT NOT NULL,
                                                                 FobIndex INT NOT NULL,
                                                                 LockID INT NOT NULL,
                                                                 RouteFobType NVARCHAR,
                                                                 RouteFobDistributor INT,
                                                                 RouteFobCode INT,
                                                                 RouteFobIndex INT,
                                                                 ZoneFobType NVARCHAR,
                                                                 ZoneFobDistributor INT,
                                                                 ZoneFobCode INT,
                                                                 ZoneFobIndex INT,
                                                                 AccessType INT NOT NULL,
                                                                 UploadFobDistributor,
                                                                 UploadFobCode INT,
                                                                 UploadFobIndex INT,
                                                                 UploadFobType NVARCHAR,
                                                                 UploadTimestamp INT,
                                                                 UploadUserID Guid,
                                                                 Connected INT,
                                                                 IsTopEvent INT
                                                                );";
        /// <summary>
        /// DistributorID is declared INT rather than INTEGER, so it is not an alias for SQLite's
        /// rowid. It is enforced through a separate unique index, and inserting the same ID twice
        /// fails.
        /// </summary>
        static string createDistributorsTable =
                                    @"CREATE TABLE Distributors
                                                                (DistributorID INT NOT NULL PRIMARY KEY,
                                                                 Name NVARCHAR
                                                                );";
        /// <summary>
        /// A category row needs both a name and a description, and FobCategoryID must be unique.
        /// </summary>
        static string createFobCategoriesTable =
                                    @"CREATE TABLE FobCategories
                                                                (FobCategoryID INT NOT NULL PRIMARY KEY,
                                                                 FobCategoryName NVARCHAR NOT NULL,
                                                                 FobCategoryDescription NVARCHAR NOT NULL
                                                                );";
        /// <summary>
        /// No PRIMARY KEY is declared, so the schema does not stop two rows with the same FobType,
        /// DistributorID, FobCode and FobIndex. FobTimezoneOffset, declared DECIMAL, gets NUMERIC
        /// affinity. ReportedExpirationDateUTC has no declared type and keeps whatever storage
        /// class it is given. Nearly every column is NOT NULL, so inserts must supply full
        /// constraint data.
        /// </summary>
        static string createFobsTable =
                                    @"CREATE TABLE Fobs
                                                                (FobType NVARCHAR NOT NULL,
                                                                 DistributorID INT NOT NULL,
                                                                 FobCode INT NOT NULL,
                                                                 FobIndex INT NOT NULL,
                                                                 FobVersion INT NOT NULL,
                                                                 LowBattery INT NOT NULL,
                                                                 FobTimezoneOffset DECIMAL NOT NULL,
                                                                 SettingsID GUID NOT NULL,
                                                                 FirstApplied INT NOT NULL,
                                                                 LastApplied INT NOT NULL,
                                                                 Category INT NOT NULL,
                                                                 Route INT NOT NULL,
                                                                 ConstraintsMode VARCHAR NOT NULL,
                                                                 AccessesAllowed INT NOT NULL,                                                                 
                                                                 StartHour INT NOT NULL,
                                                                 StopHour INT NOT NULL,
                                                                 ValidDOW INT NOT NULL,
                                                                 DaysUntilExpiration INT NOT NULL,
                                                                 AssignedUserID Guid,
                                                                 AssignedUserFullName VARCHAR,
                                                                 TimeLastChangedUTC INT,
                                                                 TimeLastUploadedConstraintsUTC INT,
                                                                 ReportedExpirationDateUTC
                                                                );";
        /// <summary>
        /// PRIMARY KEY(StationRID) is given as a table constraint on an INT column, so it is not a
        /// rowid alias. A repeated StationRID is rejected. Fob identity is stored inline as type,
        /// distributor, code and index rather than as a reference to a Fobs row.
        /// </summary>
        static string createFobRefreshHistoryTable =
                                    @"CREATE TABLE FobRefreshHistory
                                                                (StationRID INT NOT NULL,
                                                                 StationID GUID NOT NULL,
                                                                 SessionID GUID NOT NULL,
                                                                 FobTime INT NOT NULL,
                                                                 SysTime INT NOT NULL,
                                                                 Connected INT NOT NULL,
                                                                 FobType NVARCHAR NOT NULL,
                                                                 FobDistributorID INT NOT NULL,
                                                                 FobCode INT NOT NULL,
                                                                 FobIndex INT NOT NULL,
                                                                 AssignedUserID GUID,
                                                                 AssignedUserName NVARCHAR,
                                                                 LoginUserID GUID,
                                                                 LoginUserName NVARCHAR,
                                                                 LowBattery INT,
                                                                 AppliedSettingsID GUID,
                                                                 ReportedAuditRecordsetsAvailable INT,
                                                                 NumberAuditEventsProcessed INT,
                                                                 ReportedExpirationDate INT,
                                                                 AuditEventsCleared INT,
                                                                 FinalStatus NVARCHAR,
                                                                 PRIMARY KEY(StationRID)
                                                                );";
        /// <summary>
        /// EndTime is explicitly nullable, so a session row can be inserted with only SessionID and
        /// StartTime and given its end time later. SessionID must be unique.
        /// </summary>
        static string createAppSessionsTable =
                                    @"CREATE TABLE AppSessions
                                                                (SessionID GUID NOT NULL,
                                                                 StartTime INT NOT NULL,
                                                                 EndTime INT NULL,
                                                                 MachineName NVARCHAR,
                                                                 WindowsUser NVARCHAR,
                                                                 InteractiveSession INT,
                                                                 InteractiveUserType NVARCHAR,
                                                                 PRIMARY KEY(SessionID)
                                                                );";
        /// <summary>
        /// Holds one row per ReportName, and every setting other than the key may be NULL. A second
        /// row for the same report name fails the primary key rather than replacing the first.
        /// </summary>
        static string createPrintSettingsTable =
                                    @"CREATE TABLE PrintSettings
                                                                (ReportName NVARCHAR NOT NULL,
                                                                 PrinterName NVARCHAR NULL,
                                                                 PaperSize NVARCHAR NULL,
                                                                 Orientation NVARCHAR NULL,
                                                                 MarginTop INT NULL,
                                                                 MarginBottom INT NULL,
                                                                 MarginLeft INT NULL,
                                                                 MarginRight INT NULL,
                                                                 UseColor INT NULL,
                                                                 Quality NVARCHAR NULL,
                                                                 Duplex NVARCHAR NULL,
                                                                 PaperSource NVARCHAR NULL,
                                                                 Fields NVARCHAR NULL,
                                                                 PRIMARY KEY(ReportName)
                                                                );";
        #endregion

        /// <summary>
        /// Each non-zero member is a distinct single bit from 0x01 to 0x80, so results can be
        /// combined with bitwise OR and fit in one byte. For example, InitSuccess | CreatedNew
        /// gives 0x03, and 0xFF would mean every bit is set. The enum has no [Flags] attribute, so
        /// ToString on a combined value such as 0x03 prints the number 3 rather than member names.
        /// </summary>
        public enum DatabaseInitResult
        {
            /// <summary>
            /// Zero is the default for any uninitialized DatabaseInitResult and means no bit is
            /// set.
            /// </summary>
            Unknown = 0x00,
            /// <summary>
            /// Tested with a bitwise AND, this bit can be checked alongside the outcome bits
            /// CreatedNew and Upgraded.
            /// </summary>
            InitSuccess = 0x01,
            CreatedNew = 0x02,
            Upgraded = 0x04,
            /// <summary>
            /// The Failed* members occupy bits 0x08 through 0x80, so value &amp; 0xF8 is non-zero
            /// exactly when at least one failure bit is set.
            /// </summary>
            FailedCRC = 0x08,
            FailedStructure = 0x10,
            FailedRead = 0x20,
            FailedVersion = 0x40,
            /// <summary>
            /// This is the highest bit of the byte range.
            /// </summary>
            FailedCannotCreate = 0x80,
        };

        #region SINGLETON PATTERN and INSTANCE RETRIEVAL

        /// <summary>
        /// The shared instance is built exactly once, during type initialization, after all the
        /// statement strings above in this part have been assigned. The path combines the
        /// machine-wide common application data folder with PeldaZo, AutoTraq, v3 and LocalDB.s3db,
        /// using the platform separator. Because it is built in a static initializer, any exception
        /// from this constructor surfaces as a TypeInitializationException. After that, the type
        /// stays unusable for the rest of the application domain.
        /// </summary>
        private static readonly MockLocalDB _instance = 
            new MockLocalDB(
                Path.Combine(Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData), "PeldaZo", "AutoTraq", "v3", "LocalDB.s3db")
            );
        #endregion
    }
}
