-- EQQuery on SQL Server: the rows the back end needs from the start (the same rows the PostgreSQL
-- and MariaDB installs give, with SQL Server's data type names).
-- Runs as the SQL Server administrator; the installer splits the file on its GO lines.

USE EQQuery;
GO

-- Statuses of saved queries and views (StatusDescription is what the code looks them up by).
INSERT INTO dbo.tQQStatus (StatusId, StatusDescription) VALUES
    (1, N'In Process'),
    (2, N'All Saved'),
    (4, N'Generated'),
    (128, N'Active'),
    (256, N'Inactive'),
    (512, N'Void');

SET IDENTITY_INSERT dbo.tQQJoinType ON;
INSERT INTO dbo.tQQJoinType (JoinTypeId, JoinTypeDescription) VALUES
    (1, N'INNER JOIN'),
    (2, N'LEFT JOIN'),
    (3, N'RIGHT JOIN'),
    (4, N'FULL JOIN');
SET IDENTITY_INSERT dbo.tQQJoinType OFF;

SET IDENTITY_INSERT dbo.tQQConditionType ON;
INSERT INTO dbo.tQQConditionType (ConditionTypeId, ConditionTypeDesc, Label) VALUES
    (1, N'Is Equal To', N'IsEqualTo'),
    (2, N'Is Not Equal To', N'IsNotEqualTo'),
    (3, N'Is Less Than', N'IsLessThan'),
    (4, N'Is Less Than Or Equal To', N'IsLessThanOrEqualTo'),
    (5, N'Contains', N'Contains'),
    (6, N'Does Not Contain', N'DoesNotContain'),
    (7, N'Begins With', N'BeginsWith'),
    (8, N'Does Not Begin With', N'DoesNotBeginWith'),
    (9, N'Ends With', N'EndsWith'),
    (10, N'Does Not End With', N'DoesNotEndWith'),
    (11, N'List Include', N'ListInclude'),
    (12, N'List Exclude', N'ListExclude'),
    (13, N'Is Null Or Not Null', N'IsNullOrNotNull'),
    (14, N'From To Range', N'FromToRange'),
    (15, N'Output', N'Output');
SET IDENTITY_INSERT dbo.tQQConditionType OFF;

-- SQL Server's data type names as INFORMATION_SCHEMA.COLUMNS.DATA_TYPE gives them.
SET IDENTITY_INSERT dbo.tQQSQLDataType ON;
INSERT INTO dbo.tQQSQLDataType (DataTypeId, DataType, Category, ExcelOK) VALUES
    (1, N'tinyint', N'Number', 1),
    (2, N'smallint', N'Number', 1),
    (3, N'int', N'Number', 1),
    (4, N'bigint', N'Number', 1),
    (5, N'decimal', N'Number', 1),
    (6, N'numeric', N'Number', 1),
    (7, N'money', N'Number', 1),
    (8, N'smallmoney', N'Number', 1),
    (9, N'float', N'Number', 1),
    (10, N'real', N'Number', 1),
    (11, N'char', N'Text', 1),
    (12, N'varchar', N'Text', 1),
    (13, N'nchar', N'Text', 1),
    (14, N'nvarchar', N'Text', 1),
    (15, N'text', N'Text', 1),
    (16, N'ntext', N'Text', 1),
    (17, N'date', N'Date', 1),
    (18, N'datetime', N'Date', 1),
    (19, N'datetime2', N'Date', 1),
    (20, N'smalldatetime', N'Date', 1),
    (21, N'datetimeoffset', N'Date', 1),
    (22, N'time', N'Date', 1),
    (23, N'bit', N'Boolean', 1),
    (24, N'uniqueidentifier', N'Text', 1),
    (25, N'binary', N'Binary', 0),
    (26, N'varbinary', N'Binary', 0),
    (27, N'image', N'Binary', 0),
    (28, N'timestamp', N'Binary', 0),
    (29, N'xml', N'Text', 0),
    (30, N'sql_variant', N'Text', 0),
    (31, N'hierarchyid', N'Binary', 0),
    (32, N'geography', N'Binary', 0),
    (33, N'geometry', N'Binary', 0);
SET IDENTITY_INSERT dbo.tQQSQLDataType OFF;

-- Which conditions each data type offers (ids as Constants.ConditionType): text types get the
-- text conditions, numbers and dates the comparisons and the range; every type gets equality,
-- lists, null checks and output.
INSERT INTO dbo.tQQConditionDataType (DataTypeId, ConditionTypeId)
SELECT d.DataTypeId, c.ConditionTypeId
FROM dbo.tQQSQLDataType d
CROSS JOIN dbo.tQQConditionType c
WHERE c.ConditionTypeId IN (1, 2, 11, 12, 13, 15)
   OR (d.Category = N'Text' AND c.ConditionTypeId BETWEEN 5 AND 10)
   OR (d.Category IN (N'Number', N'Date') AND c.ConditionTypeId IN (3, 4, 14))
ORDER BY d.DataTypeId, c.ConditionTypeId;

INSERT INTO dbo.tQQNonExcelDataType (NonExportableDataType) VALUES
    (N'binary'), (N'varbinary'), (N'image'), (N'timestamp'), (N'xml'), (N'sql_variant'),
    (N'hierarchyid'), (N'geography'), (N'geometry');

SET IDENTITY_INSERT dbo.tQQTypeQuery ON;
INSERT INTO dbo.tQQTypeQuery (QuickQueryTypeKey, QuickQueryType, IsActive) VALUES
    (1, N'Who or What', 1),
    (2, N'Data Audit', 1);
SET IDENTITY_INSERT dbo.tQQTypeQuery OFF;

SET IDENTITY_INSERT dbo.tQQTypeSQL ON;
INSERT INTO dbo.tQQTypeSQL (SQLTypeKey, SQLType) VALUES
    (1, N'Recordset'),
    (2, N'Update');
SET IDENTITY_INSERT dbo.tQQTypeSQL OFF;

SET IDENTITY_INSERT dbo.tQQPermission ON;
INSERT INTO dbo.tQQPermission (PermissionId, Permission) VALUES
    (1, N'UseQQ'),
    (2, N'ManageQQ'),
    (3, N'ManageView'),
    (4, N'SettingsAdmin'),
    (5, N'SecurityAdmin'),
    (6, N'UpdateAppData'),
    (7, N'ManageFunction');
SET IDENTITY_INSERT dbo.tQQPermission OFF;

-- Roles: the Id is the role's level in Constants.PELRIMEXPermissionLevel (VIEWER 3, CONTRIBUTOR 4,
-- ADMINISTRATOR 5, SUPERADMIN 6); the template holds the flags (0 none, 1 View, 2 Use) a new user
-- of that role gets.
INSERT INTO dbo.tQQAspNetRoles (Id, Name) VALUES
    (N'3', N'Viewer'),
    (N'4', N'Contributor'),
    (N'5', N'Administrator'),
    (N'6', N'SuperAdmin');

INSERT INTO dbo.tQQAspNetUserRoleTemplates
    (RoleID, UseQQ, ManageQQ, ManageView, SettingsAdmin, SecurityAdmin, UpdateAppData, ManageFunction) VALUES
    (N'3', 2, 1, 1, 0, 0, 0, 1),
    (N'4', 2, 2, 2, 1, 0, 1, 2),
    (N'5', 2, 2, 2, 2, 2, 2, 2),
    (N'6', 2, 2, 2, 2, 2, 2, 2);

-- The password rule for new users, and the default password given on a reset.
SET IDENTITY_INSERT dbo.tQQDefaultPasswordSetting ON;
INSERT INTO dbo.tQQDefaultPasswordSetting
    (Id, PasswordDefault, RequireLength, RequireDigit, RequireNonLetterOrDigit, RequireLowercase,
     RequireUppercase, PasswordEffectiveDays, ApplyPasswordExpiration) VALUES
    (1, N'QuickQuery@123', 8, 1, 1, 1, 1, 90, 0);
SET IDENTITY_INSERT dbo.tQQDefaultPasswordSetting OFF;

-- The control row. Source server, schema and database are set by pQQEstablishPELRIMEXEnvironment,
-- the saved-objects folder by pQQUpdatetQQControl, the build level by the installer's version step.
SET IDENTITY_INSERT dbo.tQQControl ON;
INSERT INTO dbo.tQQControl
    (ControlId, IsDefault, SourceServerName, SourceSchema, SourceDatabase, SavedSQLObjectsFolderPath,
     LargeQueryResultThreshhold, ParameterListTypeLimit, ExpireTime, CreatedBy, ChangedBy,
     InstalledBuildLevel, LimitRowExcelPerSheet) VALUES
    (1, 1, CAST(SERVERPROPERTY('ServerName') AS NVARCHAR(256)), N'dbo', N'PELRIMEXDemo', N'C:\PELRIMEX\PELRIMEX_Control\SavedSQLObjects',
     10000, 6, 60, N'Installer', N'Installer', N'0-0-0', 1000000);
SET IDENTITY_INSERT dbo.tQQControl OFF;

INSERT INTO dbo.tQQAppSettings (SettingKey, SettingValue, Category, Description, DataType, ModifiedBy) VALUES
    (N'Control:SourceServerName', CAST(SERVERPROPERTY('ServerName') AS NVARCHAR(256)), N'Control', N'Server of the default client database', N'string', N'Installer'),
    (N'Control:SourceSchema', N'dbo', N'Control', N'Schema of the default client database', N'string', N'Installer'),
    (N'Control:SourceDatabase', N'PELRIMEXDemo', N'Control', N'Default client database', N'string', N'Installer'),
    (N'Control:InstalledBuildLevel', N'0-0-0', N'Control', N'Installed build level', N'string', N'Installer'),
    (N'Control:ExpireTime', N'60', N'Control', N'Token lifetime in minutes', N'int', N'Installer'),
    (N'Control:SavedSQLObjectsFolderPath', N'C:\PELRIMEX\PELRIMEX_Control\SavedSQLObjects', N'Control', N'Folder where generated SQL objects are saved', N'string', N'Installer'),
    (N'Control:LargeQueryResultThreshhold', N'10000', N'Control', N'Row count from which a result counts as large', N'int', N'Installer'),
    (N'Control:ParameterListTypeLimit', N'6', N'Control', N'Most entries of a list parameter', N'int', N'Installer'),
    (N'Control:LimitRowExcelPerSheet', N'1000000', N'Control', N'Most rows per Excel sheet', N'int', N'Installer'),
    (N'Otp:Enabled', N'true', N'Otp', N'Second login factor by e-mailed code for users with two-factor on', N'bool', N'Installer'),
    (N'Otp:ExpirationSeconds', N'7200', N'Otp', N'Lifetime of an e-mailed code in seconds', N'int', N'Installer'),
    (N'Otp:TotpIntervalSeconds', N'30', N'Otp', N'TOTP time step in seconds', N'int', N'Installer'),
    (N'Otp:TotpWindowSteps', N'2', N'Otp', N'TOTP steps accepted either side of now', N'int', N'Installer'),
    (N'Otp:RememberDeviceEnabled', N'true', N'Otp', N'Offer to remember a verified device', N'bool', N'Installer'),
    (N'Otp:RememberDeviceDays', N'365', N'Otp', N'Days a verified device is remembered', N'int', N'Installer'),
    (N'Otp:MaxAttempts', N'5', N'Otp', N'Most code attempts per login', N'int', N'Installer'),
    (N'BackgroundJob:MaxConcurrent', N'3', N'BackgroundJob', N'Most export jobs run at once', N'int', N'Installer');

-- The first administrator. User name admin, password QuickQuery@123 (the default password above,
-- flagged as such so the first login asks for a new one). The hash is ASP.NET Identity's
-- (PBKDF2, version 0).
INSERT INTO dbo.tQQAspNetUsers
    (Id, OwnName, Email, EmailConfirmed, PasswordHash, SecurityStamp, PhoneNumberConfirmed,
     TwoFactorEnabled, LockoutEnabled, AccessFailedCount, UserName, DatabaseId, DefaultPassword) VALUES
    (N'00000000-0000-0000-0000-000000000001', N'Administrator', N'admin@localhost', 1,
     N'AFv1bZ4fvd3C1ylq8PSxtXLKKy6HtGZB/3OvobURDNtVNrOxHFFZ3ig/8rLSP5TRwg==', N'c3b1e0a2-5d4f-4a8e-9b7c-2f6d8e1a4b90', 0,
     0, 0, 0, N'admin', NULL, 1);

INSERT INTO dbo.tQQAspNetUserRoles
    (UserId, RoleId, UseQQ, ManageQQ, ManageView, SettingsAdmin, SecurityAdmin, UpdateAppData, ManageFunction)
SELECT N'00000000-0000-0000-0000-000000000001', t.RoleID, t.UseQQ, t.ManageQQ, t.ManageView, t.SettingsAdmin,
       t.SecurityAdmin, t.UpdateAppData, t.ManageFunction
FROM dbo.tQQAspNetUserRoleTemplates t
WHERE t.RoleID = N'6';

INSERT INTO dbo.tQQSecurityOption
    (AspNetUserId, IsPasswordExpired, PasswordEffectiveDays, RequiredLength, RequireDigit, RequireLowerCase,
     RequireUpperCase, RequireNonLetterOrDigit, RequestChangePassword, PasswordCreatedDate) VALUES
    (N'00000000-0000-0000-0000-000000000001', 0, 90, 8, 1, 1, 1, 1, 0, GETDATE());
GO
