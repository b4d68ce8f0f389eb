-- EQQuery on MariaDB/MySQL: the tables the back end reads and writes (the names of the entity
-- classes of MySQLContext; the server runs with lower_case_table_names=1, so names are stored in
-- lower case) and the rows it needs to start. Runs as the database administrator; the database is
-- made again from nothing.

DROP DATABASE IF EXISTS EQQuery;
CREATE DATABASE EQQuery CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;
USE EQQuery;

-- ===== Users, roles and their settings =====

CREATE TABLE tqqdatabase (
    `DatabaseId`     int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `ServerInstance` longtext,
    `Database`       longtext,
    `Schema`         longtext,
    `IsActive`       tinyint(1) NOT NULL DEFAULT true
);

CREATE TABLE tqqaspnetusers (
    `Id`                   varchar(128) PRIMARY KEY,
    `OwnName`              longtext,
    `Email`                varchar(256),
    `EmailConfirmed`       tinyint(1) NOT NULL DEFAULT false,
    `PasswordHash`         longtext,
    `SecurityStamp`        longtext,
    `PhoneNumber`          longtext,
    `PhoneNumberConfirmed` tinyint(1) NOT NULL DEFAULT false,
    `TwoFactorEnabled`     tinyint(1) NOT NULL DEFAULT false,
    `LockoutEndDateUtc`    datetime,
    `LockoutEnabled`       tinyint(1) NOT NULL DEFAULT false,
    `AccessFailedCount`    integer NOT NULL DEFAULT 0,
    `UserName`             varchar(256) NOT NULL UNIQUE,
    `TokenEmailConfirmed`  longtext,
    `DatabaseId`           integer,
    `DefaultPassword`      tinyint(1),
    `OTPCode`              longtext,
    `OTPCreatedDate`       datetime,
    `OTPSecretKey`         longtext
);

CREATE TABLE tqqaspnetroles (
    `Id`   varchar(128) PRIMARY KEY,
    `Name` varchar(256) NOT NULL UNIQUE
);

CREATE TABLE tqqaspnetuserclaims (
    `Id`         int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `UserId`     varchar(128) NOT NULL,
    `ClaimType`  longtext,
    `ClaimValue` longtext
);

CREATE TABLE tqqaspnetuserlogins (
    `LoginProvider` varchar(128) NOT NULL,
    `ProviderKey`   varchar(128) NOT NULL,
    `UserId`        varchar(128) NOT NULL,
    PRIMARY KEY (`LoginProvider`, `ProviderKey`, `UserId`)
);

-- Permission flags per area: 0 none, 1 view, 2 use.
CREATE TABLE tqqaspnetuserroles (
    `UserId`         varchar(128) NOT NULL,
    `RoleId`         varchar(128) NOT NULL,
    `UseQQ`          tinyint unsigned NOT NULL DEFAULT 0,
    `ManageQQ`       tinyint unsigned NOT NULL DEFAULT 0,
    `ManageView`     tinyint unsigned NOT NULL DEFAULT 0,
    `SettingsAdmin`  tinyint unsigned NOT NULL DEFAULT 0,
    `SecurityAdmin`  tinyint unsigned NOT NULL DEFAULT 0,
    `UpdateAppData`  tinyint unsigned NOT NULL DEFAULT 0,
    `ManageFunction` tinyint unsigned NOT NULL DEFAULT 0,
    PRIMARY KEY (`UserId`, `RoleId`)
);

CREATE TABLE tqqaspnetuserroletemplates (
    `RoleID`         varchar(128) PRIMARY KEY,
    `UseQQ`          tinyint unsigned NOT NULL DEFAULT 0,
    `ManageQQ`       tinyint unsigned NOT NULL DEFAULT 0,
    `ManageView`     tinyint unsigned NOT NULL DEFAULT 0,
    `SettingsAdmin`  tinyint unsigned NOT NULL DEFAULT 0,
    `SecurityAdmin`  tinyint unsigned NOT NULL DEFAULT 0,
    `UpdateAppData`  tinyint unsigned NOT NULL DEFAULT 0,
    `ManageFunction` tinyint unsigned NOT NULL DEFAULT 0
);

-- The per-role user-detail switches and the per-user details Account/UpdateSecurityUser writes
-- (tQQRoleTemplate, tQQUserDetail, tQQUserEmailPassword of the SQL Server scripts).
CREATE TABLE tqqroletemplate (
    `RoleId`                      varchar(128) PRIMARY KEY,
    `ProjectNumberEnabled`        tinyint(1) NOT NULL DEFAULT false,
    `ProjectNameEnabled`          tinyint(1) NOT NULL DEFAULT false,
    `JobNumberEnabled`            tinyint(1) NOT NULL DEFAULT false,
    `UserGroupEnabled`            tinyint(1) NOT NULL DEFAULT false,
    `SalesNumberEnabled`          tinyint(1) NOT NULL DEFAULT false,
    `CanHidePassword`             tinyint(1) NOT NULL DEFAULT false,
    `WeeklyReportSettingEnabled`  tinyint(1) NOT NULL DEFAULT false,
    `GeneralReportSettingEnabled` tinyint(1) NOT NULL DEFAULT false,
    `AccessByDatabase`            tinyint(1) NOT NULL DEFAULT false,
    `Disabled`                    tinyint(1),
    `DisabledReason`              longtext,
    `ListCaptionRightItem`        longtext
);

CREATE TABLE tqquserdetail (
    `UserId`                      varchar(128) PRIMARY KEY,
    `OwnName`                     longtext,
    `ProjectNumberEnabled`        tinyint(1) NOT NULL DEFAULT false,
    `ProjectNameEnabled`          tinyint(1) NOT NULL DEFAULT false,
    `JobNumberEnabled`            tinyint(1) NOT NULL DEFAULT false,
    `UserGroupEnabled`            tinyint(1) NOT NULL DEFAULT false,
    `SalesNumberEnabled`          tinyint(1) NOT NULL DEFAULT false,
    `CommentsEnabled`             tinyint(1) NOT NULL DEFAULT false,
    `CanHidePassword`             tinyint(1) NOT NULL DEFAULT false,
    `WeeklyReportSettingEnabled`  tinyint(1) NOT NULL DEFAULT false,
    `GeneralReportSettingEnabled` tinyint(1) NOT NULL DEFAULT false,
    `AccessByDatabase`            tinyint(1) NOT NULL DEFAULT false,
    `Disabled`                    tinyint(1) NOT NULL DEFAULT false,
    `DisabledReason`              longtext,
    `ListCaptionRightItem`        longtext
);

CREATE TABLE tqqaspnetuserroleemailpassword (
    `Id`        int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `UserId`    varchar(128),
    `Email`     varchar(256),
    `xPassword` longtext
);

CREATE TABLE tqqsecurityoption (
    `Id`                      int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `AspNetUserId`            varchar(128),
    `IsPasswordExpired`       tinyint(1) NOT NULL DEFAULT false,
    `PasswordEffectiveDays`   integer,
    `CreatedDate`             datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `LastModifiedDate`        datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `RequiredLength`          integer,
    `RequireDigit`            tinyint(1),
    `RequireLowerCase`        tinyint(1),
    `RequireUpperCase`        tinyint(1),
    `RequireNonLetterOrDigit` tinyint(1),
    `RequestChangePassword`   tinyint(1),
    `PasswordCreatedDate`     datetime,
    `EnableLDAP`              tinyint(1),
    `RequireActivation`       tinyint(1)
);

-- The e-mail templates and the per-user notification settings Account/CreateSecurityUser reads
-- and writes (tQQEmailTemplate, tQQUserNotificationSetting of the SQL Server scripts).
CREATE TABLE tqqemailtemplate (
    `Id`            int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `TemplateUsage` longtext,
    `GUIDPattern`   longtext
);

CREATE TABLE tqqusernotificationsetting (
    `GUID`                                      varchar(128) PRIMARY KEY,
    `UserId`                                    varchar(128),
    `EmailNotificationGUID`                     longtext,
    `EmailNotificationUniqueGUID`               longtext,
    `CheckExpiration`                           tinyint(1) NOT NULL DEFAULT false,
    `CheckConcurrent`                           tinyint(1) NOT NULL DEFAULT false,
    `ExpirationDaysFromList`                    longtext,
    `ConcurrentNotLessThanValue`                int NOT NULL DEFAULT 0,
    `TriggerNotificationLastExpired`            tinyint(1) NOT NULL DEFAULT false,
    `TriggerNotificationMaintenanceExpired`     tinyint(1) NOT NULL DEFAULT false,
    `TriggerNotificationChangePassword`         tinyint(1) NOT NULL DEFAULT false,
    `TriggerNotificationNewUser`                tinyint(1) NOT NULL DEFAULT false,
    `TriggerNotificationMaxNotificationReached` tinyint(1) NOT NULL DEFAULT false,
    `TriggerNotificationPersonalDBExceedMax`    tinyint(1) NOT NULL DEFAULT false,
    `LastLoginNotification`                     datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ReadOnly`                                  tinyint(1) NOT NULL DEFAULT false,
    `AddedToEmailCampaign`                      tinyint(1) NOT NULL DEFAULT false,
    `CheckOverrideCheckIfSent`                  tinyint(1) NOT NULL DEFAULT false,
    `created_by`                                longtext,
    `created_date`                              datetime,
    `modified_by`                               longtext,
    `modified_date`                             datetime,
    `deleted_by`                                longtext,
    `deleted_date`                              datetime,
    `IsDeleted`                                 tinyint(1) NOT NULL DEFAULT false
);

CREATE TABLE tqqdefaultpasswordsetting (
    `Id`                      int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `PasswordDefault`         longtext,
    `RequireLength`           integer NOT NULL DEFAULT 8,
    `RequireDigit`            tinyint(1) NOT NULL DEFAULT true,
    `RequireNonLetterOrDigit` tinyint(1) NOT NULL DEFAULT true,
    `RequireLowercase`        tinyint(1) NOT NULL DEFAULT true,
    `RequireUppercase`        tinyint(1) NOT NULL DEFAULT true,
    `PasswordEffectiveDays`   integer NOT NULL DEFAULT 90,
    `ApplyPasswordExpiration` tinyint(1) NOT NULL DEFAULT false
);

CREATE TABLE tqquserdatabase (
    `UserDatabaseId` int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `DatabaseId`     integer NOT NULL,
    `UserId`         varchar(128) NOT NULL
);

CREATE TABLE tqqloginhistory (
    `Id`         int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `UserId`     varchar(128),
    `DatabaseId` integer NOT NULL,
    `IPAddress`  longtext,
    `LoginDate`  datetime NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE tqqpermission (
    `PermissionId` int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `Permission`   longtext
);

CREATE TABLE tqqapikey (
    `ApiKeyId`        int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `KeyId`           varchar(64) NOT NULL UNIQUE,
    `SecretHash`      longtext NOT NULL,
    `KeySuffix`       varchar(8),
    `UserId`          varchar(128) NOT NULL,
    `DisplayName`     varchar(256),
    `IsActive`        tinyint(1) NOT NULL DEFAULT true,
    `ExpiresAt`       datetime,
    `CreatedAt`       datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `LastUsedAt`      datetime,
    `DateLastChanged` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE tqqmfadevices (
    `Id`                char(36) NOT NULL PRIMARY KEY,
    `UserId`            varchar(128) NOT NULL,
    `DeviceType`        varchar(50) NOT NULL,
    `DeviceName`        varchar(100) NOT NULL,
    `SecretKey`         varchar(500),
    `PhoneNumber`       varchar(20),
    `Email`             varchar(255),
    `IsActive`          tinyint(1) NOT NULL DEFAULT true,
    `IsVerified`        tinyint(1) NOT NULL DEFAULT false,
    `IsPrimary`         tinyint(1) NOT NULL DEFAULT false,
    `CreatedAt`         datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `LastUsedAt`        datetime,
    `DeviceFingerprint` varchar(50)
);

CREATE TABLE tqqmfasessions (
    `Id`            char(36) NOT NULL PRIMARY KEY,
    `UserId`        varchar(128) NOT NULL,
    `SessionToken`  varchar(255) NOT NULL,
    `ChallengeType` varchar(50) NOT NULL,
    `IsCompleted`   tinyint(1) NOT NULL DEFAULT false,
    `CreatedAt`     datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ExpiresAt`     datetime NOT NULL,
    `CompletedAt`   datetime,
    `AttemptCount`  integer NOT NULL DEFAULT 0,
    `MaxAttempts`   integer NOT NULL DEFAULT 3,
    `IpAddress`     varchar(50),
    `UserAgent`     varchar(500)
);

CREATE TABLE tqqmfaverificationcodes (
    `Id`        char(36) NOT NULL PRIMARY KEY,
    `UserId`    varchar(128) NOT NULL,
    `Code`      varchar(10) NOT NULL,
    `CodeType`  varchar(50) NOT NULL,
    `Target`    varchar(255),
    `IsUsed`    tinyint(1) NOT NULL DEFAULT false,
    `CreatedAt` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `UsedAt`    datetime,
    `ExpiresAt` datetime NOT NULL,
    `IpAddress` varchar(50)
);

-- ===== Settings =====

CREATE TABLE tqqcontrol (
    `ControlId`                  int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `IsDefault`                  tinyint(1) NOT NULL DEFAULT false,
    `SourceServerName`           longtext,
    `SourceSchema`               longtext,
    `SourceDatabase`             longtext,
    `SavedSQLObjectsFolderPath`  longtext,
    `LargeQueryResultThreshhold` integer NOT NULL DEFAULT 0,
    `ParameterListTypeLimit`     integer NOT NULL DEFAULT 0,
    `DateCreated`                datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `DateLastChanged`            datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ExpireTime`                 integer,
    `CreatedBy`                  longtext,
    `ChangedBy`                  longtext,
    `InstalledBuildLevel`        longtext,
    `LimitRowExcelPerSheet`      integer
);

-- SettingKey is unique: the installer writes with ON DUPLICATE KEY UPDATE.
CREATE TABLE tqqappsettings (
    `Id`               int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `SettingKey`       varchar(256) NOT NULL UNIQUE,
    `SettingValue`     longtext,
    `Category`         varchar(100),
    `Description`      varchar(500),
    `DataType`         varchar(50),
    `IsEncrypted`      tinyint(1) NOT NULL DEFAULT false,
    `IsActive`         tinyint(1) NOT NULL DEFAULT true,
    `CreatedDate`      datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `LastModifiedDate` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ModifiedBy`       varchar(128)
);

-- ===== Lookups =====

CREATE TABLE tqqstatus (
    `StatusId`          integer PRIMARY KEY,
    `StatusDescription` longtext
);

CREATE TABLE tqqjointype (
    `JoinTypeId`          int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `JoinTypeDescription` longtext
);

CREATE TABLE tqqconditiontype (
    `ConditionTypeId`   int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `ConditionTypeDesc` longtext,
    `Label`             longtext
);

CREATE TABLE tqqsqldatatype (
    `DataTypeId` int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `DataType`   longtext,
    `Category`   longtext,
    `ExcelOK`    tinyint(1) NOT NULL DEFAULT true
);

CREATE TABLE tqqconditiondatatype (
    `ConditionDataTypeId` int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `DataTypeId`          integer NOT NULL,
    `ConditionTypeId`     integer NOT NULL
);

CREATE TABLE tqqnonexceldatatype (
    `NonExportableDataType` varchar(128) PRIMARY KEY
);

CREATE TABLE tqqtypequery (
    `QuickQueryTypeKey` int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `QuickQueryType`    longtext,
    `IsActive`          tinyint(1) NOT NULL DEFAULT true
);

CREATE TABLE tqqtypequerybydatabase (
    `DatabaseId`        integer NOT NULL,
    `QuickQueryTypeKey` integer NOT NULL,
    PRIMARY KEY (`DatabaseId`, `QuickQueryTypeKey`)
);

CREATE TABLE tqqtypesql (
    `SQLTypeKey` int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `SQLType`    longtext
);

-- ===== Client database tables and columns =====

CREATE TABLE tqqtable (
    `TableId`          int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `DatabaseId`       integer NOT NULL,
    `TableName`        longtext,
    `TableDescription` longtext,
    `IsActive`         tinyint(1) NOT NULL DEFAULT true
);

CREATE TABLE tqqtablecolumn (
    `TableColumnId` int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `TableId`       integer NOT NULL,
    `ColumnName`    longtext,
    `ISDataType`    longtext,
    `ISMaxChar`     integer,
    `ISPrecision`   integer,
    `ISScale`       integer
);

-- ===== Saved queries =====

CREATE TABLE tqqsqlexec (
    `SQLExecId`                int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `SQLName`                  longtext,
    `ProcName`                 longtext,
    `SourceServerName`         longtext,
    `SQLCatalog`               longtext,
    `SQLSchema`                longtext,
    `FromObjectName`           longtext,
    `SQLComment`               longtext,
    `SQLTip`                   longtext,
    `QuickQueryTypeKey`        integer NOT NULL,
    `SQLTypeKey`               integer NOT NULL,
    `AppId`                    integer NOT NULL DEFAULT 0,
    `FnId`                     integer,
    `StatusId`                 integer,
    `CreatedBy`                longtext,
    `DateCreated`              datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ChangedBy`                longtext,
    `DateLastChanged`          datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `HasGrouping`              tinyint(1) NOT NULL DEFAULT false,
    `DropStatement`            longtext,
    `CreateSegment`            longtext,
    `ParameterSegment`         longtext,
    `AsBeginInitializeSegment` longtext,
    `ProcessParams`            longtext,
    `SelectStatement`          longtext,
    `StaticWhere`              longtext,
    `DynamicWhere`             longtext,
    `SortBy`                   longtext,
    `ProcEnd`                  longtext,
    `Epilogue`                 longtext,
    `HasPivot`                 tinyint(1),
    `PivotListAggregateOption` longtext,
    `PivotListAggregateField`  longtext,
    `PivotListForField`        longtext,
    `PivotResultDataOption`    longtext,
    `PivotResultDataFields`    longtext,
    `PivotExpressionBlock`     longtext,
    `TwoLevelExport`           tinyint(1),
    `CollectionId`             longtext,
    `ExcelTemplateToUse`       longtext,
    `WorksheetToPopulate`      longtext,
    `FirstDataColumn`          integer,
    `ExtraSettingsJson`        longtext
);

CREATE TABLE tqqsqlexecparam (
    `SQLExecId`       integer NOT NULL,
    `ParamSeq`        integer NOT NULL,
    `ParamDataType`   longtext,
    `ParamLabel`      longtext,
    `ParamFieldName`  longtext,
    `RealParamName`   longtext,
    `ParamTip`        longtext,
    `CreatorSeq`      integer NOT NULL DEFAULT 0,
    `ColumnName`      longtext,
    `ParamType`       longtext,
    `IsRequired`      tinyint(1) NOT NULL DEFAULT false,
    `MaxEntries`      integer,
    `MinRequired`     integer,
    `IsDataType`      longtext,
    `IsMaxChar`       integer,
    `IsPrecision`     integer,
    `ParamScale`      integer,
    `CreatedBy`       longtext,
    `DateCreated`     datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ChangedBy`       longtext,
    `DateLastChanged` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (`SQLExecId`, `ParamSeq`)
);

CREATE TABLE tqqsqlcreatorcolumn (
    `SQLExecId`         integer NOT NULL,
    `SeqNo`             integer NOT NULL,
    `ExcelColumn`       longtext,
    `ColumnName`        longtext,
    `NewColumnName`     longtext,
    `GroupingOption`    longtext,
    `ISDataType`        longtext,
    `ISMaxChar`         integer,
    `DisplayOnOutput`   tinyint(1),
    `CreatedBy`         longtext,
    `DateCreated`       datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ChangedBy`         longtext,
    `DateLastChanged`   datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `Expression`        longtext,
    `NewColumnDataType` longtext,
    `CIROption`         longtext,
    `FunctionId`        integer,
    `HasFunction`       tinyint(1) NOT NULL DEFAULT false,
    PRIMARY KEY (`SQLExecId`, `SeqNo`)
);

CREATE TABLE tqqsqlcreatorparam (
    `SQLExecId`       integer NOT NULL,
    `CreatorSeq`      integer NOT NULL,
    `ColumnName`      longtext,
    `ParamType`       longtext,
    `ParamRequired`   longtext,
    `ParamTip`        longtext,
    `MaxEntries`      integer,
    `MinRequired`     integer,
    `ISDataType`      longtext,
    `ISMaxChar`       integer,
    `ISPrecision`     integer,
    `ISScale`         integer,
    `CreatedBy`       longtext,
    `DateCreated`     datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ChangedBy`       longtext,
    `DateLastChanged` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (`SQLExecId`, `CreatorSeq`)
);

CREATE TABLE tqqsqlcreatorsortby (
    `SQLExecId`       integer NOT NULL,
    `CreatorSeq`      integer NOT NULL,
    `ColumnName`      longtext,
    `SortType`        longtext,
    `CreatedBy`       longtext,
    `DateCreated`     datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ChangedBy`       longtext,
    `DateLastChanged` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (`SQLExecId`, `CreatorSeq`)
);

CREATE TABLE tqqsqlcreatorstaticwhere (
    `SQLExecId`       integer NOT NULL,
    `CreatorSeq`      integer NOT NULL,
    `ColumnName`      longtext,
    `ConditionType`   longtext,
    `FromValue`       longtext,
    `ToValue`         longtext,
    `ISDataType`      longtext,
    `ISMaxChar`       integer,
    `ISPrecision`     integer,
    `ISScale`         integer,
    `CreatedBy`       longtext,
    `DateCreated`     datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ChangedBy`       longtext,
    `DateLastChanged` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `FunctionId`      integer,
    `HasFunction`     tinyint(1) NOT NULL DEFAULT false,
    PRIMARY KEY (`SQLExecId`, `CreatorSeq`)
);

-- ===== Saved views =====

CREATE TABLE tqqsqlview (
    `SQLViewId`         int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `SQLName`           longtext,
    `ViewName`          longtext,
    `SourceServerName`  longtext,
    `SQLCatalog`        longtext,
    `SQLSchema`         longtext,
    `SQLComment`        longtext,
    `SQLTip`            longtext,
    `AppId`             integer NOT NULL DEFAULT 0,
    `FnId`              integer,
    `StatusId`          integer,
    `CreatedBy`         longtext,
    `DateCreated`       datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ChangedBy`         longtext,
    `DateLastChanged`   datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ViewContent`       longtext,
    `SourceDatabaseIDs` longtext,
    `DropStatement`     longtext,
    `CreateSegment`     longtext,
    `IsCreatedView`     tinyint(1),
    `IncludeViews`      tinyint(1) NOT NULL DEFAULT false,
    `IsUnionAll`        tinyint(1) NOT NULL DEFAULT false
);

CREATE TABLE tqqsqlviewtable (
    `SQLViewTableId`     int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `SQLViewId`          integer NOT NULL,
    `TableAlias`         longtext,
    `CreatedBy`          longtext,
    `DateCreated`        datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ChangedBy`          longtext,
    `DateLastChanged`    datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `TableId`            integer NOT NULL,
    `IsControllingTable` tinyint(1),
    `OrderIndex`         integer NOT NULL DEFAULT 0
);

CREATE TABLE tqqsqlviewcolumn (
    `SQLViewColumnId` int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `SQLViewId`       integer NOT NULL,
    `ExcelColumn`     longtext,
    `SQLViewTableId`  integer,
    `NewColumnName`   longtext,
    `CreatedBy`       longtext,
    `DateCreated`     datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ChangedBy`       longtext,
    `DateLastChanged` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `DisplayOnOutput` tinyint(1),
    `TableColumnId`   integer,
    `CustomColumn`    longtext,
    `Expression`      longtext,
    `FunctionId`      integer,
    `HasFunction`     tinyint(1) NOT NULL DEFAULT false
);

CREATE TABLE tqqsqlviewcondition (
    `SQLViewConditionId` int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `SQLViewId`          integer NOT NULL,
    `SQLViewTableId`     integer,
    `FromValue`          longtext,
    `ToValue`            longtext,
    `CreatedBy`          longtext,
    `DateCreated`        datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ChangedBy`          longtext,
    `DateLastChanged`    datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `TableColumnId`      integer,
    `ConditionTypeId`    integer NOT NULL,
    `CustomCondition`    longtext,
    `NewColumnDataType`  longtext,
    `FunctionId`         integer,
    `HasFunction`        tinyint(1) NOT NULL DEFAULT false
);

CREATE TABLE tqqsqlviewjoincolumn (
    `SQLViewJoinColumnId` int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `CreatedBy`           longtext,
    `DateCreated`         datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `ChangedBy`           longtext,
    `DateLastChanged`     datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `LeftViewTableId`     integer,
    `RightViewTableId`    integer,
    `SQLViewId`           integer NOT NULL,
    `JoinTypeId`          integer NOT NULL,
    `LeftTableColumnId`   integer,
    `RightTableColumnId`  integer,
    `LeftJoinClause`      longtext,
    `RightJoinClause`     longtext
);

-- ===== SQL functions =====

CREATE TABLE tqqsqlfunction (
    `FunctionId`      int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `FunctionName`    longtext,
    `WrapperTemplate` longtext,
    `IsScalar`        tinyint(1) NOT NULL DEFAULT true,
    `Description`     longtext,
    `DatabaseTypes`   longtext,
    `IsActive`        tinyint(1) NOT NULL DEFAULT true,
    `RequiresRole`    longtext,
    `SQLCatalog`      longtext,
    `SQLSchema`       longtext,
    `CreatedDate`     datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `CreatedBy`       longtext,
    `ModifiedDate`    datetime,
    `ModifiedBy`      longtext
);

CREATE TABLE tqqsqlfunctioncategory (
    `FunctionCategoryId` int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `FunctionCategory`   longtext,
    `CreatedDate`        datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `CreatedBy`          longtext,
    `ModifiedDate`       datetime,
    `ModifiedBy`         longtext
);

CREATE TABLE tqqsqlfunctioncattag (
    `Id`                 int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `FunctionId`         integer NOT NULL,
    `FunctionCategoryId` integer NOT NULL
);

CREATE TABLE tqqsqlfunctionparameter (
    `ParameterId`    int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `FunctionId`     integer NOT NULL,
    `ParameterName`  longtext,
    `ParameterType`  longtext,
    `DataType`       longtext,
    `IsRequired`     tinyint(1) NOT NULL DEFAULT false,
    `DefaultValue`   longtext,
    `ParameterOrder` integer NOT NULL DEFAULT 0,
    `Description`    longtext,
    `ValidationRule` longtext
);

CREATE TABLE tqqsqlfunctionrelation (
    `RelationId`          int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `FunctionId`          integer NOT NULL,
    `SQLViewId`           integer,
    `SQLExecId`           integer,
    `SQLViewConditionId`  integer,
    `SQLQueryConditionId` integer,
    `SQLViewColumnId`     integer,
    `QueryColumnId`       integer,
    `RelationType`        longtext,
    `ArgsJson`            longtext,
    `OrderIndex`          integer NOT NULL DEFAULT 0,
    `Notes`               longtext,
    `ApplyFunctionTo`     longtext,
    `CreatedDate`         datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `CreatedBy`           longtext
);

CREATE TABLE tqqsqlfunctionsyntax (
    `SyntaxId`        int NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `FunctionId`      integer NOT NULL,
    `DatabaseType`    longtext,
    `SyntaxTemplate`  longtext,
    `FunctionContent` longtext
);

-- ===== Background jobs, audit and errors =====

CREATE TABLE tqqbackgroundjob (
    `BackgroundJobId` bigint NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `UserId`          varchar(128) NOT NULL,
    `DatabaseId`      integer NOT NULL,
    `JobType`         varchar(50) NOT NULL,
    `ObjectId`        integer NOT NULL,
    `ObjectName`      varchar(256),
    `Status`          varchar(20) NOT NULL,
    `FileType`        varchar(20),
    `ParametersJson`  longtext,
    `FilePath`        varchar(500),
    `FileName`        varchar(256),
    `ErrorMessage`    longtext,
    `TotalItems`      integer,
    `ProgressMessage` varchar(500),
    `CreatedDate`     datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `StartedDate`     datetime,
    `CompletedDate`   datetime,
    `ExpiresDate`     datetime NOT NULL
);
-- Build 119: the expiry clean-up filters on ExpiresDate (3_Upgrade/5-2-119 adds it to older installs).
CREATE INDEX IX_tqqbackgroundjob_ExpiresDate ON tqqbackgroundjob (`ExpiresDate`);

-- Timestamp is filled by the database (the entity marks it computed).
CREATE TABLE tqqauditlog (
    `AuditId`    bigint NOT NULL AUTO_INCREMENT PRIMARY KEY,
    `UserId`     varchar(128),
    `Action`     varchar(100) NOT NULL,
    `EntityType` varchar(50) NOT NULL,
    `EntityId`   varchar(1000),
    `Details`    longtext,
    `IPAddress`  varchar(45),
    `UserAgent`  varchar(500),
    `DatabaseId` integer,
    `Timestamp`  datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,
    `SessionId`  varchar(128)
);
CREATE INDEX IX_tqqauditlog_Timestamp ON tqqauditlog (`Timestamp`);

CREATE TABLE tqqerrorlog (
    `ErrorId`       char(36) NOT NULL PRIMARY KEY,
    `Application`   longtext,
    `Host`          longtext,
    `Type`          longtext,
    `Source`        longtext,
    `Message`       longtext,
    `User`          longtext,
    `StatusCode`    integer NOT NULL DEFAULT 0,
    `TimeUtc`       datetime NOT NULL DEFAULT (UTC_TIMESTAMP()),
    `Sequence`      int NOT NULL AUTO_INCREMENT UNIQUE,
    `AllXml`        longtext,
    `CorrelationId` longtext
);

-- =====================================================================================
-- Rows the back end needs from the start
-- =====================================================================================

-- Statuses of saved queries and views (StatusDescription is what the code looks them up by).
INSERT INTO tqqstatus (`StatusId`, `StatusDescription`) VALUES
    (1, 'In Process'),
    (2, 'All Saved'),
    (4, 'Generated'),
    (128, 'Active'),
    (256, 'Inactive'),
    (512, 'Void');

INSERT INTO tqqjointype (`JoinTypeId`, `JoinTypeDescription`) VALUES
    (1, 'INNER JOIN'),
    (2, 'LEFT JOIN'),
    (3, 'RIGHT JOIN'),
    (4, 'FULL JOIN');

INSERT INTO tqqconditiontype (`ConditionTypeId`, `ConditionTypeDesc`, `Label`) VALUES
    (1, 'Is Equal To', 'IsEqualTo'),
    (2, 'Is Not Equal To', 'IsNotEqualTo'),
    (3, 'Is Less Than', 'IsLessThan'),
    (4, 'Is Less Than Or Equal To', 'IsLessThanOrEqualTo'),
    (5, 'Contains', 'Contains'),
    (6, 'Does Not Contain', 'DoesNotContain'),
    (7, 'Begins With', 'BeginsWith'),
    (8, 'Does Not Begin With', 'DoesNotBeginWith'),
    (9, 'Ends With', 'EndsWith'),
    (10, 'Does Not End With', 'DoesNotEndWith'),
    (11, 'List Include', 'ListInclude'),
    (12, 'List Exclude', 'ListExclude'),
    (13, 'Is Null Or Not Null', 'IsNullOrNotNull'),
    (14, 'From To Range', 'FromToRange'),
    (15, 'Output', 'Output');

INSERT INTO tqqsqldatatype (`DataTypeId`, `DataType`, `Category`, `ExcelOK`) VALUES
    (1, 'tinyint', 'Number', true),
    (2, 'smallint', 'Number', true),
    (3, 'int', 'Number', true),
    (4, 'bigint', 'Number', true),
    (5, 'decimal', 'Number', true),
    (6, 'float', 'Number', true),
    (7, 'double', 'Number', true),
    (8, 'varchar', 'Text', true),
    (9, 'char', 'Text', true),
    (10, 'text', 'Text', true),
    (11, 'longtext', 'Text', true),
    (12, 'date', 'Date', true),
    (13, 'datetime', 'Date', true),
    (14, 'timestamp', 'Date', true),
    (15, 'time', 'Date', true),
    (16, 'bit', 'Boolean', true),
    (17, 'blob', 'Binary', false),
    (18, 'longblob', 'Binary', false),
    (19, 'varbinary', 'Binary', false),
    (20, 'json', 'Text', false);

-- Which conditions each data type offers (ids as Constants.ConditionType): text types get the
-- text conditions, numbers and dates the comparisons and the range; every type gets equality,
-- lists, null checks and output.
INSERT INTO tqqconditiondatatype (`DataTypeId`, `ConditionTypeId`)
SELECT d.`DataTypeId`, c.`ConditionTypeId`
FROM tqqsqldatatype d
CROSS JOIN tqqconditiontype c
WHERE c.`ConditionTypeId` IN (1, 2, 11, 12, 13, 15)
   OR (d.`Category` = 'Text' AND c.`ConditionTypeId` BETWEEN 5 AND 10)
   OR (d.`Category` IN ('Number', 'Date') AND c.`ConditionTypeId` IN (3, 4, 14))
ORDER BY d.`DataTypeId`, c.`ConditionTypeId`;

INSERT INTO tqqnonexceldatatype (`NonExportableDataType`) VALUES
    ('blob'), ('longblob'), ('varbinary'), ('json');

INSERT INTO tqqtypequery (`QuickQueryTypeKey`, `QuickQueryType`, `IsActive`) VALUES
    (1, 'Who or What', true),
    (2, 'Data Audit', true);

INSERT INTO tqqtypesql (`SQLTypeKey`, `SQLType`) VALUES
    (1, 'Recordset'),
    (2, 'Update');

INSERT INTO tqqpermission (`PermissionId`, `Permission`) VALUES
    (1, 'UseQQ'),
    (2, 'ManageQQ'),
    (3, 'ManageView'),
    (4, 'SettingsAdmin'),
    (5, 'SecurityAdmin'),
    (6, 'UpdateAppData'),
    (7, 'ManageFunction');

-- Roles: the Id is the role's level in Constants.PELRIMEXPermissionLevel (VIEWER 3, CONTRIBUTOR 4,
-- ADMINISTRATOR 5, SUPERADMIN 6); the template holds the flags (0 none, 1 View, 2 Use) a new user
-- of that role gets.
INSERT INTO tqqaspnetroles (`Id`, `Name`) VALUES
    ('3', 'Viewer'),
    ('4', 'Contributor'),
    ('5', 'Administrator'),
    ('6', 'SuperAdmin');

INSERT INTO tqqaspnetuserroletemplates
    (`RoleID`, `UseQQ`, `ManageQQ`, `ManageView`, `SettingsAdmin`, `SecurityAdmin`, `UpdateAppData`, `ManageFunction`) VALUES
    ('3', 2, 1, 1, 0, 0, 0, 1),
    ('4', 2, 2, 2, 1, 0, 1, 2),
    ('5', 2, 2, 2, 2, 2, 2, 2),
    ('6', 2, 2, 2, 2, 2, 2, 2);

-- The password rule for new users, and the default password given on a reset.
INSERT INTO tqqdefaultpasswordsetting
    (`Id`, `PasswordDefault`, `RequireLength`, `RequireDigit`, `RequireNonLetterOrDigit`, `RequireLowercase`,
     `RequireUppercase`, `PasswordEffectiveDays`, `ApplyPasswordExpiration`) VALUES
    (1, 'QuickQuery@123', 8, true, true, true, true, 90, false);

-- The control row. Source server/database and the saved-objects folder are set by the installer's
-- client-data step (pQQSetUpClientData), the build level by its version step.
INSERT INTO tqqcontrol
    (`ControlId`, `IsDefault`, `SourceServerName`, `SourceSchema`, `SourceDatabase`, `SavedSQLObjectsFolderPath`,
     `LargeQueryResultThreshhold`, `ParameterListTypeLimit`, `ExpireTime`, `CreatedBy`, `ChangedBy`,
     `InstalledBuildLevel`, `LimitRowExcelPerSheet`) VALUES
    (1, true, '127.0.0.1', 'PELRIMEXDemo', 'PELRIMEXDemo', '/tmp/PELRIMEX/PELRIMEX_Control/SavedSQLObjects',
     10000, 6, 60, 'Installer', 'Installer', '0-0-0', 1000000);

INSERT INTO tqqappsettings (`SettingKey`, `SettingValue`, `Category`, `Description`, `DataType`, `ModifiedBy`) VALUES
    ('Control:SourceServerName', '127.0.0.1', 'Control', 'Server of the default client database', 'string', 'Installer'),
    ('Control:SourceSchema', 'PELRIMEXDemo', 'Control', 'Schema of the default client database', 'string', 'Installer'),
    ('Control:SourceDatabase', 'PELRIMEXDemo', 'Control', 'Default client database', 'string', 'Installer'),
    ('Control:InstalledBuildLevel', '0-0-0', 'Control', 'Installed build level', 'string', 'Installer'),
    ('Control:ExpireTime', '60', 'Control', 'Token lifetime in minutes', 'int', 'Installer'),
    ('Control:SavedSQLObjectsFolderPath', '/tmp/PELRIMEX/PELRIMEX_Control/SavedSQLObjects', 'Control', 'Folder where generated SQL objects are saved', 'string', 'Installer'),
    ('Control:LargeQueryResultThreshhold', '10000', 'Control', 'Row count from which a result counts as large', 'int', 'Installer'),
    ('Control:ParameterListTypeLimit', '6', 'Control', 'Most entries of a list parameter', 'int', 'Installer'),
    ('Control:LimitRowExcelPerSheet', '1000000', 'Control', 'Most rows per Excel sheet', 'int', 'Installer'),
    ('Otp:Enabled', 'true', 'Otp', 'Second login factor by e-mailed code for users with two-factor on', 'bool', 'Installer'),
    ('Otp:ExpirationSeconds', '7200', 'Otp', 'Lifetime of an e-mailed code in seconds', 'int', 'Installer'),
    ('Otp:TotpIntervalSeconds', '30', 'Otp', 'TOTP time step in seconds', 'int', 'Installer'),
    ('Otp:TotpWindowSteps', '2', 'Otp', 'TOTP steps accepted either side of now', 'int', 'Installer'),
    ('Otp:RememberDeviceEnabled', 'true', 'Otp', 'Offer to remember a verified device', 'bool', 'Installer'),
    ('Otp:RememberDeviceDays', '365', 'Otp', 'Days a verified device is remembered', 'int', 'Installer'),
    ('Otp:MaxAttempts', '5', 'Otp', 'Most code attempts per login', 'int', 'Installer'),
    ('BackgroundJob:MaxConcurrent', '3', 'BackgroundJob', 'Most export jobs run at once', 'int', 'Installer');

-- The first administrator. User name admin, password QuickQuery@123 (the default password above,
-- flagged as such so the first login asks for a new one); the installer sets the e-mail and
-- password it was given. The hash is ASP.NET Identity's (PBKDF2, version 0).
INSERT INTO tqqaspnetusers
    (`Id`, `OwnName`, `Email`, `EmailConfirmed`, `PasswordHash`, `SecurityStamp`, `PhoneNumberConfirmed`,
     `TwoFactorEnabled`, `LockoutEnabled`, `AccessFailedCount`, `UserName`, `DatabaseId`, `DefaultPassword`) VALUES
    ('00000000-0000-0000-0000-000000000001', 'Administrator', 'admin@localhost', true,
     'AFv1bZ4fvd3C1ylq8PSxtXLKKy6HtGZB/3OvobURDNtVNrOxHFFZ3ig/8rLSP5TRwg==', 'c3b1e0a2-5d4f-4a8e-9b7c-2f6d8e1a4b90', false,
     false, false, 0, 'admin', NULL, true);

INSERT INTO tqqaspnetuserroles
    (`UserId`, `RoleId`, `UseQQ`, `ManageQQ`, `ManageView`, `SettingsAdmin`, `SecurityAdmin`, `UpdateAppData`, `ManageFunction`)
SELECT '00000000-0000-0000-0000-000000000001', t.`RoleID`, t.`UseQQ`, t.`ManageQQ`, t.`ManageView`, t.`SettingsAdmin`,
       t.`SecurityAdmin`, t.`UpdateAppData`, t.`ManageFunction`
FROM tqqaspnetuserroletemplates t
WHERE t.`RoleID` = '6';

INSERT INTO tqqsecurityoption
    (`AspNetUserId`, `IsPasswordExpired`, `PasswordEffectiveDays`, `RequiredLength`, `RequireDigit`, `RequireLowerCase`,
     `RequireUpperCase`, `RequireNonLetterOrDigit`, `RequestChangePassword`, `PasswordCreatedDate`) VALUES
    ('00000000-0000-0000-0000-000000000001', false, 90, 8, true, true, true, true, false, now());
