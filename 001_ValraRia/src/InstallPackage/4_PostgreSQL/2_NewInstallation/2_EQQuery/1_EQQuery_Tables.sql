-- EQQuery on PostgreSQL: the tables the back end reads and writes (schema public, quoted mixed-case
-- names as the entity classes of PostgreSQLContext name them) and the rows it needs to start.
-- Runs as PELRIMEXLogin, connected to the EQQuery database, after the installer created the role.

-- ===== Users, roles and their settings =====

CREATE TABLE public."tQQDatabase" (
    "DatabaseId"     serial PRIMARY KEY,
    "ServerInstance" text,
    "Database"       text,
    "Schema"         text,
    "IsActive"       boolean NOT NULL DEFAULT true
);

CREATE TABLE public."tQQAspNetUser" (
    "Id"                   varchar(128) PRIMARY KEY,
    "OwnName"              text,
    "Email"                varchar(256),
    "EmailConfirmed"       boolean NOT NULL DEFAULT false,
    "PasswordHash"         text,
    "SecurityStamp"        text,
    "PhoneNumber"          text,
    "PhoneNumberConfirmed" boolean NOT NULL DEFAULT false,
    "TwoFactorEnabled"     boolean NOT NULL DEFAULT false,
    "LockoutEndDateUtc"    timestamp,
    "LockoutEnabled"       boolean NOT NULL DEFAULT false,
    "AccessFailedCount"    integer NOT NULL DEFAULT 0,
    "UserName"             varchar(256) NOT NULL UNIQUE,
    "TokenEmailConfirmed"  text,
    "DatabaseId"           integer,
    "DefaultPassword"      boolean,
    "OTPCode"              text,
    "OTPCreatedDate"       timestamp,
    "OTPSecretKey"         text
);

CREATE TABLE public."tQQAspNetRole" (
    "Id"   varchar(128) PRIMARY KEY,
    "Name" varchar(256) NOT NULL UNIQUE
);

CREATE TABLE public."tQQAspNetUserClaim" (
    "Id"         serial PRIMARY KEY,
    "UserId"     varchar(128) NOT NULL,
    "ClaimType"  text,
    "ClaimValue" text
);

CREATE TABLE public."tQQAspNetUserLogin" (
    "LoginProvider" varchar(128) NOT NULL,
    "ProviderKey"   varchar(128) NOT NULL,
    "UserId"        varchar(128) NOT NULL,
    PRIMARY KEY ("LoginProvider", "ProviderKey", "UserId")
);

-- Permission flags per area: 0 none, 1 view, 2 use.
CREATE TABLE public."tQQAspNetUserRole" (
    "UserId"         varchar(128) NOT NULL,
    "RoleId"         varchar(128) NOT NULL,
    "UseQQ"          smallint NOT NULL DEFAULT 0,
    "ManageQQ"       smallint NOT NULL DEFAULT 0,
    "ManageView"     smallint NOT NULL DEFAULT 0,
    "SettingsAdmin"  smallint NOT NULL DEFAULT 0,
    "SecurityAdmin"  smallint NOT NULL DEFAULT 0,
    "UpdateAppData"  smallint NOT NULL DEFAULT 0,
    "ManageFunction" smallint NOT NULL DEFAULT 0,
    PRIMARY KEY ("UserId", "RoleId")
);

CREATE TABLE public."tQQAspNetUserRoleTemplate" (
    "RoleID"         varchar(128) PRIMARY KEY,
    "UseQQ"          smallint NOT NULL DEFAULT 0,
    "ManageQQ"       smallint NOT NULL DEFAULT 0,
    "ManageView"     smallint NOT NULL DEFAULT 0,
    "SettingsAdmin"  smallint NOT NULL DEFAULT 0,
    "SecurityAdmin"  smallint NOT NULL DEFAULT 0,
    "UpdateAppData"  smallint NOT NULL DEFAULT 0,
    "ManageFunction" smallint NOT NULL DEFAULT 0
);

CREATE TABLE public."tQQSecurityOption" (
    "Id"                      serial PRIMARY KEY,
    "AspNetUserId"            varchar(128),
    "IsPasswordExpired"       boolean NOT NULL DEFAULT false,
    "PasswordEffectiveDays"   integer,
    "CreatedDate"             timestamp NOT NULL DEFAULT now(),
    "LastModifiedDate"        timestamp NOT NULL DEFAULT now(),
    "RequiredLength"          integer,
    "RequireDigit"            boolean,
    "RequireLowerCase"        boolean,
    "RequireUpperCase"        boolean,
    "RequireNonLetterOrDigit" boolean,
    "RequestChangePassword"   boolean,
    "PasswordCreatedDate"     timestamp
);

CREATE TABLE public."tQQDefaultPasswordSetting" (
    "Id"                      serial PRIMARY KEY,
    "PasswordDefault"         text,
    "RequireLength"           integer NOT NULL DEFAULT 8,
    "RequireDigit"            boolean NOT NULL DEFAULT true,
    "RequireNonLetterOrDigit" boolean NOT NULL DEFAULT true,
    "RequireLowercase"        boolean NOT NULL DEFAULT true,
    "RequireUppercase"        boolean NOT NULL DEFAULT true,
    "PasswordEffectiveDays"   integer NOT NULL DEFAULT 90,
    "ApplyPasswordExpiration" boolean NOT NULL DEFAULT false
);

CREATE TABLE public."tQQUserDatabase" (
    "UserDatabaseId" serial PRIMARY KEY,
    "DatabaseId"     integer NOT NULL,
    "UserId"         varchar(128) NOT NULL
);

CREATE TABLE public."tQQLoginHistory" (
    "Id"         serial PRIMARY KEY,
    "UserId"     varchar(128),
    "DatabaseId" integer NOT NULL,
    "IPAddress"  text,
    "LoginDate"  timestamp NOT NULL DEFAULT now()
);

CREATE TABLE public."tQQPermission" (
    "PermissionId" serial PRIMARY KEY,
    "Permission"   text
);

CREATE TABLE public."tQQApiKey" (
    "ApiKeyId"        serial PRIMARY KEY,
    "KeyId"           varchar(64) NOT NULL UNIQUE,
    "SecretHash"      text NOT NULL,
    "KeySuffix"       varchar(8),
    "UserId"          varchar(128) NOT NULL,
    "DisplayName"     varchar(256),
    "IsActive"        boolean NOT NULL DEFAULT true,
    "ExpiresAt"       timestamp,
    "CreatedAt"       timestamp NOT NULL DEFAULT now(),
    "LastUsedAt"      timestamp,
    "DateLastChanged" timestamp NOT NULL DEFAULT now()
);

CREATE TABLE public."tQQMfaDevices" (
    "Id"                uuid PRIMARY KEY,
    "UserId"            varchar(128) NOT NULL,
    "DeviceType"        varchar(50) NOT NULL,
    "DeviceName"        varchar(100) NOT NULL,
    "SecretKey"         varchar(500),
    "PhoneNumber"       varchar(20),
    "Email"             varchar(255),
    "IsActive"          boolean NOT NULL DEFAULT true,
    "IsVerified"        boolean NOT NULL DEFAULT false,
    "IsPrimary"         boolean NOT NULL DEFAULT false,
    "CreatedAt"         timestamp NOT NULL DEFAULT now(),
    "LastUsedAt"        timestamp,
    "DeviceFingerprint" varchar(50)
);

CREATE TABLE public."tQQMfaSessions" (
    "Id"            uuid PRIMARY KEY,
    "UserId"        varchar(128) NOT NULL,
    "SessionToken"  varchar(255) NOT NULL,
    "ChallengeType" varchar(50) NOT NULL,
    "IsCompleted"   boolean NOT NULL DEFAULT false,
    "CreatedAt"     timestamp NOT NULL DEFAULT now(),
    "ExpiresAt"     timestamp NOT NULL,
    "CompletedAt"   timestamp,
    "AttemptCount"  integer NOT NULL DEFAULT 0,
    "MaxAttempts"   integer NOT NULL DEFAULT 3,
    "IpAddress"     varchar(50),
    "UserAgent"     varchar(500)
);

CREATE TABLE public."tQQMfaVerificationCodes" (
    "Id"        uuid PRIMARY KEY,
    "UserId"    varchar(128) NOT NULL,
    "Code"      varchar(10) NOT NULL,
    "CodeType"  varchar(50) NOT NULL,
    "Target"    varchar(255),
    "IsUsed"    boolean NOT NULL DEFAULT false,
    "CreatedAt" timestamp NOT NULL DEFAULT now(),
    "UsedAt"    timestamp,
    "ExpiresAt" timestamp NOT NULL,
    "IpAddress" varchar(50)
);

-- ===== Settings =====

CREATE TABLE public."tQQControl" (
    "ControlId"                  serial PRIMARY KEY,
    "IsDefault"                  boolean NOT NULL DEFAULT false,
    "SourceServerName"           text,
    "SourceSchema"               text,
    "SourceDatabase"             text,
    "SavedSQLObjectsFolderPath"  text,
    "LargeQueryResultThreshhold" integer NOT NULL DEFAULT 0,
    "ParameterListTypeLimit"     integer NOT NULL DEFAULT 0,
    "DateCreated"                timestamp NOT NULL DEFAULT now(),
    "DateLastChanged"            timestamp NOT NULL DEFAULT now(),
    "ExpireTime"                 integer,
    "CreatedBy"                  text,
    "ChangedBy"                  text,
    "InstalledBuildLevel"        text,
    "LimitRowExcelPerSheet"      integer
);

-- SettingKey is unique: the installer writes with ON CONFLICT ("SettingKey").
CREATE TABLE public."tQQAppSettings" (
    "Id"               serial PRIMARY KEY,
    "SettingKey"       varchar(256) NOT NULL UNIQUE,
    "SettingValue"     text,
    "Category"         varchar(100),
    "Description"      varchar(500),
    "DataType"         varchar(50),
    "IsEncrypted"      boolean NOT NULL DEFAULT false,
    "IsActive"         boolean NOT NULL DEFAULT true,
    "CreatedDate"      timestamp NOT NULL DEFAULT now(),
    "LastModifiedDate" timestamp NOT NULL DEFAULT now(),
    "ModifiedBy"       varchar(128)
);

-- ===== Lookups =====

CREATE TABLE public."tQQStatus" (
    "StatusId"          integer PRIMARY KEY,
    "StatusDescription" text
);

CREATE TABLE public."tQQJoinType" (
    "JoinTypeId"          serial PRIMARY KEY,
    "JoinTypeDescription" text
);

CREATE TABLE public."tQQConditionType" (
    "ConditionTypeId"   serial PRIMARY KEY,
    "ConditionTypeDesc" text,
    "Label"             text
);

CREATE TABLE public."tQQSQLDataType" (
    "DataTypeId" serial PRIMARY KEY,
    "DataType"   text,
    "Category"   text,
    "ExcelOK"    boolean NOT NULL DEFAULT true
);

CREATE TABLE public."tQQConditionDataType" (
    "ConditionDataTypeId" serial PRIMARY KEY,
    "DataTypeId"          integer NOT NULL,
    "ConditionTypeId"     integer NOT NULL
);

CREATE TABLE public."tQQNonExcelDataType" (
    "NonExportableDataType" varchar(128) PRIMARY KEY
);

CREATE TABLE public."tQQTypeQuery" (
    "QuickQueryTypeKey" serial PRIMARY KEY,
    "QuickQueryType"    text,
    "IsActive"          boolean NOT NULL DEFAULT true
);

CREATE TABLE public."tQQTypeQueryByDatabase" (
    "DatabaseId"        integer NOT NULL,
    "QuickQueryTypeKey" integer NOT NULL,
    PRIMARY KEY ("DatabaseId", "QuickQueryTypeKey")
);

CREATE TABLE public."tQQTypeSQL" (
    "SQLTypeKey" serial PRIMARY KEY,
    "SQLType"    text
);

-- ===== Client database tables and columns =====

CREATE TABLE public."tQQTable" (
    "TableId"          serial PRIMARY KEY,
    "DatabaseId"       integer NOT NULL,
    "TableName"        text,
    "TableDescription" text,
    "IsActive"         boolean NOT NULL DEFAULT true
);

CREATE TABLE public."tQQTableColumn" (
    "TableColumnId" serial PRIMARY KEY,
    "TableId"       integer NOT NULL,
    "ColumnName"    text,
    "ISDataType"    text,
    "ISMaxChar"     integer,
    "ISPrecision"   integer,
    "ISScale"       integer
);

-- ===== Saved queries =====

CREATE TABLE public."tQQSQLExec" (
    "SQLExecId"                serial PRIMARY KEY,
    "SQLName"                  text,
    "ProcName"                 text,
    "SourceServerName"         text,
    "SQLCatalog"               text,
    "SQLSchema"                text,
    "FromObjectName"           text,
    "SQLComment"               text,
    "SQLTip"                   text,
    "QuickQueryTypeKey"        integer NOT NULL,
    "SQLTypeKey"               integer NOT NULL,
    "AppId"                    integer NOT NULL DEFAULT 0,
    "FnId"                     integer,
    "StatusId"                 integer,
    "CreatedBy"                text,
    "DateCreated"              timestamp NOT NULL DEFAULT now(),
    "ChangedBy"                text,
    "DateLastChanged"          timestamp NOT NULL DEFAULT now(),
    "HasGrouping"              boolean NOT NULL DEFAULT false,
    "DropStatement"            text,
    "CreateSegment"            text,
    "ParameterSegment"         text,
    "AsBeginInitializeSegment" text,
    "ProcessParams"            text,
    "SelectStatement"          text,
    "StaticWhere"              text,
    "DynamicWhere"             text,
    "SortBy"                   text,
    "ProcEnd"                  text,
    "Epilogue"                 text,
    "HasPivot"                 boolean,
    "PivotListAggregateOption" text,
    "PivotListAggregateField"  text,
    "PivotListForField"        text,
    "PivotResultDataOption"    text,
    "PivotResultDataFields"    text,
    "PivotExpressionBlock"     text,
    "TwoLevelExport"           boolean,
    "CollectionId"             text,
    "ExcelTemplateToUse"       text,
    "WorksheetToPopulate"      text,
    "FirstDataColumn"          integer,
    "ExtraSettingsJson"        text
);

CREATE TABLE public."tQQSQLExecParam" (
    "SQLExecId"       integer NOT NULL,
    "ParamSeq"        integer NOT NULL,
    "ParamDataType"   text,
    "ParamLabel"      text,
    "ParamFieldName"  text,
    "RealParamName"   text,
    "ParamTip"        text,
    "CreatorSeq"      integer NOT NULL DEFAULT 0,
    "ColumnName"      text,
    "ParamType"       text,
    "IsRequired"      boolean NOT NULL DEFAULT false,
    "MaxEntries"      integer,
    "MinRequired"     integer,
    "IsDataType"      text,
    "IsMaxChar"       integer,
    "IsPrecision"     integer,
    "ParamScale"      integer,
    "CreatedBy"       text,
    "DateCreated"     timestamp NOT NULL DEFAULT now(),
    "ChangedBy"       text,
    "DateLastChanged" timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY ("SQLExecId", "ParamSeq")
);

CREATE TABLE public."tQQSQLCreatorColumn" (
    "SQLExecId"         integer NOT NULL,
    "SeqNo"             integer NOT NULL,
    "ExcelColumn"       text,
    "ColumnName"        text,
    "NewColumnName"     text,
    "GroupingOption"    text,
    "ISDataType"        text,
    "ISMaxChar"         integer,
    "DisplayOnOutput"   boolean,
    "CreatedBy"         text,
    "DateCreated"       timestamp NOT NULL DEFAULT now(),
    "ChangedBy"         text,
    "DateLastChanged"   timestamp NOT NULL DEFAULT now(),
    "Expression"        text,
    "NewColumnDataType" text,
    "CIROption"         text,
    "FunctionId"        integer,
    "HasFunction"       boolean NOT NULL DEFAULT false,
    PRIMARY KEY ("SQLExecId", "SeqNo")
);

CREATE TABLE public."tQQSQLCreatorParam" (
    "SQLExecId"       integer NOT NULL,
    "CreatorSeq"      integer NOT NULL,
    "ColumnName"      text,
    "ParamType"       text,
    "ParamRequired"   text,
    "ParamTip"        text,
    "MaxEntries"      integer,
    "MinRequired"     integer,
    "ISDataType"      text,
    "ISMaxChar"       integer,
    "ISPrecision"     integer,
    "ISScale"         integer,
    "CreatedBy"       text,
    "DateCreated"     timestamp NOT NULL DEFAULT now(),
    "ChangedBy"       text,
    "DateLastChanged" timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY ("SQLExecId", "CreatorSeq")
);

CREATE TABLE public."tQQSQLCreatorSortBy" (
    "SQLExecId"       integer NOT NULL,
    "CreatorSeq"      integer NOT NULL,
    "ColumnName"      text,
    "SortType"        text,
    "CreatedBy"       text,
    "DateCreated"     timestamp NOT NULL DEFAULT now(),
    "ChangedBy"       text,
    "DateLastChanged" timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY ("SQLExecId", "CreatorSeq")
);

CREATE TABLE public."tQQSQLCreatorStaticWhere" (
    "SQLExecId"       integer NOT NULL,
    "CreatorSeq"      integer NOT NULL,
    "ColumnName"      text,
    "ConditionType"   text,
    "FromValue"       text,
    "ToValue"         text,
    "ISDataType"      text,
    "ISMaxChar"       integer,
    "ISPrecision"     integer,
    "ISScale"         integer,
    "CreatedBy"       text,
    "DateCreated"     timestamp NOT NULL DEFAULT now(),
    "ChangedBy"       text,
    "DateLastChanged" timestamp NOT NULL DEFAULT now(),
    "FunctionId"      integer,
    "HasFunction"     boolean NOT NULL DEFAULT false,
    PRIMARY KEY ("SQLExecId", "CreatorSeq")
);

-- ===== Saved views =====

CREATE TABLE public."tQQSQLView" (
    "SQLViewId"         serial PRIMARY KEY,
    "SQLName"           text,
    "ViewName"          text,
    "SourceServerName"  text,
    "SQLCatalog"        text,
    "SQLSchema"         text,
    "SQLComment"        text,
    "SQLTip"            text,
    "AppId"             integer NOT NULL DEFAULT 0,
    "FnId"              integer,
    "StatusId"          integer,
    "CreatedBy"         text,
    "DateCreated"       timestamp NOT NULL DEFAULT now(),
    "ChangedBy"         text,
    "DateLastChanged"   timestamp NOT NULL DEFAULT now(),
    "ViewContent"       text,
    "SourceDatabaseIDs" text,
    "DropStatement"     text,
    "CreateSegment"     text,
    "IsCreatedView"     boolean,
    "IncludeViews"      boolean NOT NULL DEFAULT false,
    "IsUnionAll"        boolean NOT NULL DEFAULT false
);

CREATE TABLE public."tQQSQLViewTable" (
    "SQLViewTableId"     serial PRIMARY KEY,
    "SQLViewId"          integer NOT NULL,
    "TableAlias"         text,
    "CreatedBy"          text,
    "DateCreated"        timestamp NOT NULL DEFAULT now(),
    "ChangedBy"          text,
    "DateLastChanged"    timestamp NOT NULL DEFAULT now(),
    "TableId"            integer NOT NULL,
    "IsControllingTable" boolean,
    "OrderIndex"         integer NOT NULL DEFAULT 0
);

CREATE TABLE public."tQQSQLViewColumn" (
    "SQLViewColumnId" serial PRIMARY KEY,
    "SQLViewId"       integer NOT NULL,
    "ExcelColumn"     text,
    "SQLViewTableId"  integer,
    "NewColumnName"   text,
    "CreatedBy"       text,
    "DateCreated"     timestamp NOT NULL DEFAULT now(),
    "ChangedBy"       text,
    "DateLastChanged" timestamp NOT NULL DEFAULT now(),
    "DisplayOnOutput" boolean,
    "TableColumnId"   integer,
    "CustomColumn"    text,
    "Expression"      text,
    "FunctionId"      integer,
    "HasFunction"     boolean NOT NULL DEFAULT false
);

CREATE TABLE public."tQQSQLViewCondition" (
    "SQLViewConditionId" serial PRIMARY KEY,
    "SQLViewId"          integer NOT NULL,
    "SQLViewTableId"     integer,
    "FromValue"          text,
    "ToValue"            text,
    "CreatedBy"          text,
    "DateCreated"        timestamp NOT NULL DEFAULT now(),
    "ChangedBy"          text,
    "DateLastChanged"    timestamp NOT NULL DEFAULT now(),
    "TableColumnId"      integer,
    "ConditionTypeId"    integer NOT NULL,
    "CustomCondition"    text,
    "NewColumnDataType"  text,
    "FunctionId"         integer,
    "HasFunction"        boolean NOT NULL DEFAULT false
);

CREATE TABLE public."tQQSQLViewJoinColumn" (
    "SQLViewJoinColumnId" serial PRIMARY KEY,
    "CreatedBy"           text,
    "DateCreated"         timestamp NOT NULL DEFAULT now(),
    "ChangedBy"           text,
    "DateLastChanged"     timestamp NOT NULL DEFAULT now(),
    "LeftViewTableId"     integer,
    "RightViewTableId"    integer,
    "SQLViewId"           integer NOT NULL,
    "JoinTypeId"          integer NOT NULL,
    "LeftTableColumnId"   integer,
    "RightTableColumnId"  integer,
    "LeftJoinClause"      text,
    "RightJoinClause"     text
);

-- ===== SQL functions =====

CREATE TABLE public."tQQSQLFunction" (
    "FunctionId"      serial PRIMARY KEY,
    "FunctionName"    text,
    "WrapperTemplate" text,
    "IsScalar"        boolean NOT NULL DEFAULT true,
    "Description"     text,
    "DatabaseTypes"   text,
    "IsActive"        boolean NOT NULL DEFAULT true,
    "RequiresRole"    text,
    "SQLCatalog"      text,
    "SQLSchema"       text,
    "CreatedDate"     timestamp NOT NULL DEFAULT now(),
    "CreatedBy"       text,
    "ModifiedDate"    timestamp,
    "ModifiedBy"      text
);

CREATE TABLE public."tQQSQLFunctionCategory" (
    "FunctionCategoryId" serial PRIMARY KEY,
    "FunctionCategory"   text,
    "CreatedDate"        timestamp NOT NULL DEFAULT now(),
    "CreatedBy"          text,
    "ModifiedDate"       timestamp,
    "ModifiedBy"         text
);

CREATE TABLE public."tQQSQLFunctionCatTag" (
    "Id"                 serial PRIMARY KEY,
    "FunctionId"         integer NOT NULL,
    "FunctionCategoryId" integer NOT NULL
);

CREATE TABLE public."tQQSQLFunctionParameter" (
    "ParameterId"    serial PRIMARY KEY,
    "FunctionId"     integer NOT NULL,
    "ParameterName"  text,
    "ParameterType"  text,
    "DataType"       text,
    "IsRequired"     boolean NOT NULL DEFAULT false,
    "DefaultValue"   text,
    "ParameterOrder" integer NOT NULL DEFAULT 0,
    "Description"    text,
    "ValidationRule" text
);

CREATE TABLE public."tQQSQLFunctionRelation" (
    "RelationId"          serial PRIMARY KEY,
    "FunctionId"          integer NOT NULL,
    "SQLViewId"           integer,
    "SQLExecId"           integer,
    "SQLViewConditionId"  integer,
    "SQLQueryConditionId" integer,
    "SQLViewColumnId"     integer,
    "QueryColumnId"       integer,
    "RelationType"        text,
    "ArgsJson"            text,
    "OrderIndex"          integer NOT NULL DEFAULT 0,
    "Notes"               text,
    "ApplyFunctionTo"     text,
    "CreatedDate"         timestamp NOT NULL DEFAULT now(),
    "CreatedBy"           text
);

CREATE TABLE public."tQQSQLFunctionSyntax" (
    "SyntaxId"        serial PRIMARY KEY,
    "FunctionId"      integer NOT NULL,
    "DatabaseType"    text,
    "SyntaxTemplate"  text,
    "FunctionContent" text
);

-- ===== Background jobs, audit and errors =====

CREATE TABLE public."tQQBackgroundJob" (
    "BackgroundJobId" bigserial PRIMARY KEY,
    "UserId"          varchar(128) NOT NULL,
    "DatabaseId"      integer NOT NULL,
    "JobType"         varchar(50) NOT NULL,
    "ObjectId"        integer NOT NULL,
    "ObjectName"      varchar(256),
    "Status"          varchar(20) NOT NULL,
    "FileType"        varchar(20),
    "ParametersJson"  text,
    "FilePath"        varchar(500),
    "FileName"        varchar(256),
    "ErrorMessage"    text,
    "TotalItems"      integer,
    "ProgressMessage" varchar(500),
    "CreatedDate"     timestamp NOT NULL DEFAULT now(),
    "StartedDate"     timestamp,
    "CompletedDate"   timestamp,
    "ExpiresDate"     timestamp NOT NULL
);
-- Build 119: the expiry clean-up filters on ExpiresDate (3_Upgrade/5-2-119 adds it to older installs).
CREATE INDEX "IX_tQQBackgroundJob_ExpiresDate" ON public."tQQBackgroundJob" ("ExpiresDate");

-- Timestamp is filled by the database (the entity marks it computed).
CREATE TABLE public."tQQAuditLog" (
    "AuditId"    bigserial PRIMARY KEY,
    "UserId"     varchar(128),
    "Action"     varchar(100) NOT NULL,
    "EntityType" varchar(50) NOT NULL,
    "EntityId"   varchar(1000),
    "Details"    text,
    "IPAddress"  varchar(45),
    "UserAgent"  varchar(500),
    "DatabaseId" integer,
    "Timestamp"  timestamp NOT NULL DEFAULT now(),
    "SessionId"  varchar(128)
);
CREATE INDEX "IX_tQQAuditLog_Timestamp" ON public."tQQAuditLog" ("Timestamp");

CREATE TABLE public."tQQErrorLog" (
    "ErrorId"       uuid PRIMARY KEY,
    "Application"   text,
    "Host"          text,
    "Type"          text,
    "Source"        text,
    "Message"       text,
    "User"          text,
    "StatusCode"    integer NOT NULL DEFAULT 0,
    "TimeUtc"       timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    "Sequence"      serial,
    "AllXml"        text,
    "CorrelationId" text
);

-- =====================================================================================
-- Rows the back end needs from the start
-- =====================================================================================

-- Statuses of saved queries and views (StatusDescription is what the code looks them up by).
INSERT INTO public."tQQStatus" ("StatusId", "StatusDescription") VALUES
    (1, 'In Process'),
    (2, 'All Saved'),
    (4, 'Generated'),
    (128, 'Active'),
    (256, 'Inactive'),
    (512, 'Void');

INSERT INTO public."tQQJoinType" ("JoinTypeId", "JoinTypeDescription") VALUES
    (1, 'INNER JOIN'),
    (2, 'LEFT JOIN'),
    (3, 'RIGHT JOIN'),
    (4, 'FULL JOIN');

INSERT INTO public."tQQConditionType" ("ConditionTypeId", "ConditionTypeDesc", "Label") VALUES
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

INSERT INTO public."tQQSQLDataType" ("DataTypeId", "DataType", "Category", "ExcelOK") VALUES
    (1, 'smallint', 'Number', true),
    (2, 'integer', 'Number', true),
    (3, 'bigint', 'Number', true),
    (4, 'numeric', 'Number', true),
    (5, 'real', 'Number', true),
    (6, 'double precision', 'Number', true),
    (7, 'money', 'Number', true),
    (8, 'character varying', 'Text', true),
    (9, 'character', 'Text', true),
    (10, 'text', 'Text', true),
    (11, 'date', 'Date', true),
    (12, 'timestamp without time zone', 'Date', true),
    (13, 'timestamp with time zone', 'Date', true),
    (14, 'time without time zone', 'Date', true),
    (15, 'boolean', 'Boolean', true),
    (16, 'uuid', 'Text', true),
    (17, 'bytea', 'Binary', false),
    (18, 'json', 'Text', false),
    (19, 'jsonb', 'Text', false),
    (20, 'xml', 'Text', false);

-- Which conditions each data type offers (ids as Constants.ConditionType): text types get the
-- text conditions, numbers and dates the comparisons and the range; every type gets equality,
-- lists, null checks and output.
INSERT INTO public."tQQConditionDataType" ("DataTypeId", "ConditionTypeId")
SELECT d."DataTypeId", c."ConditionTypeId"
FROM public."tQQSQLDataType" d
CROSS JOIN public."tQQConditionType" c
WHERE c."ConditionTypeId" IN (1, 2, 11, 12, 13, 15)
   OR (d."Category" = 'Text' AND c."ConditionTypeId" BETWEEN 5 AND 10)
   OR (d."Category" IN ('Number', 'Date') AND c."ConditionTypeId" IN (3, 4, 14))
ORDER BY d."DataTypeId", c."ConditionTypeId";

INSERT INTO public."tQQNonExcelDataType" ("NonExportableDataType") VALUES
    ('bytea'), ('json'), ('jsonb'), ('xml');

INSERT INTO public."tQQTypeQuery" ("QuickQueryTypeKey", "QuickQueryType", "IsActive") VALUES
    (1, 'Who or What', true),
    (2, 'Data Audit', true);

INSERT INTO public."tQQTypeSQL" ("SQLTypeKey", "SQLType") VALUES
    (1, 'Recordset'),
    (2, 'Update');

INSERT INTO public."tQQPermission" ("PermissionId", "Permission") VALUES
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
INSERT INTO public."tQQAspNetRole" ("Id", "Name") VALUES
    ('3', 'Viewer'),
    ('4', 'Contributor'),
    ('5', 'Administrator'),
    ('6', 'SuperAdmin');

INSERT INTO public."tQQAspNetUserRoleTemplate"
    ("RoleID", "UseQQ", "ManageQQ", "ManageView", "SettingsAdmin", "SecurityAdmin", "UpdateAppData", "ManageFunction") VALUES
    ('3', 2, 1, 1, 0, 0, 0, 1),
    ('4', 2, 2, 2, 1, 0, 1, 2),
    ('5', 2, 2, 2, 2, 2, 2, 2),
    ('6', 2, 2, 2, 2, 2, 2, 2);

-- The password rule for new users, and the default password given on a reset.
INSERT INTO public."tQQDefaultPasswordSetting"
    ("Id", "PasswordDefault", "RequireLength", "RequireDigit", "RequireNonLetterOrDigit", "RequireLowercase",
     "RequireUppercase", "PasswordEffectiveDays", "ApplyPasswordExpiration") VALUES
    (1, 'QuickQuery@123', 8, true, true, true, true, 90, false);

-- The control row. Source server/database and the saved-objects folder are set by the installer's
-- client-data step (pQQSetUpClientData), the build level by its version step.
INSERT INTO public."tQQControl"
    ("ControlId", "IsDefault", "SourceServerName", "SourceSchema", "SourceDatabase", "SavedSQLObjectsFolderPath",
     "LargeQueryResultThreshhold", "ParameterListTypeLimit", "ExpireTime", "CreatedBy", "ChangedBy",
     "InstalledBuildLevel", "LimitRowExcelPerSheet") VALUES
    (1, true, '127.0.0.1', 'public', 'PELRIMEXDemo', '/tmp/PELRIMEX/PELRIMEX_Control/SavedSQLObjects',
     10000, 6, 60, 'Installer', 'Installer', '0-0-0', 1000000);

INSERT INTO public."tQQAppSettings" ("SettingKey", "SettingValue", "Category", "Description", "DataType", "ModifiedBy") VALUES
    ('Control:SourceServerName', '127.0.0.1', 'Control', 'Server of the default client database', 'string', 'Installer'),
    ('Control:SourceSchema', 'public', 'Control', 'Schema of the default client database', 'string', 'Installer'),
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
INSERT INTO public."tQQAspNetUser"
    ("Id", "OwnName", "Email", "EmailConfirmed", "PasswordHash", "SecurityStamp", "PhoneNumberConfirmed",
     "TwoFactorEnabled", "LockoutEnabled", "AccessFailedCount", "UserName", "DatabaseId", "DefaultPassword") VALUES
    ('00000000-0000-0000-0000-000000000001', 'Administrator', 'admin@localhost', true,
     'AFv1bZ4fvd3C1ylq8PSxtXLKKy6HtGZB/3OvobURDNtVNrOxHFFZ3ig/8rLSP5TRwg==', 'c3b1e0a2-5d4f-4a8e-9b7c-2f6d8e1a4b90', false,
     false, false, 0, 'admin', NULL, true);

INSERT INTO public."tQQAspNetUserRole"
    ("UserId", "RoleId", "UseQQ", "ManageQQ", "ManageView", "SettingsAdmin", "SecurityAdmin", "UpdateAppData", "ManageFunction")
SELECT '00000000-0000-0000-0000-000000000001', t."RoleID", t."UseQQ", t."ManageQQ", t."ManageView", t."SettingsAdmin",
       t."SecurityAdmin", t."UpdateAppData", t."ManageFunction"
FROM public."tQQAspNetUserRoleTemplate" t
WHERE t."RoleID" = '6';

INSERT INTO public."tQQSecurityOption"
    ("AspNetUserId", "IsPasswordExpired", "PasswordEffectiveDays", "RequiredLength", "RequireDigit", "RequireLowerCase",
     "RequireUpperCase", "RequireNonLetterOrDigit", "RequestChangePassword", "PasswordCreatedDate") VALUES
    ('00000000-0000-0000-0000-000000000001', false, 90, 8, true, true, true, true, false, now());

-- Explicit ids were given above: move the serial counters past them.
SELECT setval(pg_get_serial_sequence('public."tQQJoinType"', 'JoinTypeId'), 4);
SELECT setval(pg_get_serial_sequence('public."tQQConditionType"', 'ConditionTypeId'), 15);
SELECT setval(pg_get_serial_sequence('public."tQQSQLDataType"', 'DataTypeId'), 20);
SELECT setval(pg_get_serial_sequence('public."tQQTypeQuery"', 'QuickQueryTypeKey'), 2);
SELECT setval(pg_get_serial_sequence('public."tQQTypeSQL"', 'SQLTypeKey'), 2);
SELECT setval(pg_get_serial_sequence('public."tQQPermission"', 'PermissionId'), 7);
SELECT setval(pg_get_serial_sequence('public."tQQDefaultPasswordSetting"', 'Id'), 1);
SELECT setval(pg_get_serial_sequence('public."tQQControl"', 'ControlId'), 1);
