-- Remote AutoTraq database for MariaDB (remote database kind "MySQL"): the tables, every stored procedure
-- MockDB calls, the login TT_AutoTraq_User, the schema version and the program's instance row.
-- Load it into an empty database:  mariadb <database> < remote-schema.mysql.sql
--
-- Conventions (as MockDB reads and writes them):
--  * Guids are CHAR(36); MySqlConnector reads such columns back as Guid.
--  * Times are INT seconds since 2000-01-01 00:00 UTC ("Seconds2K UTC"), 0 = none. Audit-trail
--    AccessTimestamp is the event's local wall-clock time in seconds since 2000-01-01.
--  * Procedure parameters carry the names MockDB gives them. MariaDB has no parameter defaults: MockDB
--    always creates every parameter, and one that it leaves unset or sets to null arrives as NULL, which
--    the procedures treat as SQL Server's "= NULL" default would.
--  * Inside a procedure a parameter hides a column of the same name, so columns are written with their
--    table alias.
--  * Every table carries DBInstanceID; one database may hold several AutoTraq instances (TT_AT_Settings).

SET NAMES utf8mb4;

-- ---------------------------------------------------------------------------------------------------
-- Tables
-- ---------------------------------------------------------------------------------------------------

CREATE TABLE IF NOT EXISTS TT_AT_GlobalSettings (
  DBVersion VARCHAR(32) NOT NULL
);

CREATE TABLE IF NOT EXISTS TT_AT_Settings (
  InstanceID CHAR(36) NOT NULL PRIMARY KEY,
  InstanceName VARCHAR(512) NOT NULL,
  FobCategoriesCRC INT NOT NULL DEFAULT 0,
  FobCategoriesCount INT NOT NULL DEFAULT 0,
  FobsCRC INT NOT NULL DEFAULT 0,
  FobsCount INT NOT NULL DEFAULT 0,
  UsersCRC INT NOT NULL DEFAULT 0,
  UsersCount INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS TT_AT_Stations (
  DBInstanceID CHAR(36) NOT NULL,
  StationID CHAR(36) NOT NULL,
  StationName VARCHAR(512) NOT NULL DEFAULT '',
  MachineID VARCHAR(128) NOT NULL DEFAULT '',
  CradleLabel VARCHAR(128) NOT NULL DEFAULT '',
  SoftwareLabel VARCHAR(128) NOT NULL DEFAULT '',
  OS VARCHAR(128) NOT NULL DEFAULT '',
  SoftwareVersion VARCHAR(128) NOT NULL DEFAULT '',
  TimeZone VARCHAR(512) NOT NULL DEFAULT '',
  LogLevel INT NOT NULL DEFAULT 0,
  CradleLogLevel INT NOT NULL DEFAULT 0,
  Unattended INT NOT NULL DEFAULT 0,
  AutoPrint INT NOT NULL DEFAULT 0,
  IsPurgeStation INT NOT NULL DEFAULT 0,
  DaysToPurge INT NOT NULL DEFAULT 0,
  DisableDate INT NOT NULL DEFAULT 0,
  IsolatedRestartsAllowed INT NOT NULL DEFAULT 0,
  ReportedTimeZone VARCHAR(512) NOT NULL DEFAULT '',
  ReportedLogLevel INT NOT NULL DEFAULT 0,
  ReportedCradleLogLevel INT NOT NULL DEFAULT 0,
  TimeLastSeenUTC INT NOT NULL DEFAULT 0,
  LastSeenUserID CHAR(36) NULL,
  LastSyncFobCategories INT NOT NULL DEFAULT 0,
  PRIMARY KEY (DBInstanceID, StationID)
);

CREATE TABLE IF NOT EXISTS TT_AT_Distributors (
  DBInstanceID CHAR(36) NOT NULL,
  DistributorID INT NOT NULL,
  Name VARCHAR(512) NOT NULL,
  PRIMARY KEY (DBInstanceID, DistributorID)
);

CREATE TABLE IF NOT EXISTS TT_AT_FobCategories (
  DBInstanceID CHAR(36) NOT NULL,
  FobCategoryID INT NOT NULL,
  FobCategoryName VARCHAR(512) NOT NULL,
  FobCategoryDescription VARCHAR(512) NOT NULL DEFAULT '',
  IsUserCreated INT NOT NULL DEFAULT 1,
  TimeCreated INT NOT NULL DEFAULT 0,
  TimeLastUpdated INT NOT NULL DEFAULT 0,
  Deleted INT NOT NULL DEFAULT 0,
  PRIMARY KEY (DBInstanceID, FobCategoryID)
);

CREATE TABLE IF NOT EXISTS TT_AT_Fobs (
  DBInstanceID CHAR(36) NOT NULL,
  DistributorID INT NOT NULL,
  FobType VARCHAR(128) NOT NULL,
  FobCode INT NOT NULL,
  FobIndex INT NOT NULL,
  FobVersion INT NOT NULL DEFAULT 0,
  LowBattery INT NOT NULL DEFAULT 0,
  FobTimezoneOffset DECIMAL(9,4) NOT NULL DEFAULT -999,
  TimeLastUploadedConstraintsUTC INT NOT NULL DEFAULT 0,
  ReportedExpirationDateUTC INT NOT NULL DEFAULT 0,
  TimeLastChangedUTC INT NOT NULL DEFAULT 0,
  Deleted INT NOT NULL DEFAULT 0,
  DeletedBy CHAR(36) NULL,
  PRIMARY KEY (DBInstanceID, DistributorID, FobType, FobCode, FobIndex)
);

CREATE TABLE IF NOT EXISTS TT_AT_FobSettings (
  UniqueID CHAR(36) NOT NULL PRIMARY KEY,
  DBInstanceID CHAR(36) NOT NULL,
  DistributorID INT NOT NULL,
  FobType VARCHAR(128) NOT NULL,
  FobCode INT NOT NULL,
  FobIndex INT NOT NULL,
  ChangeDate INT NOT NULL,
  Category INT NOT NULL DEFAULT 0,
  UserID CHAR(36) NULL,
  ManagerID CHAR(36) NULL,
  Route INT NOT NULL DEFAULT 0,
  ConstraintsMode VARCHAR(128) NOT NULL DEFAULT '',
  AccessesAllowed INT NOT NULL DEFAULT 0,
  StartHour INT NOT NULL DEFAULT 0,
  StopHour INT NOT NULL DEFAULT 0,
  ValidDOW INT NOT NULL DEFAULT 0,
  DaysUntilExpiration INT NOT NULL DEFAULT 0,
  FirstApplied INT NOT NULL DEFAULT 0,
  LastApplied INT NOT NULL DEFAULT 0,
  FobDeleted INT NOT NULL DEFAULT 0,
  KEY (DBInstanceID, DistributorID, FobType, FobCode, FobIndex, ChangeDate)
);

CREATE TABLE IF NOT EXISTS TT_AT_DefaultFobSettings (
  DBInstanceID CHAR(36) NOT NULL,
  SettingsID INT NOT NULL,
  SettingsName VARCHAR(128) NOT NULL,
  RouteTotalAccesses INT NOT NULL,
  RouteVendorsPerDay INT NOT NULL,
  RouteDaysUntilExpiration INT NOT NULL,
  ZoneTotalAccesses INT NOT NULL,
  ZoneVendorsPerDay INT NOT NULL,
  ZoneDaysUntilExpiration INT NOT NULL,
  PRIMARY KEY (DBInstanceID, SettingsID)
);

CREATE TABLE IF NOT EXISTS TT_AT_FobRefreshHistory (
  DBInstanceID CHAR(36) NOT NULL,
  StationID CHAR(36) NOT NULL,
  StationRID BIGINT NOT NULL,
  SessionID CHAR(36) NOT NULL,
  FobDistributorID INT NOT NULL,
  FobType VARCHAR(128) NOT NULL,
  FobCode INT NOT NULL,
  FobIndex INT NOT NULL,
  FobTime INT NOT NULL,
  SysTime INT NOT NULL,
  AssignedUserID CHAR(36) NULL,
  AssignedUserName VARCHAR(128) NULL,
  LoginUserID CHAR(36) NULL,
  LoginUserName VARCHAR(128) NULL,
  Connected INT NOT NULL DEFAULT 0,
  LowBattery INT NULL,
  AppliedSettingsID CHAR(36) NULL,
  ReportedAuditRecordsetsAvailable INT NULL,
  NumberAuditEventsProcessed INT NULL,
  ReportedExpirationDate INT NULL,
  AuditEventsCleared TINYINT NULL,
  FinalStatus VARCHAR(128) NOT NULL DEFAULT '',
  PRIMARY KEY (DBInstanceID, StationID, StationRID)
);

CREATE TABLE IF NOT EXISTS TT_AT_Locks (
  DBInstanceID CHAR(36) NOT NULL,
  LockID INT NOT NULL,
  Deleted INT NOT NULL DEFAULT 0,
  DeletedBy CHAR(36) NULL,
  DeletedSource VARCHAR(128) NULL,
  PRIMARY KEY (DBInstanceID, LockID)
);

-- One row per span of a lock's history: the lock's information from DateInService until EndDate (0 = open).
CREATE TABLE IF NOT EXISTS TT_AT_LockSpans (
  SpanID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  DBInstanceID CHAR(36) NOT NULL,
  LockID INT NOT NULL,
  DateInService INT NOT NULL,
  EndDate INT NOT NULL DEFAULT 0,
  RouteFobDistributor INT NULL,
  RouteFobCode INT NULL,
  RouteFobIndex INT NULL,
  RouteFobType VARCHAR(128) NULL,
  ZoneFobDistributor INT NULL,
  ZoneFobCode INT NULL,
  ZoneFobIndex INT NULL,
  ZoneFobType VARCHAR(128) NULL,
  AssetTag VARCHAR(512) NULL,
  CustomerTag VARCHAR(512) NULL,
  AssignedUser CHAR(36) NULL,
  SalesRouteNumber INT NULL,
  ZoneRouteNumber INT NULL,
  Location VARCHAR(512) NULL,
  Address VARCHAR(256) NULL,
  AddressLine2 VARCHAR(256) NULL,
  City VARCHAR(128) NULL,
  State VARCHAR(128) NULL,
  Zip VARCHAR(64) NULL,
  Country VARCHAR(128) NULL,
  AuthorizedBy CHAR(36) NULL,
  IsTrusted TINYINT NOT NULL DEFAULT 1,
  Source VARCHAR(128) NOT NULL DEFAULT '',
  KEY (DBInstanceID, LockID, DateInService)
);

CREATE TABLE IF NOT EXISTS TT_AT_Users (
  DBInstanceID CHAR(36) NOT NULL,
  UserID CHAR(36) NOT NULL,
  UserType VARCHAR(128) NULL,
  NameInvariant VARCHAR(512) NOT NULL DEFAULT '',
  FirstName VARCHAR(256) NOT NULL DEFAULT '',
  LastName VARCHAR(256) NOT NULL DEFAULT '',
  Phone VARCHAR(128) NOT NULL DEFAULT '',
  Email VARCHAR(512) NOT NULL DEFAULT '',
  Address VARCHAR(256) NOT NULL DEFAULT '',
  AddressLine2 VARCHAR(256) NOT NULL DEFAULT '',
  City VARCHAR(128) NOT NULL DEFAULT '',
  State VARCHAR(128) NOT NULL DEFAULT '',
  Zip VARCHAR(64) NOT NULL DEFAULT '',
  Country VARCHAR(128) NOT NULL DEFAULT '',
  TimeCreatedUTC INT NOT NULL DEFAULT 0,
  TimeLastUpdatedUTC INT NOT NULL DEFAULT 0,
  TimeLastUpdatedPrivilegesUTC INT NOT NULL DEFAULT 0,
  TimeLastSeenUTC INT NOT NULL DEFAULT 0,
  TimeDeletedUTC INT NOT NULL DEFAULT 0,
  PRIMARY KEY (DBInstanceID, UserID)
);

CREATE TABLE IF NOT EXISTS TT_AT_UserPrivileges (
  DBInstanceID CHAR(36) NOT NULL,
  UserID CHAR(36) NOT NULL,
  PrivilegeID VARCHAR(128) NOT NULL,
  TimeUpdated INT NOT NULL DEFAULT 0,
  PRIMARY KEY (DBInstanceID, UserID, PrivilegeID)
);

CREATE TABLE IF NOT EXISTS TT_AT_UserFobCategories (
  DBInstanceID CHAR(36) NOT NULL,
  UserID CHAR(36) NOT NULL,
  FobCategoryID INT NOT NULL,
  TimeUpdated INT NOT NULL DEFAULT 0,
  PRIMARY KEY (DBInstanceID, UserID, FobCategoryID)
);

CREATE TABLE IF NOT EXISTS TT_AT_UserAuth (
  DBInstanceID CHAR(36) NOT NULL,
  UserID CHAR(36) NOT NULL,
  Username VARCHAR(128) NOT NULL,
  PasswordHash VARBINARY(1024) NULL,
  PasswordHashMode VARCHAR(128) NULL,
  PasswordHashIterations INT NULL,
  PasswordSalt VARBINARY(1024) NULL,
  PasswordChangeRequired INT NOT NULL DEFAULT 1,
  PRIMARY KEY (DBInstanceID, UserID),
  UNIQUE KEY (DBInstanceID, Username)
);

CREATE TABLE IF NOT EXISTS TT_AT_UserAuthTokens (
  DBInstanceID CHAR(36) NOT NULL,
  UserID CHAR(36) NOT NULL,
  Token VARBINARY(256) NOT NULL,
  TimeCreatedUTC INT NOT NULL DEFAULT 0,
  PRIMARY KEY (DBInstanceID, UserID, Token)
);

CREATE TABLE IF NOT EXISTS TT_AT_LoginAudits (
  HistoryIndex INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  DBInstanceID CHAR(36) NOT NULL,
  UserID CHAR(36) NOT NULL,
  StationID CHAR(36) NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
  TimestampUTC INT NOT NULL,
  AccessType VARCHAR(32) NOT NULL,
  Agent VARCHAR(256) NOT NULL DEFAULT '',
  Method VARCHAR(128) NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS TT_AT_UserHistory (
  HistoryIndex INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  DBInstanceID CHAR(36) NOT NULL,
  UserID CHAR(36) NOT NULL,
  TimeChangedUTC INT NOT NULL,
  UserType VARCHAR(128) NOT NULL DEFAULT '',
  FullName VARCHAR(512) NOT NULL DEFAULT '',
  FullAddress VARCHAR(1024) NOT NULL DEFAULT '',
  Email VARCHAR(512) NOT NULL DEFAULT '',
  Phone VARCHAR(128) NOT NULL DEFAULT '',
  Deleted INT NOT NULL DEFAULT 0,
  ChangedCredentials INT NOT NULL DEFAULT 0,
  ChangedPrivileges INT NOT NULL DEFAULT 0,
  ChangedByUserID CHAR(36) NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
  ChangedByUsername VARCHAR(512) NOT NULL DEFAULT '',
  ChangeStationID CHAR(36) NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
  ExtendedInfo TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS TT_AT_AuditTrails (
  EventID CHAR(36) NOT NULL PRIMARY KEY,
  DBInstanceID CHAR(36) NOT NULL,
  AccessTimestamp INT NOT NULL,
  AccessFobDistributorID INT NOT NULL,
  AccessFobCode INT NOT NULL,
  AccessFobIndex INT NOT NULL,
  AccessFobType VARCHAR(128) NOT NULL,
  AccessUserID CHAR(36) NULL,
  AccessedLockID INT NOT NULL,
  AccessType INT NOT NULL,
  UploadTimestamp INT NOT NULL DEFAULT 0,
  UploadFobDistributorID INT NULL,
  UploadFobCode INT NULL,
  UploadFobIndex INT NULL,
  UploadFobType VARCHAR(128) NULL,
  UploadUserID CHAR(36) NULL,
  Connected INT NOT NULL DEFAULT 0,
  SessionID CHAR(36) NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
  SequenceID INT NOT NULL DEFAULT 0,
  Trusted INT NULL,
  KEY (DBInstanceID, AccessTimestamp),
  KEY (DBInstanceID, AccessedLockID, AccessTimestamp)
);

-- ---------------------------------------------------------------------------------------------------
-- Data: the schema version the program expects, and the program's instance
-- ---------------------------------------------------------------------------------------------------

INSERT INTO TT_AT_GlobalSettings (DBVersion)
  SELECT '29.7' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM TT_AT_GlobalSettings);
INSERT IGNORE INTO TT_AT_Settings (InstanceID, InstanceName)
  VALUES ('00000001-0000-0000-0000-000000000000', 'AutoTraq');

DELIMITER //

-- ---------------------------------------------------------------------------------------------------
-- Helpers (not called by MockDB)
-- ---------------------------------------------------------------------------------------------------

-- Server time as Seconds2K UTC.
CREATE OR REPLACE FUNCTION TT_AT_now() RETURNS INT NOT DETERMINISTIC NO SQL
BEGIN
  RETURN UNIX_TIMESTAMP() - 946684800;
END//

-- Table checksums: an XOR of a CRC32 per row, so adding or removing a row (or, for categories and
-- users, changing one) changes it. Kept in TT_AT_Settings by every writer.
CREATE OR REPLACE FUNCTION TT_AT_fobCategoriesCRC(inst CHAR(36)) RETURNS INT READS SQL DATA
BEGIN
  RETURN (SELECT COALESCE(BIT_XOR(CRC32(CONCAT_WS('|', c.FobCategoryID, c.FobCategoryName, c.FobCategoryDescription,
          c.TimeLastUpdated, c.Deleted))), 0) & 2147483647 FROM TT_AT_FobCategories c WHERE c.DBInstanceID = inst);
END//

CREATE OR REPLACE FUNCTION TT_AT_fobsCRC(inst CHAR(36)) RETURNS INT READS SQL DATA
BEGIN
  RETURN (SELECT COALESCE(BIT_XOR(CRC32(CONCAT_WS('|', f.DistributorID, f.FobType, f.FobCode, f.FobIndex, f.Deleted))), 0)
          & 2147483647 FROM TT_AT_Fobs f WHERE f.DBInstanceID = inst);
END//

CREATE OR REPLACE FUNCTION TT_AT_usersCRC(inst CHAR(36)) RETURNS INT READS SQL DATA
BEGIN
  RETURN (SELECT COALESCE(BIT_XOR(CRC32(CONCAT_WS('|', u.UserID, u.UserType, u.TimeLastUpdatedUTC,
          u.TimeLastUpdatedPrivilegesUTC, u.TimeDeletedUTC))), 0) & 2147483647 FROM TT_AT_Users u WHERE u.DBInstanceID = inst);
END//

CREATE OR REPLACE PROCEDURE TT_AT_storeFobCategoriesCRC(inst CHAR(36))
BEGIN
  UPDATE TT_AT_Settings s SET s.FobCategoriesCRC = TT_AT_fobCategoriesCRC(inst),
    s.FobCategoriesCount = (SELECT COUNT(*) FROM TT_AT_FobCategories c WHERE c.DBInstanceID = inst AND c.Deleted = 0)
  WHERE s.InstanceID = inst;
END//

CREATE OR REPLACE PROCEDURE TT_AT_storeFobsCRC(inst CHAR(36))
BEGIN
  UPDATE TT_AT_Settings s SET s.FobsCRC = TT_AT_fobsCRC(inst),
    s.FobsCount = (SELECT COUNT(*) FROM TT_AT_Fobs f WHERE f.DBInstanceID = inst AND f.Deleted = 0)
  WHERE s.InstanceID = inst;
END//

CREATE OR REPLACE PROCEDURE TT_AT_storeUsersCRC(inst CHAR(36))
BEGIN
  UPDATE TT_AT_Settings s SET s.UsersCRC = TT_AT_usersCRC(inst),
    s.UsersCount = (SELECT COUNT(*) FROM TT_AT_Users u WHERE u.DBInstanceID = inst AND u.TimeDeletedUTC = 0)
  WHERE s.InstanceID = inst;
END//

-- ---------------------------------------------------------------------------------------------------
-- Stations
-- ---------------------------------------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE TT_AT_getStations(DBInstanceID CHAR(36))
BEGIN
  SELECT s.StationID, s.StationName, s.MachineID, s.CradleLabel, s.SoftwareLabel, s.OS, s.SoftwareVersion, s.TimeZone,
         s.Unattended, s.AutoPrint, s.IsPurgeStation, s.DaysToPurge, s.DisableDate, s.TimeLastSeenUTC, s.LogLevel,
         s.CradleLogLevel, s.IsolatedRestartsAllowed
  FROM TT_AT_Stations s WHERE s.DBInstanceID = DBInstanceID ORDER BY s.StationName;
END//

CREATE OR REPLACE PROCEDURE TT_AT_updateStation(DBInstanceID CHAR(36), StationID CHAR(36), Unattended INT, AutoPrint INT,
  DisableDate INT, TimeZone VARCHAR(512), LogLevel INT, CradleLogLevel INT, IsolatedRestartsAllowed INT)
BEGIN
  UPDATE TT_AT_Stations s SET s.Unattended = Unattended, s.AutoPrint = AutoPrint, s.DisableDate = DisableDate,
         s.TimeZone = COALESCE(TimeZone, ''), s.LogLevel = LogLevel, s.CradleLogLevel = CradleLogLevel,
         s.IsolatedRestartsAllowed = IsolatedRestartsAllowed
  WHERE s.DBInstanceID = DBInstanceID AND s.StationID = StationID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_registerStation(DBInstanceID CHAR(36), StationID CHAR(36), StationName VARCHAR(512),
  CradleLabel VARCHAR(128), SoftwareLabel VARCHAR(128), MachineID VARCHAR(128), OS VARCHAR(128),
  SoftwareVersion VARCHAR(128), ReportedTimeZone VARCHAR(512), ReportedLogLevel INT, ReportedCradleLogLevel INT)
BEGIN
  INSERT INTO TT_AT_Stations (DBInstanceID, StationID, StationName, CradleLabel, SoftwareLabel, MachineID, OS, SoftwareVersion,
                              ReportedTimeZone, ReportedLogLevel, ReportedCradleLogLevel, TimeLastSeenUTC)
  VALUES (DBInstanceID, StationID, COALESCE(StationName, ''), COALESCE(CradleLabel, ''), COALESCE(SoftwareLabel, ''),
          COALESCE(MachineID, ''), COALESCE(OS, ''), COALESCE(SoftwareVersion, ''), COALESCE(ReportedTimeZone, ''),
          COALESCE(ReportedLogLevel, 0), COALESCE(ReportedCradleLogLevel, 0), TT_AT_now())
  ON DUPLICATE KEY UPDATE StationName = VALUES(StationName), CradleLabel = VALUES(CradleLabel),
          SoftwareLabel = VALUES(SoftwareLabel), MachineID = VALUES(MachineID), OS = VALUES(OS),
          SoftwareVersion = VALUES(SoftwareVersion), ReportedTimeZone = VALUES(ReportedTimeZone),
          ReportedLogLevel = VALUES(ReportedLogLevel), ReportedCradleLogLevel = VALUES(ReportedCradleLogLevel),
          TimeLastSeenUTC = VALUES(TimeLastSeenUTC);
  SELECT s.Unattended, s.AutoPrint, s.IsPurgeStation, s.DaysToPurge, s.DisableDate, s.LogLevel, s.CradleLogLevel,
         s.IsolatedRestartsAllowed, s.TimeZone
  FROM TT_AT_Stations s WHERE s.DBInstanceID = DBInstanceID AND s.StationID = StationID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_updateLastSeen(DBInstanceID CHAR(36), StationID CHAR(36), AuthUserID CHAR(36),
  ReportedLogLevel INT, ReportedCradleLogLevel INT)
BEGIN
  DECLARE n INT DEFAULT TT_AT_now();
  UPDATE TT_AT_Stations s SET s.TimeLastSeenUTC = n, s.LastSeenUserID = AuthUserID,
         s.ReportedLogLevel = COALESCE(ReportedLogLevel, s.ReportedLogLevel),
         s.ReportedCradleLogLevel = COALESCE(ReportedCradleLogLevel, s.ReportedCradleLogLevel)
  WHERE s.DBInstanceID = DBInstanceID AND s.StationID = StationID;
  IF AuthUserID IS NOT NULL THEN
    UPDATE TT_AT_Users u SET u.TimeLastSeenUTC = n WHERE u.DBInstanceID = DBInstanceID AND u.UserID = AuthUserID;
  END IF;
  SELECT n AS TimeLastSeenUTC;
END//

CREATE OR REPLACE PROCEDURE TT_AT_setTimeLastSyncFobCategories(DBInstanceID CHAR(36), LastSyncFobCategories INT)
BEGIN
  UPDATE TT_AT_Stations s SET s.LastSyncFobCategories = LastSyncFobCategories WHERE s.DBInstanceID = DBInstanceID;
END//

-- ---------------------------------------------------------------------------------------------------
-- Distributors
-- ---------------------------------------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE TT_AT_insertOrUpdateDistributor(DBInstanceID CHAR(36), DistributorID INT, Name VARCHAR(512))
BEGIN
  INSERT INTO TT_AT_Distributors (DBInstanceID, DistributorID, Name) VALUES (DBInstanceID, DistributorID, Name)
  ON DUPLICATE KEY UPDATE Name = VALUES(Name);
  SELECT d.Name FROM TT_AT_Distributors d WHERE d.DBInstanceID = DBInstanceID AND d.DistributorID = DistributorID;
END//

-- ---------------------------------------------------------------------------------------------------
-- Fob categories
-- ---------------------------------------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE TT_AT_getFobCategoriesCRC(DBInstanceID CHAR(36))
BEGIN
  SELECT s.FobCategoriesCRC, s.FobCategoriesCount FROM TT_AT_Settings s WHERE s.InstanceID = DBInstanceID;
END//

-- Returns a row only when the stored checksum or count did not match the table and had to be updated.
CREATE OR REPLACE PROCEDURE TT_AT_computeAndUpdateFobCategoriesCRC(DBInstanceID CHAR(36))
BEGIN
  DECLARE crc INT DEFAULT TT_AT_fobCategoriesCRC(DBInstanceID);
  DECLARE cnt INT DEFAULT (SELECT COUNT(*) FROM TT_AT_FobCategories c WHERE c.DBInstanceID = DBInstanceID AND c.Deleted = 0);
  IF EXISTS (SELECT 1 FROM TT_AT_Settings s WHERE s.InstanceID = DBInstanceID
             AND (s.FobCategoriesCRC <> crc OR s.FobCategoriesCount <> cnt)) THEN
    UPDATE TT_AT_Settings s SET s.FobCategoriesCRC = crc, s.FobCategoriesCount = cnt WHERE s.InstanceID = DBInstanceID;
    SELECT crc AS FobCategoriesCRC, cnt AS FobCategoriesCount;
  END IF;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getFobCategories(DBInstanceID CHAR(36))
BEGIN
  SELECT c.FobCategoryID, c.FobCategoryName, c.FobCategoryDescription, c.IsUserCreated, c.TimeCreated, c.TimeLastUpdated,
         c.Deleted
  FROM TT_AT_FobCategories c WHERE c.DBInstanceID = DBInstanceID ORDER BY c.FobCategoryID;
END//

-- No row when a live category already has the name.
CREATE OR REPLACE PROCEDURE TT_AT_insertFobCategory(DBInstanceID CHAR(36), FobCategoryName VARCHAR(512),
  FobCategoryDescription VARCHAR(512))
BEGIN
  DECLARE n INT DEFAULT TT_AT_now();
  DECLARE id INT;
  IF NOT EXISTS (SELECT 1 FROM TT_AT_FobCategories c WHERE c.DBInstanceID = DBInstanceID AND c.Deleted = 0
                 AND c.FobCategoryName = FobCategoryName) THEN
    SET id = (SELECT COALESCE(MAX(c.FobCategoryID), 0) + 1 FROM TT_AT_FobCategories c WHERE c.DBInstanceID = DBInstanceID);
    INSERT INTO TT_AT_FobCategories (DBInstanceID, FobCategoryID, FobCategoryName, FobCategoryDescription, IsUserCreated,
                                     TimeCreated, TimeLastUpdated)
    VALUES (DBInstanceID, id, FobCategoryName, COALESCE(FobCategoryDescription, ''), 1, n, n);
    CALL TT_AT_storeFobCategoriesCRC(DBInstanceID);
    SELECT id AS FobCategoryID, n AS TimeCreated;
  END IF;
END//

CREATE OR REPLACE PROCEDURE TT_AT_updateFobCategory(DBInstanceID CHAR(36), FobCategoryID INT, Name VARCHAR(512),
  Description VARCHAR(512))
BEGIN
  DECLARE n INT DEFAULT TT_AT_now();
  UPDATE TT_AT_FobCategories c SET c.FobCategoryName = Name, c.FobCategoryDescription = COALESCE(Description, ''),
         c.TimeLastUpdated = n, c.Deleted = 0
  WHERE c.DBInstanceID = DBInstanceID AND c.FobCategoryID = FobCategoryID;
  CALL TT_AT_storeFobCategoriesCRC(DBInstanceID);
  SELECT c.TimeLastUpdated FROM TT_AT_FobCategories c WHERE c.DBInstanceID = DBInstanceID AND c.FobCategoryID = FobCategoryID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_markFobCategoryDeleted(DBInstanceID CHAR(36), FobCategoryID INT)
BEGIN
  DECLARE n INT DEFAULT TT_AT_now();
  UPDATE TT_AT_FobCategories c SET c.Deleted = n, c.TimeLastUpdated = n
  WHERE c.DBInstanceID = DBInstanceID AND c.FobCategoryID = FobCategoryID;
  CALL TT_AT_storeFobCategoriesCRC(DBInstanceID);
  SELECT c.Deleted FROM TT_AT_FobCategories c WHERE c.DBInstanceID = DBInstanceID AND c.FobCategoryID = FobCategoryID;
END//

-- ---------------------------------------------------------------------------------------------------
-- Fobs and fob settings
-- ---------------------------------------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE TT_AT_getFobsCRC(DBInstanceID CHAR(36))
BEGIN
  SELECT s.FobsCRC, s.FobsCount FROM TT_AT_Settings s WHERE s.InstanceID = DBInstanceID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_computeAndUpdateFobsCRC(DBInstanceID CHAR(36))
BEGIN
  DECLARE crc INT DEFAULT TT_AT_fobsCRC(DBInstanceID);
  DECLARE cnt INT DEFAULT (SELECT COUNT(*) FROM TT_AT_Fobs f WHERE f.DBInstanceID = DBInstanceID AND f.Deleted = 0);
  IF EXISTS (SELECT 1 FROM TT_AT_Settings s WHERE s.InstanceID = DBInstanceID AND (s.FobsCRC <> crc OR s.FobsCount <> cnt)) THEN
    UPDATE TT_AT_Settings s SET s.FobsCRC = crc, s.FobsCount = cnt WHERE s.InstanceID = DBInstanceID;
    SELECT crc AS FobsCRC, cnt AS FobsCount;
  END IF;
END//

-- DistributorID 0 and FobType NULL match any.
CREATE OR REPLACE PROCEDURE TT_AT_getFob(DBInstanceID CHAR(36), DistributorID INT, FobCode INT, FobIndex INT,
  FobType VARCHAR(128))
BEGIN
  SELECT f.Deleted, f.DistributorID, f.FobType, f.FobTimezoneOffset, f.TimeLastUploadedConstraintsUTC, f.FobVersion,
         f.LowBattery, f.ReportedExpirationDateUTC, f.TimeLastChangedUTC
  FROM TT_AT_Fobs f
  WHERE f.DBInstanceID = DBInstanceID AND f.FobCode = FobCode AND f.FobIndex = FobIndex
    AND (COALESCE(DistributorID, 0) = 0 OR f.DistributorID = DistributorID) AND (FobType IS NULL OR f.FobType = FobType)
  ORDER BY f.Deleted, f.TimeLastChangedUTC DESC;
END//

-- One row per fob with its most recent settings record (applied or not) and the constraints of the most
-- recent applied one. NULL time bounds mean no bound.
CREATE OR REPLACE PROCEDURE TT_AT_getFobs(DBInstanceID CHAR(36), MinTimeChangedUTC INT, MaxTimeChangedUTC INT)
BEGIN
  SELECT f.DistributorID, f.FobType, f.FobCode, f.FobIndex, f.FobTimezoneOffset, f.TimeLastUploadedConstraintsUTC,
         f.FobVersion, f.LowBattery, f.ReportedExpirationDateUTC, f.TimeLastChangedUTC,
         COALESCE(a.ChangeDate, 0) AS MaxChgDateApplied, a.ConstraintsMode, a.AccessesAllowed, a.StartHour, a.StopHour,
         a.DaysUntilExpiration, a.ValidDOW,
         m.ChangeDate AS MaxChgDate, m.UniqueID AS FobSettingsID, m.Category AS FobSettingsCategory,
         m.UserID AS FobSettingsUserID, m.ManagerID AS FobSettingsManagerID, m.Route AS FobSettingsRoute,
         m.ConstraintsMode AS FobSettingsConstraintsMode, m.AccessesAllowed AS FobSettingsAccessesAllowed,
         m.StartHour AS FobSettingsStartHour, m.StopHour AS FobSettingsStopHour, m.ValidDOW AS FobSettingsValidDOW,
         m.DaysUntilExpiration AS FobSettingsDaysUntilExpiration, m.FirstApplied AS FobSettingsFirstApplied,
         m.LastApplied AS FobSettingsLastApplied, m.FobDeleted AS FobSettingsFobDeleted
  FROM TT_AT_Fobs f
  LEFT JOIN TT_AT_FobSettings m ON m.UniqueID = (
      SELECT s.UniqueID FROM TT_AT_FobSettings s
      WHERE s.DBInstanceID = f.DBInstanceID AND s.DistributorID = f.DistributorID AND s.FobType = f.FobType
        AND s.FobCode = f.FobCode AND s.FobIndex = f.FobIndex
      ORDER BY s.ChangeDate DESC LIMIT 1)
  LEFT JOIN TT_AT_FobSettings a ON a.UniqueID = (
      SELECT s.UniqueID FROM TT_AT_FobSettings s
      WHERE s.DBInstanceID = f.DBInstanceID AND s.DistributorID = f.DistributorID AND s.FobType = f.FobType
        AND s.FobCode = f.FobCode AND s.FobIndex = f.FobIndex AND s.LastApplied > 0
      ORDER BY s.ChangeDate DESC LIMIT 1)
  WHERE f.DBInstanceID = DBInstanceID
    AND (MinTimeChangedUTC IS NULL OR f.TimeLastChangedUTC >= MinTimeChangedUTC)
    AND (MaxTimeChangedUTC IS NULL OR f.TimeLastChangedUTC <= MaxTimeChangedUTC)
  ORDER BY f.DistributorID, f.FobType, f.FobCode, f.FobIndex;
END//

-- Write-back of newer local fob data; creates the fob when the server does not know it.
CREATE OR REPLACE PROCEDURE TT_AT_syncFobInfo(DBInstanceID CHAR(36), DistributorID INT, FobCode INT, FobIndex INT,
  FobType VARCHAR(128), TimeLastUploadedConstraintsUTC INT, LowBattery INT)
BEGIN
  IF EXISTS (SELECT 1 FROM TT_AT_Fobs f WHERE f.DBInstanceID = DBInstanceID AND f.DistributorID = DistributorID
             AND f.FobType = FobType AND f.FobCode = FobCode AND f.FobIndex = FobIndex) THEN
    UPDATE TT_AT_Fobs f SET f.TimeLastUploadedConstraintsUTC = TimeLastUploadedConstraintsUTC, f.LowBattery = LowBattery
    WHERE f.DBInstanceID = DBInstanceID AND f.DistributorID = DistributorID AND f.FobType = FobType
      AND f.FobCode = FobCode AND f.FobIndex = FobIndex
      AND f.TimeLastUploadedConstraintsUTC <= TimeLastUploadedConstraintsUTC;
  ELSE
    INSERT INTO TT_AT_Fobs (DBInstanceID, DistributorID, FobType, FobCode, FobIndex, LowBattery,
                            TimeLastUploadedConstraintsUTC, TimeLastChangedUTC)
    VALUES (DBInstanceID, DistributorID, FobType, FobCode, FobIndex, COALESCE(LowBattery, 0),
            COALESCE(TimeLastUploadedConstraintsUTC, 0), TT_AT_now());
    CALL TT_AT_storeFobsCRC(DBInstanceID);
  END IF;
END//

CREATE OR REPLACE PROCEDURE TT_AT_syncFobSettings(DBInstanceID CHAR(36), SettingsID CHAR(36), TimeFirstAppliedUTC INT,
  TimeLastAppliedUTC INT)
BEGIN
  UPDATE TT_AT_FobSettings s
  SET s.FirstApplied = IF(s.FirstApplied = 0 OR (TimeFirstAppliedUTC > 0 AND TimeFirstAppliedUTC < s.FirstApplied),
                          TimeFirstAppliedUTC, s.FirstApplied),
      s.LastApplied = GREATEST(s.LastApplied, TimeLastAppliedUTC)
  WHERE s.DBInstanceID = DBInstanceID AND s.UniqueID = SettingsID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_insertOrUpdateFob(DBInstanceID CHAR(36), DistributorID INT, FobCode INT, FobIndex INT,
  FobType VARCHAR(128), TimeLastUploadedConstraintsUTC INT, FobVersion INT, LowBattery INT,
  FobTimezoneOffset DECIMAL(9,4), ReportedExpirationDateUTC INT)
BEGIN
  DECLARE n INT DEFAULT TT_AT_now();
  INSERT INTO TT_AT_Fobs (DBInstanceID, DistributorID, FobType, FobCode, FobIndex, FobVersion, LowBattery, FobTimezoneOffset,
                          TimeLastUploadedConstraintsUTC, ReportedExpirationDateUTC, TimeLastChangedUTC)
  VALUES (DBInstanceID, DistributorID, FobType, FobCode, FobIndex, COALESCE(FobVersion, 0), COALESCE(LowBattery, 0),
          COALESCE(FobTimezoneOffset, -999), COALESCE(TimeLastUploadedConstraintsUTC, 0),
          COALESCE(ReportedExpirationDateUTC, 0), n)
  ON DUPLICATE KEY UPDATE FobVersion = VALUES(FobVersion), LowBattery = VALUES(LowBattery),
          FobTimezoneOffset = VALUES(FobTimezoneOffset), TimeLastUploadedConstraintsUTC = VALUES(TimeLastUploadedConstraintsUTC),
          ReportedExpirationDateUTC = VALUES(ReportedExpirationDateUTC), TimeLastChangedUTC = VALUES(TimeLastChangedUTC),
          Deleted = 0, DeletedBy = NULL;
  CALL TT_AT_storeFobsCRC(DBInstanceID);
  SELECT n AS TimeLastChangedUTC;
END//

CREATE OR REPLACE PROCEDURE TT_AT_insertFobSettingsRecord(DBInstanceID CHAR(36), DistributorID INT, FobCode INT,
  FobIndex INT, FobType VARCHAR(128), ChangeDate INT, Category INT, UserID CHAR(36), ManagerID CHAR(36), Route INT,
  ConstraintsMode VARCHAR(128), AccessesAllowed INT, StartHour INT, StopHour INT, ValidDOW INT, DaysUntilExpiration INT)
BEGIN
  DECLARE id CHAR(36) DEFAULT UUID();
  INSERT INTO TT_AT_FobSettings (UniqueID, DBInstanceID, DistributorID, FobType, FobCode, FobIndex, ChangeDate, Category,
         UserID, ManagerID, Route, ConstraintsMode, AccessesAllowed, StartHour, StopHour, ValidDOW, DaysUntilExpiration)
  VALUES (id, DBInstanceID, DistributorID, FobType, FobCode, FobIndex, ChangeDate, COALESCE(Category, 0), UserID, ManagerID,
          COALESCE(Route, 0), COALESCE(ConstraintsMode, ''), COALESCE(AccessesAllowed, 0), COALESCE(StartHour, 0),
          COALESCE(StopHour, 0), COALESCE(ValidDOW, 0), COALESCE(DaysUntilExpiration, 0));
  UPDATE TT_AT_Fobs f SET f.TimeLastChangedUTC = TT_AT_now()
  WHERE f.DBInstanceID = DBInstanceID AND f.DistributorID = DistributorID AND f.FobType = FobType
    AND f.FobCode = FobCode AND f.FobIndex = FobIndex;
  SELECT s.UniqueID FROM TT_AT_FobSettings s WHERE s.UniqueID = id;
END//

-- Marks the fob deleted and adds a delete record (FobDeleted = 1, a copy of its last settings).
CREATE OR REPLACE PROCEDURE TT_AT_markFobDeleted(DBInstanceID CHAR(36), DistributorID INT, FobCode INT, FobIndex INT,
  FobType VARCHAR(128), FobDeletedTime INT, AuthorizedBy CHAR(36))
BEGIN
  UPDATE TT_AT_Fobs f SET f.Deleted = FobDeletedTime, f.DeletedBy = AuthorizedBy, f.TimeLastChangedUTC = TT_AT_now()
  WHERE f.DBInstanceID = DBInstanceID AND f.DistributorID = DistributorID AND f.FobType = FobType
    AND f.FobCode = FobCode AND f.FobIndex = FobIndex;
  INSERT INTO TT_AT_FobSettings (UniqueID, DBInstanceID, DistributorID, FobType, FobCode, FobIndex, ChangeDate, Category,
         UserID, ManagerID, Route, ConstraintsMode, AccessesAllowed, StartHour, StopHour, ValidDOW, DaysUntilExpiration,
         FobDeleted)
  SELECT UUID(), DBInstanceID, DistributorID, FobType, FobCode, FobIndex, FobDeletedTime, COALESCE(l.Category, 0),
         AuthorizedBy, l.ManagerID, COALESCE(l.Route, 0), COALESCE(l.ConstraintsMode, ''), COALESCE(l.AccessesAllowed, 0),
         COALESCE(l.StartHour, 0), COALESCE(l.StopHour, 0), COALESCE(l.ValidDOW, 0), COALESCE(l.DaysUntilExpiration, 0), 1
  FROM (SELECT 1 AS one) d LEFT JOIN TT_AT_FobSettings l ON l.UniqueID = (
      SELECT s.UniqueID FROM TT_AT_FobSettings s
      WHERE s.DBInstanceID = DBInstanceID AND s.DistributorID = DistributorID AND s.FobType = FobType
        AND s.FobCode = FobCode AND s.FobIndex = FobIndex ORDER BY s.ChangeDate DESC LIMIT 1);
  CALL TT_AT_storeFobsCRC(DBInstanceID);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getLowBatteryFobsCount(DBInstanceID CHAR(36), MinBatteryCount INT)
BEGIN
  SELECT COUNT(*) FROM TT_AT_Fobs f WHERE f.DBInstanceID = DBInstanceID AND f.Deleted = 0 AND f.LowBattery >= MinBatteryCount;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getLowBatteryFobs(DBInstanceID CHAR(36), MinBatteryCount INT)
BEGIN
  SELECT f.FobCode, f.FobIndex, f.DistributorID, f.FobType, f.LowBattery, f.FobVersion, f.FobTimezoneOffset,
         f.TimeLastUploadedConstraintsUTC
  FROM TT_AT_Fobs f WHERE f.DBInstanceID = DBInstanceID AND f.Deleted = 0 AND f.LowBattery >= MinBatteryCount
  ORDER BY f.LowBattery DESC;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getFobsForUser(DBInstanceID CHAR(36), UserID CHAR(36))
BEGIN
  SELECT f.FobCode, f.FobIndex, f.DistributorID, f.FobType
  FROM TT_AT_Fobs f
  JOIN TT_AT_FobSettings m ON m.UniqueID = (
      SELECT s.UniqueID FROM TT_AT_FobSettings s
      WHERE s.DBInstanceID = f.DBInstanceID AND s.DistributorID = f.DistributorID AND s.FobType = f.FobType
        AND s.FobCode = f.FobCode AND s.FobIndex = f.FobIndex ORDER BY s.ChangeDate DESC LIMIT 1)
  WHERE f.DBInstanceID = DBInstanceID AND f.Deleted = 0 AND m.FobDeleted = 0 AND m.UserID = UserID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_markFobSettingsApplied(DBInstanceID CHAR(36), UniqueID CHAR(36), DateApplied INT)
BEGIN
  UPDATE TT_AT_FobSettings s SET s.FirstApplied = IF(s.FirstApplied = 0, DateApplied, s.FirstApplied),
         s.LastApplied = DateApplied
  WHERE s.DBInstanceID = DBInstanceID AND s.UniqueID = UniqueID;
  SELECT s.UniqueID, s.ChangeDate, s.Category, s.UserID, s.ManagerID, s.Route, s.ConstraintsMode, s.AccessesAllowed,
         s.StartHour, s.StopHour, s.ValidDOW, s.DaysUntilExpiration, s.FirstApplied, s.LastApplied, s.FobDeleted
  FROM TT_AT_FobSettings s WHERE s.DBInstanceID = DBInstanceID AND s.UniqueID = UniqueID;
END//

-- All settings records of one fob, most recent first; Applied = 1 keeps only records already applied.
CREATE OR REPLACE PROCEDURE TT_AT_getFobSettings(DBInstanceID CHAR(36), DistributorID INT, FobCode INT, FobIndex INT,
  FobType VARCHAR(128), Applied INT)
BEGIN
  SELECT s.UniqueID, s.ChangeDate, s.Category, s.UserID, s.ManagerID, s.Route, s.ConstraintsMode, s.AccessesAllowed,
         s.StartHour, s.StopHour, s.ValidDOW, s.DaysUntilExpiration, s.FirstApplied, s.LastApplied, s.FobDeleted
  FROM TT_AT_FobSettings s
  WHERE s.DBInstanceID = DBInstanceID AND s.DistributorID = DistributorID AND s.FobType = FobType
    AND s.FobCode = FobCode AND s.FobIndex = FobIndex AND (COALESCE(Applied, 0) = 0 OR s.LastApplied > 0)
  ORDER BY s.ChangeDate DESC;
END//

-- ---------------------------------------------------------------------------------------------------
-- Fob refresh history (NULL filters mean "all")
-- ---------------------------------------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE TT_AT_getMaxFobRefreshHistoryID(DBInstanceID CHAR(36), StationID CHAR(36))
BEGIN
  SELECT MAX(h.StationRID) FROM TT_AT_FobRefreshHistory h WHERE h.DBInstanceID = DBInstanceID AND h.StationID = StationID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_insertFobRefreshRecord(DBInstanceID CHAR(36), FobDistributorID INT, FobCode INT,
  FobIndex INT, FobType VARCHAR(128), StationRID BIGINT, StationID CHAR(36), SessionID CHAR(36), FobTime INT, SysTime INT,
  AssignedUserID CHAR(36), AssignedUserName VARCHAR(128), LoginUserID CHAR(36), LoginUserName VARCHAR(128), Connected INT,
  LowBattery INT, AppliedSettingsID CHAR(36), ReportedAuditRecordsetsCount INT, NumberAuditEventsProcessed INT,
  ReportedExpirationDate INT, AuditEventsCleared TINYINT, FinalStatus VARCHAR(128))
BEGIN
  INSERT INTO TT_AT_FobRefreshHistory (DBInstanceID, StationID, StationRID, SessionID, FobDistributorID, FobType, FobCode,
         FobIndex, FobTime, SysTime, AssignedUserID, AssignedUserName, LoginUserID, LoginUserName, Connected, LowBattery,
         AppliedSettingsID, ReportedAuditRecordsetsAvailable, NumberAuditEventsProcessed, ReportedExpirationDate,
         AuditEventsCleared, FinalStatus)
  VALUES (DBInstanceID, StationID, StationRID, SessionID, FobDistributorID, FobType, FobCode, FobIndex, FobTime, SysTime,
          AssignedUserID, AssignedUserName, LoginUserID, LoginUserName, COALESCE(Connected, 0), LowBattery, AppliedSettingsID,
          ReportedAuditRecordsetsCount, NumberAuditEventsProcessed, ReportedExpirationDate, AuditEventsCleared,
          COALESCE(FinalStatus, ''));
END//

CREATE OR REPLACE PROCEDURE TT_AT_getFobRefreshHistoryCount(DBInstanceID CHAR(36), StationID CHAR(36), FobDistributorID INT,
  FobCode INT, FobIndex INT, FobType VARCHAR(128), StartDate INT, EndDate INT)
BEGIN
  SELECT COUNT(*) FROM TT_AT_FobRefreshHistory h
  WHERE h.DBInstanceID = DBInstanceID AND (StationID IS NULL OR h.StationID = StationID)
    AND (FobDistributorID IS NULL OR h.FobDistributorID = FobDistributorID) AND (FobCode IS NULL OR h.FobCode = FobCode)
    AND (FobIndex IS NULL OR h.FobIndex = FobIndex) AND (FobType IS NULL OR h.FobType = FobType)
    AND (StartDate IS NULL OR h.SysTime >= StartDate) AND (EndDate IS NULL OR h.SysTime <= EndDate);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getFobRefreshHistory(DBInstanceID CHAR(36), StationID CHAR(36), FobDistributorID INT,
  FobCode INT, FobIndex INT, FobType VARCHAR(128), StartDate INT, EndDate INT, startOffset INT, countLimit INT)
BEGIN
  SELECT h.DBInstanceID, h.StationID, h.SessionID, h.StationRID, h.FobDistributorID, h.FobIndex, h.FobCode, h.FobType,
         h.AssignedUserID, h.AssignedUserName, h.LoginUserID, h.LoginUserName, h.SysTime, h.FobTime, h.Connected,
         h.FinalStatus, h.LowBattery, h.AppliedSettingsID, h.ReportedAuditRecordsetsAvailable, h.NumberAuditEventsProcessed,
         h.AuditEventsCleared
  FROM TT_AT_FobRefreshHistory h
  WHERE h.DBInstanceID = DBInstanceID AND (StationID IS NULL OR h.StationID = StationID)
    AND (FobDistributorID IS NULL OR h.FobDistributorID = FobDistributorID) AND (FobCode IS NULL OR h.FobCode = FobCode)
    AND (FobIndex IS NULL OR h.FobIndex = FobIndex) AND (FobType IS NULL OR h.FobType = FobType)
    AND (StartDate IS NULL OR h.SysTime >= StartDate) AND (EndDate IS NULL OR h.SysTime <= EndDate)
  ORDER BY h.SysTime DESC, h.StationRID DESC
  LIMIT countLimit OFFSET startOffset;
END//

-- ---------------------------------------------------------------------------------------------------
-- Default fob settings (one row per instance, SettingsID 1)
-- ---------------------------------------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE TT_AT_getDefaultFobSettings(DBInstanceID CHAR(36), SettingsID INT)
BEGIN
  SELECT d.SettingsID, d.SettingsName, d.ZoneTotalAccesses, d.ZoneVendorsPerDay, d.ZoneDaysUntilExpiration,
         d.RouteTotalAccesses, d.RouteVendorsPerDay, d.RouteDaysUntilExpiration
  FROM TT_AT_DefaultFobSettings d WHERE d.DBInstanceID = DBInstanceID AND (SettingsID IS NULL OR d.SettingsID = SettingsID);
END//

CREATE OR REPLACE PROCEDURE TT_AT_updateDefaultFobSettings(DBInstanceID CHAR(36), RouteTotalAccesses INT,
  RouteVendorsPerDay INT, RouteDaysUntilExpiration INT, ZoneTotalAccesses INT, ZoneVendorsPerDay INT,
  ZoneDaysUntilExpiration INT)
BEGIN
  INSERT INTO TT_AT_DefaultFobSettings (DBInstanceID, SettingsID, SettingsName, RouteTotalAccesses, RouteVendorsPerDay,
         RouteDaysUntilExpiration, ZoneTotalAccesses, ZoneVendorsPerDay, ZoneDaysUntilExpiration)
  VALUES (DBInstanceID, 1, 'Default', RouteTotalAccesses, RouteVendorsPerDay, RouteDaysUntilExpiration, ZoneTotalAccesses,
          ZoneVendorsPerDay, ZoneDaysUntilExpiration)
  ON DUPLICATE KEY UPDATE RouteTotalAccesses = VALUES(RouteTotalAccesses), RouteVendorsPerDay = VALUES(RouteVendorsPerDay),
          RouteDaysUntilExpiration = VALUES(RouteDaysUntilExpiration), ZoneTotalAccesses = VALUES(ZoneTotalAccesses),
          ZoneVendorsPerDay = VALUES(ZoneVendorsPerDay), ZoneDaysUntilExpiration = VALUES(ZoneDaysUntilExpiration);
END//

-- ---------------------------------------------------------------------------------------------------
-- Locks: each lock has spans of history; the span in force at a time T has DateInService <= T and
-- (EndDate = 0 or EndDate > T).
-- ---------------------------------------------------------------------------------------------------

-- The lock rows as MockDB reads them, one per span.
CREATE OR REPLACE VIEW TT_AT_LockRows AS
  SELECT l.DBInstanceID, l.LockID, l.Deleted, sp.SpanID, sp.DateInService, sp.EndDate,
         sp.RouteFobDistributor, sp.RouteFobCode, sp.RouteFobIndex, sp.RouteFobType,
         sp.ZoneFobDistributor, sp.ZoneFobCode, sp.ZoneFobIndex, sp.ZoneFobType,
         sp.AssetTag, sp.CustomerTag, sp.SalesRouteNumber, sp.ZoneRouteNumber, sp.Location, sp.Address, sp.AddressLine2,
         sp.City, sp.State, sp.Zip, sp.Country,
         sp.AssignedUser, au.FirstName AS AssignedUserFirstName, au.LastName AS AssignedUserLastName,
         sp.AuthorizedBy, ab.FirstName AS AuthorizedByFirstName, ab.LastName AS AuthorizedByLastName,
         sp.IsTrusted, sp.Source
  FROM TT_AT_Locks l
  JOIN TT_AT_LockSpans sp ON sp.DBInstanceID = l.DBInstanceID AND sp.LockID = l.LockID
  LEFT JOIN TT_AT_Users au ON au.DBInstanceID = sp.DBInstanceID AND au.UserID = sp.AssignedUser
  LEFT JOIN TT_AT_Users ab ON ab.DBInstanceID = sp.DBInstanceID AND ab.UserID = sp.AuthorizedBy//

CREATE OR REPLACE PROCEDURE TT_AT_getLockDetails(DBInstanceID CHAR(36), LockID INT, PointInTime INT)
BEGIN
  SELECT r.* FROM TT_AT_LockRows r
  WHERE r.DBInstanceID = DBInstanceID AND r.LockID = LockID AND r.DateInService <= PointInTime
    AND (r.EndDate = 0 OR r.EndDate > PointInTime)
  ORDER BY r.DateInService DESC, r.SpanID DESC LIMIT 1;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getLockHistory(DBInstanceID CHAR(36), LockID INT)
BEGIN
  SELECT r.* FROM TT_AT_LockRows r WHERE r.DBInstanceID = DBInstanceID AND r.LockID = LockID
  ORDER BY r.DateInService, r.SpanID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getLocksCount(DBInstanceID CHAR(36))
BEGIN
  SELECT COUNT(*) FROM TT_AT_Locks l WHERE l.DBInstanceID = DBInstanceID AND l.Deleted = 0;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getLocks(DBInstanceID CHAR(36))
BEGIN
  SELECT r.* FROM TT_AT_LockRows r
  WHERE r.DBInstanceID = DBInstanceID AND r.SpanID = (SELECT MAX(sp.SpanID) FROM TT_AT_LockSpans sp
                                                      WHERE sp.DBInstanceID = r.DBInstanceID AND sp.LockID = r.LockID)
  ORDER BY r.LockID;
END//

-- Starts a span at ServiceDate with the given fobs (the rest of the lock's information carried over from
-- the span in force) unless that span already has these fobs. Creates the lock when it is unknown.
CREATE OR REPLACE PROCEDURE TT_AT_startLockSpanWithFobs(inst CHAR(36), lck INT, ServiceDate INT,
  rDist INT, rCode INT, rIndex INT, rType VARCHAR(128), zDist INT, zCode INT, zIndex INT, zType VARCHAR(128),
  trusted TINYINT, src VARCHAR(128))
BEGIN
  DECLARE cur INT;
  INSERT IGNORE INTO TT_AT_Locks (DBInstanceID, LockID) VALUES (inst, lck);
  SET cur = (SELECT sp.SpanID FROM TT_AT_LockSpans sp WHERE sp.DBInstanceID = inst AND sp.LockID = lck
             AND sp.DateInService <= ServiceDate AND (sp.EndDate = 0 OR sp.EndDate > ServiceDate)
             ORDER BY sp.DateInService DESC, sp.SpanID DESC LIMIT 1);
  IF cur IS NULL OR NOT EXISTS (SELECT 1 FROM TT_AT_LockSpans sp WHERE sp.SpanID = cur
        AND sp.RouteFobDistributor <=> rDist AND sp.RouteFobCode <=> rCode AND sp.RouteFobIndex <=> rIndex
        AND sp.RouteFobType <=> rType AND sp.ZoneFobDistributor <=> zDist AND sp.ZoneFobCode <=> zCode
        AND sp.ZoneFobIndex <=> zIndex AND sp.ZoneFobType <=> zType) THEN
    -- The span in force ends where the new one starts; the new one is the last statement, so the
    -- CALL reports one row changed (no span started: none).
    UPDATE TT_AT_LockSpans sp SET sp.EndDate = ServiceDate WHERE sp.SpanID = cur;
    INSERT INTO TT_AT_LockSpans (DBInstanceID, LockID, DateInService, EndDate, RouteFobDistributor, RouteFobCode,
           RouteFobIndex, RouteFobType, ZoneFobDistributor, ZoneFobCode, ZoneFobIndex, ZoneFobType, AssetTag, CustomerTag,
           AssignedUser, SalesRouteNumber, ZoneRouteNumber, Location, Address, AddressLine2, City, State, Zip, Country,
           AuthorizedBy, IsTrusted, Source)
    SELECT inst, lck, ServiceDate,
           COALESCE((SELECT MIN(n.DateInService) FROM TT_AT_LockSpans n WHERE n.DBInstanceID = inst AND n.LockID = lck
                     AND n.DateInService > ServiceDate), 0),
           rDist, rCode, rIndex, rType, zDist, zCode, zIndex, zType, c.AssetTag, c.CustomerTag, c.AssignedUser,
           c.SalesRouteNumber, c.ZoneRouteNumber, c.Location, c.Address, c.AddressLine2, c.City, c.State, c.Zip, c.Country,
           c.AuthorizedBy, COALESCE(trusted, 1), COALESCE(src, '')
    FROM (SELECT 1 AS one) d LEFT JOIN TT_AT_LockSpans c ON c.SpanID = cur;
  END IF;
END//

CREATE OR REPLACE PROCEDURE TT_AT_markLockInService(DBInstanceID CHAR(36), LockID INT, DateInService INT,
  RouteFobDistributor INT, RouteFobCode INT, RouteFobIndex INT, RouteFobType VARCHAR(128), ZoneFobDistributor INT,
  ZoneFobCode INT, ZoneFobIndex INT, ZoneFobType VARCHAR(128), IsTrusted TINYINT, Source VARCHAR(128))
BEGIN
  CALL TT_AT_startLockSpanWithFobs(DBInstanceID, LockID, DateInService, RouteFobDistributor, RouteFobCode, RouteFobIndex,
       RouteFobType, ZoneFobDistributor, ZoneFobCode, ZoneFobIndex, ZoneFobType, IsTrusted, Source);
END//

CREATE OR REPLACE PROCEDURE TT_AT_ensureLockHasCorrectFobs(DBInstanceID CHAR(36), LockID INT, ServiceDate INT,
  RouteFobDistributor INT, RouteFobCode INT, RouteFobIndex INT, RouteFobType VARCHAR(128), ZoneFobDistributor INT,
  ZoneFobCode INT, ZoneFobIndex INT, ZoneFobType VARCHAR(128), IsTrusted TINYINT, Source VARCHAR(128))
BEGIN
  CALL TT_AT_startLockSpanWithFobs(DBInstanceID, LockID, ServiceDate, RouteFobDistributor, RouteFobCode, RouteFobIndex,
       RouteFobType, ZoneFobDistributor, ZoneFobCode, ZoneFobIndex, ZoneFobType, IsTrusted, Source);
END//

-- Opens a new span now when the information differs from the current span (or ForceNewSpan = 1).
CREATE OR REPLACE PROCEDURE TT_AT_updateLockInformation(DBInstanceID CHAR(36), LockID INT, AssetTag VARCHAR(512),
  CustomerTag VARCHAR(512), AssignedUser CHAR(36), SalesRouteNumber INT, ZoneRouteNumber INT, RouteFobDistributor INT,
  RouteFobCode INT, RouteFobIndex INT, RouteFobType VARCHAR(128), ZoneFobDistributor INT, ZoneFobCode INT,
  ZoneFobIndex INT, ZoneFobType VARCHAR(128), Location VARCHAR(512), Address VARCHAR(256), AddressLine2 VARCHAR(256),
  City VARCHAR(128), State VARCHAR(128), Zip VARCHAR(64), Country VARCHAR(128), AuthorizedBy CHAR(36), IsTrusted TINYINT,
  Source VARCHAR(128), ForceNewSpan INT)
BEGIN
  DECLARE n INT DEFAULT TT_AT_now();
  DECLARE cur INT;
  INSERT IGNORE INTO TT_AT_Locks (DBInstanceID, LockID) VALUES (DBInstanceID, LockID);
  SET cur = (SELECT MAX(sp.SpanID) FROM TT_AT_LockSpans sp WHERE sp.DBInstanceID = DBInstanceID AND sp.LockID = LockID);
  IF cur IS NULL OR COALESCE(ForceNewSpan, 0) <> 0 OR NOT EXISTS (SELECT 1 FROM TT_AT_LockSpans sp WHERE sp.SpanID = cur
        AND sp.AssetTag <=> AssetTag AND sp.CustomerTag <=> CustomerTag AND sp.AssignedUser <=> AssignedUser
        AND sp.SalesRouteNumber <=> SalesRouteNumber AND sp.ZoneRouteNumber <=> ZoneRouteNumber
        AND sp.RouteFobDistributor <=> RouteFobDistributor AND sp.RouteFobCode <=> RouteFobCode
        AND sp.RouteFobIndex <=> RouteFobIndex AND sp.RouteFobType <=> RouteFobType
        AND sp.ZoneFobDistributor <=> ZoneFobDistributor AND sp.ZoneFobCode <=> ZoneFobCode
        AND sp.ZoneFobIndex <=> ZoneFobIndex AND sp.ZoneFobType <=> ZoneFobType AND sp.Location <=> Location
        AND sp.Address <=> Address AND sp.AddressLine2 <=> AddressLine2 AND sp.City <=> City AND sp.State <=> State
        AND sp.Zip <=> Zip AND sp.Country <=> Country) THEN
    UPDATE TT_AT_LockSpans sp SET sp.EndDate = n WHERE sp.SpanID = cur AND sp.EndDate = 0;
    INSERT INTO TT_AT_LockSpans (DBInstanceID, LockID, DateInService, RouteFobDistributor, RouteFobCode, RouteFobIndex,
           RouteFobType, ZoneFobDistributor, ZoneFobCode, ZoneFobIndex, ZoneFobType, AssetTag, CustomerTag, AssignedUser,
           SalesRouteNumber, ZoneRouteNumber, Location, Address, AddressLine2, City, State, Zip, Country, AuthorizedBy,
           IsTrusted, Source)
    VALUES (DBInstanceID, LockID, n, RouteFobDistributor, RouteFobCode, RouteFobIndex, RouteFobType, ZoneFobDistributor,
            ZoneFobCode, ZoneFobIndex, ZoneFobType, AssetTag, CustomerTag, AssignedUser, SalesRouteNumber, ZoneRouteNumber,
            Location, Address, AddressLine2, City, State, Zip, Country, AuthorizedBy, COALESCE(IsTrusted, 1),
            COALESCE(Source, ''));
  END IF;
END//

CREATE OR REPLACE PROCEDURE TT_AT_markLockDeleted(DBInstanceID CHAR(36), LockID INT, DateDeleted INT,
  AuthorizedByUserID CHAR(36), IsTrusted TINYINT, Source VARCHAR(128))
BEGIN
  UPDATE TT_AT_Locks l SET l.Deleted = DateDeleted, l.DeletedBy = AuthorizedByUserID, l.DeletedSource = Source
  WHERE l.DBInstanceID = DBInstanceID AND l.LockID = LockID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getLockFirstDateInService(DBInstanceID CHAR(36), LockID INT)
BEGIN
  SELECT MIN(sp.DateInService) AS FirstDateInService FROM TT_AT_LockSpans sp
  WHERE sp.DBInstanceID = DBInstanceID AND sp.LockID = LockID HAVING COUNT(*) > 0;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getLockMostRecentDateInService(DBInstanceID CHAR(36), LockID INT)
BEGIN
  SELECT MAX(sp.DateInService) AS MostRecentDateInService FROM TT_AT_LockSpans sp
  WHERE sp.DBInstanceID = DBInstanceID AND sp.LockID = LockID HAVING COUNT(*) > 0;
END//

-- ---------------------------------------------------------------------------------------------------
-- Users, privileges, authentication, audits
-- ---------------------------------------------------------------------------------------------------

CREATE OR REPLACE VIEW TT_AT_UserRows AS
  SELECT u.DBInstanceID, u.UserID, u.UserType, u.NameInvariant, u.FirstName, u.LastName, u.Phone, u.Email, u.Address,
         u.AddressLine2, u.City, u.State, u.Zip, u.Country, u.TimeDeletedUTC, u.TimeCreatedUTC, u.TimeLastUpdatedUTC,
         u.TimeLastUpdatedPrivilegesUTC, u.TimeLastSeenUTC
  FROM TT_AT_Users u//

CREATE OR REPLACE PROCEDURE TT_AT_getUsersCRC(DBInstanceID CHAR(36))
BEGIN
  SELECT s.UsersCRC, s.UsersCount FROM TT_AT_Settings s WHERE s.InstanceID = DBInstanceID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_computeAndUpdateUsersCRC(DBInstanceID CHAR(36))
BEGIN
  DECLARE crc INT DEFAULT TT_AT_usersCRC(DBInstanceID);
  DECLARE cnt INT DEFAULT (SELECT COUNT(*) FROM TT_AT_Users u WHERE u.DBInstanceID = DBInstanceID AND u.TimeDeletedUTC = 0);
  IF EXISTS (SELECT 1 FROM TT_AT_Settings s WHERE s.InstanceID = DBInstanceID AND (s.UsersCRC <> crc OR s.UsersCount <> cnt)) THEN
    UPDATE TT_AT_Settings s SET s.UsersCRC = crc, s.UsersCount = cnt WHERE s.InstanceID = DBInstanceID;
    SELECT crc AS UsersCRC, cnt AS UsersCount;
  END IF;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getUsers(DBInstanceID CHAR(36), IncludeDeleted INT)
BEGIN
  SELECT r.* FROM TT_AT_UserRows r
  WHERE r.DBInstanceID = DBInstanceID AND (COALESCE(IncludeDeleted, 0) <> 0 OR r.TimeDeletedUTC = 0)
  ORDER BY r.LastName, r.FirstName;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getUser(DBInstanceID CHAR(36), UserID CHAR(36))
BEGIN
  SELECT r.* FROM TT_AT_UserRows r WHERE r.DBInstanceID = DBInstanceID AND r.UserID = UserID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getUsersByNameInvariant(DBInstanceID CHAR(36), NameInvariant VARCHAR(512))
BEGIN
  SELECT r.* FROM TT_AT_UserRows r WHERE r.DBInstanceID = DBInstanceID AND r.NameInvariant = NameInvariant;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getUsersByEmail(DBInstanceID CHAR(36), Email VARCHAR(512))
BEGIN
  SELECT r.* FROM TT_AT_UserRows r WHERE r.DBInstanceID = DBInstanceID AND r.Email = Email;
END//

CREATE OR REPLACE PROCEDURE TT_AT_createUser(DBInstanceID CHAR(36), UserID CHAR(36), NameInvariant VARCHAR(512),
  UserType VARCHAR(128), FirstName VARCHAR(256), LastName VARCHAR(256), Phone VARCHAR(128), Email VARCHAR(512),
  Address VARCHAR(256), AddressLine2 VARCHAR(256), City VARCHAR(128), State VARCHAR(128), Zip VARCHAR(64),
  Country VARCHAR(128), TimeCreated INT)
BEGIN
  INSERT INTO TT_AT_Users (DBInstanceID, UserID, UserType, NameInvariant, FirstName, LastName, Phone, Email, Address,
         AddressLine2, City, State, Zip, Country, TimeCreatedUTC, TimeLastUpdatedUTC)
  VALUES (DBInstanceID, UserID, UserType, COALESCE(NameInvariant, ''), COALESCE(FirstName, ''), COALESCE(LastName, ''),
          COALESCE(Phone, ''), COALESCE(Email, ''), COALESCE(Address, ''), COALESCE(AddressLine2, ''), COALESCE(City, ''),
          COALESCE(State, ''), COALESCE(Zip, ''), COALESCE(Country, ''), TimeCreated, TimeCreated);
  CALL TT_AT_storeUsersCRC(DBInstanceID);
END//

CREATE OR REPLACE PROCEDURE TT_AT_updateUser(DBInstanceID CHAR(36), UserID CHAR(36), NameInvariant VARCHAR(512),
  FirstName VARCHAR(256), LastName VARCHAR(256), Address VARCHAR(256), AddressLine2 VARCHAR(256), City VARCHAR(128),
  State VARCHAR(128), Zip VARCHAR(64), Country VARCHAR(128), Phone VARCHAR(64), Email VARCHAR(512), TimeLastUpdated INT)
BEGIN
  UPDATE TT_AT_Users u SET u.NameInvariant = COALESCE(NameInvariant, ''), u.FirstName = COALESCE(FirstName, ''),
         u.LastName = COALESCE(LastName, ''), u.Address = COALESCE(Address, ''), u.AddressLine2 = COALESCE(AddressLine2, ''),
         u.City = COALESCE(City, ''), u.State = COALESCE(State, ''), u.Zip = COALESCE(Zip, ''),
         u.Country = COALESCE(Country, ''), u.Phone = COALESCE(Phone, ''), u.Email = COALESCE(Email, ''),
         u.TimeLastUpdatedUTC = TimeLastUpdated, u.TimeDeletedUTC = 0
  WHERE u.DBInstanceID = DBInstanceID AND u.UserID = UserID;
  CALL TT_AT_storeUsersCRC(DBInstanceID);
END//

CREATE OR REPLACE PROCEDURE TT_AT_changeUserType(DBInstanceID CHAR(36), UserID CHAR(36), UserType VARCHAR(128),
  TimeWhenChangedUTC INT)
BEGIN
  UPDATE TT_AT_Users u SET u.UserType = UserType, u.TimeLastUpdatedUTC = TimeWhenChangedUTC
  WHERE u.DBInstanceID = DBInstanceID AND u.UserID = UserID;
  CALL TT_AT_storeUsersCRC(DBInstanceID);
  SELECT r.* FROM TT_AT_UserRows r WHERE r.DBInstanceID = DBInstanceID AND r.UserID = UserID AND r.UserType <=> UserType;
END//

CREATE OR REPLACE PROCEDURE TT_AT_markUserDeleted(DBInstanceID CHAR(36), UserID CHAR(36), TimeDeleted INT)
BEGIN
  UPDATE TT_AT_Users u SET u.TimeDeletedUTC = TimeDeleted WHERE u.DBInstanceID = DBInstanceID AND u.UserID = UserID;
  CALL TT_AT_storeUsersCRC(DBInstanceID);
  SELECT u.TimeDeletedUTC FROM TT_AT_Users u WHERE u.DBInstanceID = DBInstanceID AND u.UserID = UserID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getUserPrivileges(DBInstanceID CHAR(36), UserID CHAR(36))
BEGIN
  SELECT p.PrivilegeID FROM TT_AT_UserPrivileges p WHERE p.DBInstanceID = DBInstanceID AND p.UserID = UserID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_clearUserPrivileges(DBInstanceID CHAR(36), UserID CHAR(36), TimeUpdated INT)
BEGIN
  DELETE p FROM TT_AT_UserPrivileges p WHERE p.DBInstanceID = DBInstanceID AND p.UserID = UserID;
  UPDATE TT_AT_Users u SET u.TimeLastUpdatedPrivilegesUTC = TimeUpdated
  WHERE u.DBInstanceID = DBInstanceID AND u.UserID = UserID;
  CALL TT_AT_storeUsersCRC(DBInstanceID);
END//

CREATE OR REPLACE PROCEDURE TT_AT_setUserPrivilege(DBInstanceID CHAR(36), UserID CHAR(36), PrivilegeID VARCHAR(128),
  TimeUpdated INT)
BEGIN
  INSERT INTO TT_AT_UserPrivileges (DBInstanceID, UserID, PrivilegeID, TimeUpdated)
  VALUES (DBInstanceID, UserID, PrivilegeID, TimeUpdated) ON DUPLICATE KEY UPDATE TimeUpdated = VALUES(TimeUpdated);
  UPDATE TT_AT_Users u SET u.TimeLastUpdatedPrivilegesUTC = TimeUpdated
  WHERE u.DBInstanceID = DBInstanceID AND u.UserID = UserID;
  CALL TT_AT_storeUsersCRC(DBInstanceID);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getUserFobCategories(DBInstanceID CHAR(36), UserID CHAR(36))
BEGIN
  SELECT c.FobCategoryID FROM TT_AT_UserFobCategories c WHERE c.DBInstanceID = DBInstanceID AND c.UserID = UserID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_clearUserFobCategories(UserID CHAR(36), DBInstanceID CHAR(36), TimeUpdated INT)
BEGIN
  DELETE c FROM TT_AT_UserFobCategories c WHERE c.DBInstanceID = DBInstanceID AND c.UserID = UserID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_setUserFobCategory(DBInstanceID CHAR(36), UserID CHAR(36), FobCategoryID INT,
  TimeUpdated INT)
BEGIN
  INSERT INTO TT_AT_UserFobCategories (DBInstanceID, UserID, FobCategoryID, TimeUpdated)
  VALUES (DBInstanceID, UserID, FobCategoryID, TimeUpdated) ON DUPLICATE KEY UPDATE TimeUpdated = VALUES(TimeUpdated);
END//

CREATE OR REPLACE PROCEDURE TT_AT_removeUserInternalAuthCredentials(DBInstanceID CHAR(36), UserID CHAR(36))
BEGIN
  DELETE a FROM TT_AT_UserAuth a WHERE a.DBInstanceID = DBInstanceID AND a.UserID = UserID;
  DELETE t FROM TT_AT_UserAuthTokens t WHERE t.DBInstanceID = DBInstanceID AND t.UserID = UserID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuthenticationParamsByUsername(DBInstanceID CHAR(36), Username VARCHAR(128))
BEGIN
  SELECT a.PasswordHashMode, a.PasswordHashIterations, a.PasswordSalt, a.PasswordChangeRequired
  FROM TT_AT_UserAuth a WHERE a.DBInstanceID = DBInstanceID AND a.Username = Username;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuthenticationParamsByUserID(DBInstanceID CHAR(36), UserID CHAR(36))
BEGIN
  SELECT a.Username AS username, a.PasswordHashMode, a.PasswordHashIterations, a.PasswordSalt, a.PasswordChangeRequired
  FROM TT_AT_UserAuth a WHERE a.DBInstanceID = DBInstanceID AND a.UserID = UserID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuthenticatedUserID(DBInstanceID CHAR(36), Username VARCHAR(128),
  PasswordHash VARBINARY(1024))
BEGIN
  SELECT a.UserID FROM TT_AT_UserAuth a
  JOIN TT_AT_Users u ON u.DBInstanceID = a.DBInstanceID AND u.UserID = a.UserID AND u.TimeDeletedUTC = 0
  WHERE a.DBInstanceID = DBInstanceID AND a.Username = Username AND a.PasswordHash = PasswordHash;
END//

CREATE OR REPLACE PROCEDURE TT_AT_changePasswordAndClearTokens(DBInstanceID CHAR(36), UserID CHAR(36),
  Username VARCHAR(128), PasswordHash VARBINARY(1024), PasswordHashMode VARCHAR(128), PasswordHashIterations INT,
  PasswordSalt VARBINARY(1024), PasswordChangeRequired INT)
BEGIN
  UPDATE TT_AT_UserAuth a SET a.Username = Username, a.PasswordHash = PasswordHash, a.PasswordHashMode = PasswordHashMode,
         a.PasswordHashIterations = PasswordHashIterations, a.PasswordSalt = PasswordSalt,
         a.PasswordChangeRequired = COALESCE(PasswordChangeRequired, 0)
  WHERE a.DBInstanceID = DBInstanceID AND a.UserID = UserID;
  DELETE t FROM TT_AT_UserAuthTokens t WHERE t.DBInstanceID = DBInstanceID AND t.UserID = UserID;
END//

CREATE OR REPLACE PROCEDURE TT_AT_createInternalAuthParams(DBInstanceID CHAR(36), UserID CHAR(36), Username VARCHAR(128),
  PasswordHash VARBINARY(1024), PasswordHashMode VARCHAR(128), PasswordHashIterations INT, PasswordSalt VARBINARY(1024),
  PasswordChangeRequired INT)
BEGIN
  INSERT INTO TT_AT_UserAuth (DBInstanceID, UserID, Username, PasswordHash, PasswordHashMode, PasswordHashIterations,
         PasswordSalt, PasswordChangeRequired)
  VALUES (DBInstanceID, UserID, Username, PasswordHash, PasswordHashMode, PasswordHashIterations, PasswordSalt,
          COALESCE(PasswordChangeRequired, 1));
END//

CREATE OR REPLACE PROCEDURE TT_AT_getUserIDForUsername(DBInstanceID CHAR(36), Username VARCHAR(128))
BEGIN
  SELECT a.UserID FROM TT_AT_UserAuth a WHERE a.DBInstanceID = DBInstanceID AND a.Username = Username;
END//

CREATE OR REPLACE PROCEDURE TT_AT_recordLoginAudit(DBInstanceID CHAR(36), UserID CHAR(36), AccessType VARCHAR(32),
  Agent VARCHAR(256), Method VARCHAR(128), StationID CHAR(36))
BEGIN
  INSERT INTO TT_AT_LoginAudits (DBInstanceID, UserID, StationID, TimestampUTC, AccessType, Agent, Method)
  VALUES (DBInstanceID, UserID, COALESCE(StationID, '00000000-0000-0000-0000-000000000000'), TT_AT_now(), AccessType,
          COALESCE(Agent, ''), COALESCE(Method, ''));
END//

CREATE OR REPLACE PROCEDURE TT_AT_recordFailedLoginAudit(DBInstanceID CHAR(36), UserID CHAR(36), Agent VARCHAR(256),
  Method VARCHAR(128), StationID CHAR(36))
BEGIN
  CALL TT_AT_recordLoginAudit(DBInstanceID, COALESCE(UserID, '00000000-0000-0000-0000-000000000000'), 'FAILED', Agent,
       Method, StationID);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getLoginAudits(DBInstanceID CHAR(36), UserID CHAR(36), StationID CHAR(36),
  MinDateUTC INT, MaxDateUTC INT)
BEGIN
  SELECT a.HistoryIndex, a.UserID, a.DBInstanceID, a.StationID, a.TimestampUTC, a.AccessType, a.Agent, a.Method
  FROM TT_AT_LoginAudits a
  WHERE a.DBInstanceID = DBInstanceID AND (UserID IS NULL OR a.UserID = UserID)
    AND (StationID IS NULL OR a.StationID = StationID)
    AND (MinDateUTC IS NULL OR a.TimestampUTC >= MinDateUTC) AND (MaxDateUTC IS NULL OR a.TimestampUTC <= MaxDateUTC)
  ORDER BY a.TimestampUTC, a.HistoryIndex;
END//

CREATE OR REPLACE PROCEDURE TT_AT_insertUserHistory(DBInstanceID CHAR(36), UserID CHAR(36), UserType VARCHAR(128),
  FullName VARCHAR(512), FullAddress VARCHAR(1024), Email VARCHAR(512), Phone VARCHAR(128), Deleted INT,
  ChangedCredentials INT, ChangedPrivileges INT, ChangedByUserID CHAR(36), ChangedByUsername VARCHAR(512),
  ChangeStationID CHAR(36), ExtendedInfo TEXT)
BEGIN
  INSERT INTO TT_AT_UserHistory (DBInstanceID, UserID, TimeChangedUTC, UserType, FullName, FullAddress, Email, Phone, Deleted,
         ChangedCredentials, ChangedPrivileges, ChangedByUserID, ChangedByUsername, ChangeStationID, ExtendedInfo)
  VALUES (DBInstanceID, UserID, TT_AT_now(), COALESCE(UserType, ''), COALESCE(FullName, ''), COALESCE(FullAddress, ''),
          COALESCE(Email, ''), COALESCE(Phone, ''), COALESCE(Deleted, 0), COALESCE(ChangedCredentials, 0),
          COALESCE(ChangedPrivileges, 0), COALESCE(ChangedByUserID, '00000000-0000-0000-0000-000000000000'),
          COALESCE(ChangedByUsername, ''), COALESCE(ChangeStationID, '00000000-0000-0000-0000-000000000000'),
          COALESCE(ExtendedInfo, ''));
END//

CREATE OR REPLACE PROCEDURE TT_AT_getUserHistory(DBInstanceID CHAR(36), UserID CHAR(36), MinDateUTC INT, MaxDateUTC INT)
BEGIN
  SELECT h.HistoryIndex, h.UserID, h.DBInstanceID, h.TimeChangedUTC, h.UserType, h.ExtendedInfo, h.FullName, h.FullAddress,
         h.Phone, h.Email, h.Deleted, h.ChangedPrivileges, h.ChangedCredentials, h.ChangedByUserID, h.ChangedByUsername,
         h.ChangeStationID
  FROM TT_AT_UserHistory h
  WHERE h.DBInstanceID = DBInstanceID AND (UserID IS NULL OR h.UserID = UserID)
    AND (MinDateUTC IS NULL OR h.TimeChangedUTC >= MinDateUTC) AND (MaxDateUTC IS NULL OR h.TimeChangedUTC <= MaxDateUTC)
  ORDER BY h.TimeChangedUTC, h.HistoryIndex;
END//

-- The longest-standing live local administrator of the instance.
CREATE OR REPLACE PROCEDURE TT_AT_getPrimaryLocalAdmin(DBInstanceID CHAR(36))
BEGIN
  SELECT u.UserID, u.FirstName, u.LastName FROM TT_AT_Users u
  WHERE u.DBInstanceID = DBInstanceID AND u.UserType = 'LocalAdmin' AND u.TimeDeletedUTC = 0
  ORDER BY u.TimeCreatedUTC, u.UserID LIMIT 1;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getPrimaryGlobalAdmin()
BEGIN
  SELECT u.UserID, u.FirstName, u.LastName FROM TT_AT_Users u
  WHERE u.UserType = 'GlobalAdmin' AND u.TimeDeletedUTC = 0
  ORDER BY u.TimeCreatedUTC, u.UserID LIMIT 1;
END//

-- ---------------------------------------------------------------------------------------------------
-- Audit trails
-- ---------------------------------------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE TT_AT_insertAuditTrailsEvent(DBInstanceID CHAR(36), EventID CHAR(36), AccessTimestamp INT,
  AccessFobDistributorID INT, AccessFobCode INT, AccessFobIndex INT, AccessFobType VARCHAR(128), AccessUserID CHAR(36),
  AccessedLockID INT, AccessType INT, UploadTimestamp INT, UploadFobDistributorID INT, UploadFobCode INT,
  UploadFobIndex INT, UploadFobType VARCHAR(128), UploadUserID CHAR(36), Connected INT, SessionID CHAR(36),
  SequenceID INT, Trusted INT)
BEGIN
  INSERT INTO TT_AT_AuditTrails (EventID, DBInstanceID, AccessTimestamp, AccessFobDistributorID, AccessFobCode,
         AccessFobIndex, AccessFobType, AccessUserID, AccessedLockID, AccessType, UploadTimestamp, UploadFobDistributorID,
         UploadFobCode, UploadFobIndex, UploadFobType, UploadUserID, Connected, SessionID, SequenceID, Trusted)
  VALUES (EventID, DBInstanceID, AccessTimestamp, AccessFobDistributorID, AccessFobCode, AccessFobIndex, AccessFobType,
          AccessUserID, AccessedLockID, AccessType, COALESCE(UploadTimestamp, 0), UploadFobDistributorID, UploadFobCode,
          UploadFobIndex, UploadFobType, UploadUserID, COALESCE(Connected, 0),
          COALESCE(SessionID, '00000000-0000-0000-0000-000000000000'), COALESCE(SequenceID, 0), Trusted);
END//

CREATE OR REPLACE PROCEDURE TT_AT_checkAuditTrailsEventExists(DBInstanceID CHAR(36), AccessLockID INT, AccessTimestamp INT,
  AccessFobDistributorID INT, AccessFobCode INT, AccessFobIndex INT, AccessFobType VARCHAR(128), AccessType INT)
BEGIN
  SELECT COUNT(*) FROM TT_AT_AuditTrails a
  WHERE a.DBInstanceID = DBInstanceID AND a.AccessedLockID = AccessLockID AND a.AccessTimestamp = AccessTimestamp
    AND a.AccessFobDistributorID = AccessFobDistributorID AND a.AccessFobCode = AccessFobCode
    AND a.AccessFobIndex = AccessFobIndex AND a.AccessFobType = AccessFobType
    AND (AccessType IS NULL OR a.AccessType = AccessType);
END//

-- Audit trails are filtered alike by the page and count procedures. StartTime/EndTime are Seconds2K UTC;
-- AccessTimestamp is local wall-clock time, brought to UTC with AccessTimezoneOffset (seconds). The lock
-- columns come from the lock's span in force when the event happened. NULL filters mean "all".

-- One page of audit trails ordered by sortKey ('AccessTime', 'Fob', 'User', 'Lock', 'Asset', 'Customer',
-- 'AccessType'); ties are broken by access time and event ID.
CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsPage(sortKey VARCHAR(16), ascending INT, DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  DECLARE o INT DEFAULT COALESCE(AccessTimezoneOffset, 0);
  SELECT r.SessionID, r.EventID, r.SequenceID, r.AccessTimestamp, r.AccessType, r.AccessFobDistributorID, r.AccessFobCode,
         r.AccessFobIndex, r.AccessFobType, r.AccessedLockID, r.UploadTimestamp, r.Connected, r.UploadFobDistributorID,
         r.UploadFobCode, r.UploadFobIndex, r.UploadFobType, r.AccessUserID, r.UploadUserID,
         sp.AssetTag, sp.CustomerTag, sp.AssignedUser AS LockAssignedUserID, sp.Location,
         sp.SalesRouteNumber AS LockSalesRoute, sp.ZoneRouteNumber AS LockZoneRoute, sp.Address AS LockAddressStreet,
         sp.AddressLine2 AS LockAddressLine2, sp.City AS LockAddressCity, sp.State AS LockAddressState,
         sp.Zip AS LockAddressZip, sp.Country AS LockAddressCountry, u.FirstName, u.LastName
  FROM TT_AT_AuditTrails r
  LEFT JOIN TT_AT_LockSpans sp ON sp.SpanID = (
      SELECT s.SpanID FROM TT_AT_LockSpans s
      WHERE s.DBInstanceID = r.DBInstanceID AND s.LockID = r.AccessedLockID AND s.DateInService <= r.AccessTimestamp - o
      ORDER BY s.DateInService DESC, s.SpanID DESC LIMIT 1)
  LEFT JOIN TT_AT_Users u ON u.DBInstanceID = r.DBInstanceID AND u.UserID = r.AccessUserID
  WHERE r.DBInstanceID = DBInstanceID
    AND (StartTime IS NULL OR r.AccessTimestamp - o >= StartTime) AND (EndTime IS NULL OR r.AccessTimestamp - o <= EndTime)
    AND (COALESCE(OnlyATAndP1, 0) = 0 OR r.AccessFobType IN ('AutoTraq Route', 'AutoTraq Zone', 'P1'))
    AND (FilterUserID IS NULL OR r.AccessUserID = FilterUserID) AND (FilterLockID IS NULL OR r.AccessedLockID = FilterLockID)
    AND (FilterCustomerTag IS NULL OR sp.CustomerTag LIKE CONCAT('%', FilterCustomerTag, '%'))
    AND (FilterAssetTag IS NULL OR sp.AssetTag LIKE CONCAT('%', FilterAssetTag, '%'))
    AND (COALESCE(FilterOnlyValid, 0) = 0 OR (r.AccessType & 1) <> 0)
    AND (COALESCE(FilterOnlyInvalid, 0) = 0 OR (r.AccessType & 1) = 0)
  ORDER BY
    CASE WHEN sortKey = 'Fob' AND ascending THEN r.AccessFobDistributorID END ASC,
    CASE WHEN sortKey = 'Fob' AND NOT ascending THEN r.AccessFobDistributorID END DESC,
    CASE WHEN sortKey = 'Fob' AND ascending THEN r.AccessFobType END ASC,
    CASE WHEN sortKey = 'Fob' AND NOT ascending THEN r.AccessFobType END DESC,
    CASE WHEN sortKey = 'Fob' AND ascending THEN r.AccessFobCode END ASC,
    CASE WHEN sortKey = 'Fob' AND NOT ascending THEN r.AccessFobCode END DESC,
    CASE WHEN sortKey = 'Fob' AND ascending THEN r.AccessFobIndex END ASC,
    CASE WHEN sortKey = 'Fob' AND NOT ascending THEN r.AccessFobIndex END DESC,
    CASE WHEN sortKey = 'User' AND ascending THEN u.LastName END ASC,
    CASE WHEN sortKey = 'User' AND NOT ascending THEN u.LastName END DESC,
    CASE WHEN sortKey = 'User' AND ascending THEN u.FirstName END ASC,
    CASE WHEN sortKey = 'User' AND NOT ascending THEN u.FirstName END DESC,
    CASE WHEN sortKey = 'Lock' AND ascending THEN r.AccessedLockID END ASC,
    CASE WHEN sortKey = 'Lock' AND NOT ascending THEN r.AccessedLockID END DESC,
    CASE WHEN sortKey = 'Asset' AND ascending THEN sp.AssetTag END ASC,
    CASE WHEN sortKey = 'Asset' AND NOT ascending THEN sp.AssetTag END DESC,
    CASE WHEN sortKey = 'Customer' AND ascending THEN sp.CustomerTag END ASC,
    CASE WHEN sortKey = 'Customer' AND NOT ascending THEN sp.CustomerTag END DESC,
    CASE WHEN sortKey = 'AccessType' AND ascending THEN r.AccessType END ASC,
    CASE WHEN sortKey = 'AccessType' AND NOT ascending THEN r.AccessType END DESC,
    CASE WHEN ascending THEN r.AccessTimestamp END ASC,
    CASE WHEN NOT ascending THEN r.AccessTimestamp END DESC,
    r.EventID
  LIMIT countLimit OFFSET startOffset;
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByAccessTimeAsc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('AccessTime', 1, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByAccessTimeDesc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('AccessTime', 0, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByFobAsc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('Fob', 1, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByFobDesc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('Fob', 0, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByUserAsc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('User', 1, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByUserDesc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('User', 0, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByLockAsc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('Lock', 1, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByLockDesc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('Lock', 0, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByAssetAsc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('Asset', 1, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByAssetDesc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('Asset', 0, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByCustomerAsc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('Customer', 1, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByCustomerDesc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('Customer', 0, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByAccessTypeAsc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('AccessType', 1, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsOrderedByAccessTypeDesc(DBInstanceID CHAR(36), countLimit INT, startOffset INT, StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  CALL TT_AT_getAuditTrailsPage('AccessType', 0, DBInstanceID, countLimit, startOffset, StartTime, EndTime, AccessTimezoneOffset,
       OnlyATAndP1, FilterUserID, FilterLockID, FilterCustomerTag, FilterAssetTag, FilterOnlyValid, FilterOnlyInvalid);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getAuditTrailsCount(DBInstanceID CHAR(36), StartTime INT, EndTime INT,
  AccessTimezoneOffset INT, OnlyATAndP1 INT, FilterUserID CHAR(36), FilterLockID INT, FilterCustomerTag VARCHAR(512),
  FilterAssetTag VARCHAR(512), FilterOnlyValid INT, FilterOnlyInvalid INT)
BEGIN
  DECLARE o INT DEFAULT COALESCE(AccessTimezoneOffset, 0);
  SELECT COUNT(*)
  FROM TT_AT_AuditTrails r
  LEFT JOIN TT_AT_LockSpans sp ON sp.SpanID = (
      SELECT s.SpanID FROM TT_AT_LockSpans s
      WHERE s.DBInstanceID = r.DBInstanceID AND s.LockID = r.AccessedLockID AND s.DateInService <= r.AccessTimestamp - o
      ORDER BY s.DateInService DESC, s.SpanID DESC LIMIT 1)
  WHERE r.DBInstanceID = DBInstanceID
    AND (StartTime IS NULL OR r.AccessTimestamp - o >= StartTime) AND (EndTime IS NULL OR r.AccessTimestamp - o <= EndTime)
    AND (COALESCE(OnlyATAndP1, 0) = 0 OR r.AccessFobType IN ('AutoTraq Route', 'AutoTraq Zone', 'P1'))
    AND (FilterUserID IS NULL OR r.AccessUserID = FilterUserID) AND (FilterLockID IS NULL OR r.AccessedLockID = FilterLockID)
    AND (FilterCustomerTag IS NULL OR sp.CustomerTag LIKE CONCAT('%', FilterCustomerTag, '%'))
    AND (FilterAssetTag IS NULL OR sp.AssetTag LIKE CONCAT('%', FilterAssetTag, '%'))
    AND (COALESCE(FilterOnlyValid, 0) = 0 OR (r.AccessType & 1) <> 0)
    AND (COALESCE(FilterOnlyInvalid, 0) = 0 OR (r.AccessType & 1) = 0);
END//

CREATE OR REPLACE PROCEDURE TT_AT_getServerTimeUTC()
BEGIN
  SELECT TT_AT_now() AS ServerTimeUTC;
END//

DELIMITER ;

-- ---------------------------------------------------------------------------------------------------
-- The login (same password as the program's SQL Server login): runs the procedures, reads the version and
-- the instances, and may list the databases.
-- ---------------------------------------------------------------------------------------------------

CREATE USER IF NOT EXISTS 'TT_AutoTraq_User'@'%' IDENTIFIED BY 'DB_PASSWORD_PLACEHOLDER';
GRANT SHOW DATABASES ON *.* TO 'TT_AutoTraq_User'@'%';
SET @grant = CONCAT('GRANT EXECUTE ON `', DATABASE(), '`.* TO ''TT_AutoTraq_User''@''%''');
PREPARE g FROM @grant; EXECUTE g; DEALLOCATE PREPARE g;
SET @grant = CONCAT('GRANT SELECT ON `', DATABASE(), '`.TT_AT_GlobalSettings TO ''TT_AutoTraq_User''@''%''');
PREPARE g FROM @grant; EXECUTE g; DEALLOCATE PREPARE g;
SET @grant = CONCAT('GRANT SELECT ON `', DATABASE(), '`.TT_AT_Settings TO ''TT_AutoTraq_User''@''%''');
PREPARE g FROM @grant; EXECUTE g; DEALLOCATE PREPARE g;
