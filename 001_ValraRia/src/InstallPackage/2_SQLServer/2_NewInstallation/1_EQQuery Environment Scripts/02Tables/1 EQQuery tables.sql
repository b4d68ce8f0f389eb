-- EQQuery on SQL Server: the tables the back end reads and writes (schema dbo), named and typed as
-- the entity classes of its SQL Server context map them.
-- Runs as the SQL Server administrator; the installer splits the file on its GO lines.

USE EQQuery;
GO

CREATE TABLE dbo.[tAppUserOTP] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [email] NVARCHAR(MAX) NULL,
    [OTP] NVARCHAR(MAX) NULL,
    [CreatedAt] DATETIME NOT NULL DEFAULT GETDATE(),
    [ExpireAt] DATETIME NOT NULL DEFAULT GETDATE(),
    [result] BIT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tAppUserOTP] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQApiKey] (
    [ApiKeyId] INT IDENTITY(1, 1) NOT NULL,
    [KeyId] NVARCHAR(64) NOT NULL UNIQUE,
    [SecretHash] NVARCHAR(MAX) NOT NULL,
    [KeySuffix] NVARCHAR(8) NULL,
    [UserId] NVARCHAR(128) NOT NULL,
    [DisplayName] NVARCHAR(256) NULL,
    [IsActive] BIT NOT NULL DEFAULT 1,
    [ExpiresAt] DATETIME NULL,
    [CreatedAt] DATETIME NOT NULL DEFAULT GETDATE(),
    [LastUsedAt] DATETIME NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT [PK_tQQApiKey] PRIMARY KEY ([ApiKeyId])
);
GO

CREATE TABLE dbo.[tQQAppSettings] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [SettingKey] NVARCHAR(256) NOT NULL UNIQUE,
    [SettingValue] NVARCHAR(MAX) NULL,
    [Category] NVARCHAR(100) NULL,
    [Description] NVARCHAR(500) NULL,
    [DataType] NVARCHAR(50) NULL,
    [IsEncrypted] BIT NOT NULL DEFAULT 0,
    [IsActive] BIT NOT NULL DEFAULT 1,
    [CreatedDate] DATETIME NOT NULL DEFAULT GETDATE(),
    [LastModifiedDate] DATETIME NOT NULL DEFAULT GETDATE(),
    [ModifiedBy] NVARCHAR(128) NULL,
    CONSTRAINT [PK_tQQAppSettings] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQAspNetRoles] (
    [Id] NVARCHAR(128) NOT NULL,
    [Name] NVARCHAR(256) NOT NULL UNIQUE,
    CONSTRAINT [PK_tQQAspNetRoles] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQAspNetUsers] (
    [Id] NVARCHAR(128) NOT NULL,
    [OwnName] NVARCHAR(MAX) NULL,
    [Email] NVARCHAR(256) NULL,
    [EmailConfirmed] BIT NOT NULL DEFAULT 0,
    [PasswordHash] NVARCHAR(MAX) NULL,
    [SecurityStamp] NVARCHAR(MAX) NULL,
    [PhoneNumber] NVARCHAR(MAX) NULL,
    [PhoneNumberConfirmed] BIT NOT NULL DEFAULT 0,
    [TwoFactorEnabled] BIT NOT NULL DEFAULT 0,
    [LockoutEndDateUtc] DATETIME NULL,
    [LockoutEnabled] BIT NOT NULL DEFAULT 0,
    [AccessFailedCount] INT NOT NULL DEFAULT 0,
    [UserName] NVARCHAR(256) NOT NULL UNIQUE,
    [TokenEmailConfirmed] NVARCHAR(MAX) NULL,
    [DatabaseId] INT NULL,
    [OTPCode] NVARCHAR(MAX) NULL,
    [OTPCreatedDate] DATETIME NULL,
    [OTPSecretKey] NVARCHAR(MAX) NULL,
    [DefaultPassword] BIT NULL,
    CONSTRAINT [PK_tQQAspNetUsers] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQAspNetUserClaims] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [UserId] NVARCHAR(128) NULL,
    [ClaimType] NVARCHAR(MAX) NULL,
    [ClaimValue] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQAspNetUserClaims] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQAspNetUserLogins] (
    [LoginProvider] NVARCHAR(128) NOT NULL,
    [ProviderKey] NVARCHAR(128) NOT NULL,
    [UserId] NVARCHAR(128) NOT NULL,
    CONSTRAINT [PK_tQQAspNetUserLogins] PRIMARY KEY ([LoginProvider], [ProviderKey], [UserId])
);
GO

CREATE TABLE dbo.[tQQAspNetUserRoles] (
    [UserId] NVARCHAR(128) NOT NULL,
    [RoleId] NVARCHAR(128) NOT NULL,
    [UseQQ] TINYINT NOT NULL DEFAULT 0,
    [ManageQQ] TINYINT NOT NULL DEFAULT 0,
    [ManageView] TINYINT NOT NULL DEFAULT 0,
    [SettingsAdmin] TINYINT NOT NULL DEFAULT 0,
    [SecurityAdmin] TINYINT NOT NULL DEFAULT 0,
    [UpdateAppData] TINYINT NOT NULL DEFAULT 0,
    [ManageFunction] TINYINT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQAspNetUserRoles] PRIMARY KEY ([UserId], [RoleId])
);
GO

CREATE TABLE dbo.[tQQAspNetUserRoleTemplates] (
    [RoleID] NVARCHAR(128) NOT NULL,
    [UseQQ] TINYINT NOT NULL DEFAULT 0,
    [ManageQQ] TINYINT NOT NULL DEFAULT 0,
    [ManageView] TINYINT NOT NULL DEFAULT 0,
    [SettingsAdmin] TINYINT NOT NULL DEFAULT 0,
    [SecurityAdmin] TINYINT NOT NULL DEFAULT 0,
    [UpdateAppData] TINYINT NOT NULL DEFAULT 0,
    [ManageFunction] TINYINT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQAspNetUserRoleTemplates] PRIMARY KEY ([RoleID])
);
GO

CREATE TABLE dbo.[tQQAspNetUsersAudit] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [Audit_Action] NVARCHAR(MAX) NULL,
    [Audit_UserName] NVARCHAR(MAX) NULL,
    [Audit_DateTime] DATETIME NOT NULL DEFAULT GETDATE(),
    [AccessFrom] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQAspNetUsersAudit] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQAuditLog] (
    [AuditId] BIGINT IDENTITY(1, 1) NOT NULL,
    [UserId] NVARCHAR(128) NULL,
    [Action] NVARCHAR(100) NOT NULL,
    [EntityType] NVARCHAR(50) NOT NULL,
    [EntityId] NVARCHAR(1000) NULL,
    [Details] NVARCHAR(MAX) NULL,
    [IPAddress] NVARCHAR(45) NULL,
    [UserAgent] NVARCHAR(500) NULL,
    [DatabaseId] INT NULL,
    [Timestamp] DATETIME2 NOT NULL DEFAULT SYSUTCDATETIME(),
    [SessionId] NVARCHAR(128) NULL,
    CONSTRAINT [PK_tQQAuditLog] PRIMARY KEY ([AuditId])
);
GO

CREATE TABLE dbo.[tQQBackgroundJob] (
    [BackgroundJobId] BIGINT IDENTITY(1, 1) NOT NULL,
    [UserId] NVARCHAR(128) NOT NULL,
    [DatabaseId] INT NOT NULL DEFAULT 0,
    [JobType] NVARCHAR(50) NOT NULL,
    [ObjectId] INT NOT NULL DEFAULT 0,
    [ObjectName] NVARCHAR(256) NULL,
    [Status] NVARCHAR(20) NOT NULL,
    [FileType] NVARCHAR(20) NULL,
    [ParametersJson] NVARCHAR(MAX) NULL,
    [FilePath] NVARCHAR(500) NULL,
    [FileName] NVARCHAR(256) NULL,
    [ErrorMessage] NVARCHAR(MAX) NULL,
    [TotalItems] INT NULL,
    [ProgressMessage] NVARCHAR(500) NULL,
    [CreatedDate] DATETIME NOT NULL DEFAULT GETDATE(),
    [StartedDate] DATETIME NULL,
    [CompletedDate] DATETIME NULL,
    [ExpiresDate] DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT [PK_tQQBackgroundJob] PRIMARY KEY ([BackgroundJobId])
);
GO

CREATE TABLE dbo.[tQQConditionDataType] (
    [ConditionDataTypeId] INT IDENTITY(1, 1) NOT NULL,
    [DataTypeId] INT NOT NULL DEFAULT 0,
    [ConditionTypeId] INT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQConditionDataType] PRIMARY KEY ([ConditionDataTypeId])
);
GO

CREATE TABLE dbo.[tQQConditionType] (
    [ConditionTypeId] INT IDENTITY(1, 1) NOT NULL,
    [ConditionTypeDesc] NVARCHAR(MAX) NULL,
    [Label] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQConditionType] PRIMARY KEY ([ConditionTypeId])
);
GO

CREATE TABLE dbo.[tQQControl] (
    [ControlId] INT IDENTITY(1, 1) NOT NULL,
    [IsDefault] BIT NOT NULL DEFAULT 0,
    [SourceServerName] NVARCHAR(MAX) NULL,
    [SourceSchema] NVARCHAR(MAX) NULL,
    [SourceDatabase] NVARCHAR(MAX) NULL,
    [SavedSQLObjectsFolderPath] NVARCHAR(MAX) NULL,
    [LargeQueryResultThreshhold] INT NOT NULL DEFAULT 0,
    [ParameterListTypeLimit] INT NOT NULL DEFAULT 0,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    [CreatedBy] NVARCHAR(MAX) NULL,
    [ChangedBy] NVARCHAR(MAX) NULL,
    [ExpireTime] INT NULL,
    [InstalledBuildLevel] NVARCHAR(MAX) NULL,
    [LimitRowExcelPerSheet] INT NULL,
    CONSTRAINT [PK_tQQControl] PRIMARY KEY ([ControlId])
);
GO

CREATE TABLE dbo.[tQQDatabase] (
    [DatabaseId] INT IDENTITY(1, 1) NOT NULL,
    [ServerInstance] NVARCHAR(MAX) NULL,
    [Database] NVARCHAR(MAX) NULL,
    [Schema] NVARCHAR(MAX) NULL,
    [IsActive] BIT NOT NULL DEFAULT 1,
    CONSTRAINT [PK_tQQDatabase] PRIMARY KEY ([DatabaseId])
);
GO

CREATE TABLE dbo.[tQQDefaultPasswordSetting] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [PasswordDefault] NVARCHAR(MAX) NULL,
    [RequireLength] INT NOT NULL DEFAULT 8,
    [RequireDigit] BIT NOT NULL DEFAULT 0,
    [RequireNonLetterOrDigit] BIT NOT NULL DEFAULT 0,
    [RequireLowercase] BIT NOT NULL DEFAULT 0,
    [RequireUppercase] BIT NOT NULL DEFAULT 0,
    [PasswordEffectiveDays] INT NOT NULL DEFAULT 0,
    [ApplyPasswordExpiration] BIT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQDefaultPasswordSetting] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQEmailTemplate] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [TemplateUsage] NVARCHAR(MAX) NULL,
    [GUIDPattern] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQEmailTemplate] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQErrorLog] (
    [ErrorId] UNIQUEIDENTIFIER NOT NULL,
    [Application] NVARCHAR(MAX) NULL,
    [Host] NVARCHAR(MAX) NULL,
    [Type] NVARCHAR(MAX) NULL,
    [Source] NVARCHAR(MAX) NULL,
    [Message] NVARCHAR(MAX) NULL,
    [User] NVARCHAR(MAX) NULL,
    [StatusCode] INT NOT NULL DEFAULT 0,
    [TimeUtc] DATETIME NOT NULL DEFAULT GETUTCDATE(),
    [Sequence] INT NOT NULL DEFAULT 0,
    [AllXml] NVARCHAR(MAX) NULL,
    [CorrelationId] NVARCHAR(128) NULL,
    CONSTRAINT [PK_tQQErrorLog] PRIMARY KEY ([ErrorId])
);
GO

CREATE TABLE dbo.[tQQJoinType] (
    [JoinTypeId] INT IDENTITY(1, 1) NOT NULL,
    [JoinTypeDescription] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQJoinType] PRIMARY KEY ([JoinTypeId])
);
GO

CREATE TABLE dbo.[tQQLoginHistory] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [UserId] NVARCHAR(128) NULL,
    [DatabaseId] INT NOT NULL DEFAULT 0,
    [IPAddress] NVARCHAR(MAX) NULL,
    [LoginDate] DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT [PK_tQQLoginHistory] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQMfaDevices] (
    [Id] UNIQUEIDENTIFIER NOT NULL,
    [UserId] NVARCHAR(128) NOT NULL,
    [DeviceType] NVARCHAR(50) NOT NULL,
    [DeviceName] NVARCHAR(100) NOT NULL,
    [SecretKey] NVARCHAR(500) NULL,
    [PhoneNumber] NVARCHAR(20) NULL,
    [Email] NVARCHAR(255) NULL,
    [IsActive] BIT NOT NULL DEFAULT 1,
    [IsVerified] BIT NOT NULL DEFAULT 0,
    [IsPrimary] BIT NOT NULL DEFAULT 0,
    [CreatedAt] DATETIME NOT NULL DEFAULT GETDATE(),
    [LastUsedAt] DATETIME NULL,
    [DeviceFingerprint] NVARCHAR(50) NULL,
    CONSTRAINT [PK_tQQMfaDevices] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQMfaSessions] (
    [Id] UNIQUEIDENTIFIER NOT NULL,
    [UserId] NVARCHAR(128) NOT NULL,
    [SessionToken] NVARCHAR(255) NOT NULL,
    [ChallengeType] NVARCHAR(50) NOT NULL,
    [IsCompleted] BIT NOT NULL DEFAULT 0,
    [CreatedAt] DATETIME NOT NULL DEFAULT GETDATE(),
    [ExpiresAt] DATETIME NOT NULL DEFAULT GETDATE(),
    [CompletedAt] DATETIME NULL,
    [AttemptCount] INT NOT NULL DEFAULT 0,
    [MaxAttempts] INT NOT NULL DEFAULT 3,
    [IpAddress] NVARCHAR(50) NULL,
    [UserAgent] NVARCHAR(500) NULL,
    CONSTRAINT [PK_tQQMfaSessions] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQMfaVerificationCodes] (
    [Id] UNIQUEIDENTIFIER NOT NULL,
    [UserId] NVARCHAR(128) NOT NULL,
    [Code] NVARCHAR(10) NOT NULL,
    [CodeType] NVARCHAR(50) NOT NULL,
    [Target] NVARCHAR(255) NULL,
    [IsUsed] BIT NOT NULL DEFAULT 0,
    [CreatedAt] DATETIME NOT NULL DEFAULT GETDATE(),
    [UsedAt] DATETIME NULL,
    [ExpiresAt] DATETIME NOT NULL DEFAULT GETDATE(),
    [IpAddress] NVARCHAR(50) NULL,
    CONSTRAINT [PK_tQQMfaVerificationCodes] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQNonExcelDataType] (
    [NonExportableDataType] NVARCHAR(128) NOT NULL,
    CONSTRAINT [PK_tQQNonExcelDataType] PRIMARY KEY ([NonExportableDataType])
);
GO

CREATE TABLE dbo.[tQQNotificationLog] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [RecipientName] NVARCHAR(MAX) NULL,
    [RecipientEmail] NVARCHAR(MAX) NULL,
    [Subject] NVARCHAR(MAX) NULL,
    [SentStatus] INT NOT NULL,
    [CommChannel] INT NOT NULL,
    [MessageType] INT NOT NULL,
    [CreatedDate] DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT [PK_tQQNotificationLog] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQPendingInvitation] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [UserName] NVARCHAR(256) NULL,
    [email] NVARCHAR(MAX) NULL,
    [tempPassword] NVARCHAR(MAX) NULL,
    [inviteBy] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQPendingInvitation] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQPermission] (
    [PermissionId] INT IDENTITY(1, 1) NOT NULL,
    [Permission] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQPermission] PRIMARY KEY ([PermissionId])
);
GO

CREATE TABLE dbo.[tQQRoleTemplate] (
    [RoleId] NVARCHAR(128) NOT NULL,
    [ProjectNumberEnabled] BIT NOT NULL DEFAULT 0,
    [ProjectNameEnabled] BIT NOT NULL DEFAULT 0,
    [JobNumberEnabled] BIT NOT NULL DEFAULT 0,
    [UserGroupEnabled] BIT NOT NULL DEFAULT 0,
    [SalesNumberEnabled] BIT NOT NULL DEFAULT 0,
    [CanHidePassword] BIT NOT NULL DEFAULT 0,
    [WeeklyReportSettingEnabled] BIT NOT NULL DEFAULT 0,
    [GeneralReportSettingEnabled] BIT NOT NULL DEFAULT 0,
    [AccessByDatabase] BIT NOT NULL DEFAULT 0,
    [Disabled] BIT NULL,
    [DisabledReason] NVARCHAR(MAX) NULL,
    [ListCaptionRightItem] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQRoleTemplate] PRIMARY KEY ([RoleId])
);
GO

CREATE TABLE dbo.[tQQSecurityOption] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [AspNetUserId] NVARCHAR(128) NULL,
    [IsPasswordExpired] BIT NOT NULL DEFAULT 0,
    [PasswordEffectiveDays] INT NULL,
    [CreatedDate] DATETIME NOT NULL DEFAULT GETDATE(),
    [LastModifiedDate] DATETIME NOT NULL DEFAULT GETDATE(),
    [RequiredLength] INT NULL,
    [RequireDigit] BIT NULL,
    [RequireLowerCase] BIT NULL,
    [RequireUpperCase] BIT NULL,
    [RequireNonLetterOrDigit] BIT NULL,
    [RequestChangePassword] BIT NULL,
    [PasswordCreatedDate] DATETIME NULL,
    [RequireActivation] BIT NULL,
    [EnableLDAP] BIT NULL,
    CONSTRAINT [PK_tQQSecurityOption] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQSQLCreatorColumn] (
    [SQLExecId] INT NOT NULL,
    [SeqNo] INT NOT NULL,
    [ExcelColumn] NVARCHAR(MAX) NULL,
    [ColumnName] NVARCHAR(MAX) NULL,
    [NewColumnName] NVARCHAR(MAX) NULL,
    [GroupingOption] NVARCHAR(MAX) NULL,
    [ISDataType] NVARCHAR(MAX) NULL,
    [ISMaxChar] INT NULL,
    [DisplayOnOutput] BIT NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [ChangedBy] NVARCHAR(MAX) NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    [Expression] NVARCHAR(MAX) NULL,
    [NewColumnDataType] NVARCHAR(MAX) NULL,
    [CIROption] NVARCHAR(MAX) NULL,
    [FunctionId] INT NULL,
    [HasFunction] BIT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQSQLCreatorColumn] PRIMARY KEY ([SQLExecId], [SeqNo])
);
GO

CREATE TABLE dbo.[tQQSQLCreatorParam] (
    [SQLExecId] INT NOT NULL,
    [CreatorSeq] INT NOT NULL,
    [ColumnName] NVARCHAR(MAX) NULL,
    [ParamType] NVARCHAR(MAX) NULL,
    [ParamRequired] NVARCHAR(MAX) NULL,
    [ParamTip] NVARCHAR(MAX) NULL,
    [MaxEntries] INT NULL,
    [MinRequired] INT NULL,
    [ISDataType] NVARCHAR(MAX) NULL,
    [ISMaxChar] INT NULL,
    [ISPrecision] INT NULL,
    [ISScale] INT NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [ChangedBy] NVARCHAR(MAX) NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT [PK_tQQSQLCreatorParam] PRIMARY KEY ([SQLExecId], [CreatorSeq])
);
GO

CREATE TABLE dbo.[tQQSQLCreatorSortBy] (
    [SQLExecId] INT NOT NULL,
    [CreatorSeq] INT NOT NULL,
    [ColumnName] NVARCHAR(MAX) NULL,
    [SortType] NVARCHAR(MAX) NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [ChangedBy] NVARCHAR(MAX) NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT [PK_tQQSQLCreatorSortBy] PRIMARY KEY ([SQLExecId], [CreatorSeq])
);
GO

CREATE TABLE dbo.[tQQSQLCreatorStaticWhere] (
    [SQLExecId] INT NOT NULL,
    [CreatorSeq] INT NOT NULL,
    [ColumnName] NVARCHAR(MAX) NULL,
    [ConditionType] NVARCHAR(MAX) NULL,
    [FromValue] NVARCHAR(MAX) NULL,
    [ToValue] NVARCHAR(MAX) NULL,
    [ISDataType] NVARCHAR(MAX) NULL,
    [ISMaxChar] INT NULL,
    [ISPrecision] INT NULL,
    [ISScale] INT NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [ChangedBy] NVARCHAR(MAX) NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    [FunctionId] INT NULL,
    [HasFunction] BIT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQSQLCreatorStaticWhere] PRIMARY KEY ([SQLExecId], [CreatorSeq])
);
GO

CREATE TABLE dbo.[tQQSQLDataType] (
    [DataType] NVARCHAR(MAX) NULL,
    [Category] NVARCHAR(MAX) NULL,
    [ExcelOK] BIT NOT NULL DEFAULT 0,
    [DataTypeId] INT IDENTITY(1, 1) NOT NULL,
    CONSTRAINT [PK_tQQSQLDataType] PRIMARY KEY ([DataTypeId])
);
GO

CREATE TABLE dbo.[tQQSQLExec] (
    [SQLExecId] INT IDENTITY(1, 1) NOT NULL,
    [SQLName] NVARCHAR(MAX) NULL,
    [ProcName] NVARCHAR(MAX) NULL,
    [SourceServerName] NVARCHAR(MAX) NULL,
    [SQLCatalog] NVARCHAR(MAX) NULL,
    [SQLSchema] NVARCHAR(MAX) NULL,
    [FromObjectName] NVARCHAR(MAX) NULL,
    [SQLComment] NVARCHAR(MAX) NULL,
    [SQLTip] NVARCHAR(MAX) NULL,
    [QuickQueryTypeKey] INT NOT NULL DEFAULT 0,
    [SQLTypeKey] INT NOT NULL DEFAULT 0,
    [AppId] INT NOT NULL DEFAULT 0,
    [FnId] INT NULL,
    [StatusId] INT NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [ChangedBy] NVARCHAR(MAX) NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    [HasGrouping] BIT NOT NULL DEFAULT 0,
    [DropStatement] NVARCHAR(MAX) NULL,
    [CreateSegment] NVARCHAR(MAX) NULL,
    [ParameterSegment] NVARCHAR(MAX) NULL,
    [AsBeginInitializeSegment] NVARCHAR(MAX) NULL,
    [ProcessParams] NVARCHAR(MAX) NULL,
    [SelectStatement] NVARCHAR(MAX) NULL,
    [StaticWhere] NVARCHAR(MAX) NULL,
    [DynamicWhere] NVARCHAR(MAX) NULL,
    [SortBy] NVARCHAR(MAX) NULL,
    [ProcEnd] NVARCHAR(MAX) NULL,
    [Epilogue] NVARCHAR(MAX) NULL,
    [HasPivot] BIT NULL,
    [PivotListAggregateOption] NVARCHAR(MAX) NULL,
    [PivotListAggregateField] NVARCHAR(MAX) NULL,
    [PivotListForField] NVARCHAR(MAX) NULL,
    [PivotResultDataOption] NVARCHAR(MAX) NULL,
    [PivotResultDataFields] NVARCHAR(MAX) NULL,
    [PivotExpressionBlock] NVARCHAR(MAX) NULL,
    [TwoLevelExport] BIT NULL,
    [CollectionId] NVARCHAR(MAX) NULL,
    [ExcelTemplateToUse] NVARCHAR(MAX) NULL,
    [WorksheetToPopulate] NVARCHAR(MAX) NULL,
    [FirstDataColumn] INT NULL,
    [ExtraSettingsJson] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQSQLExec] PRIMARY KEY ([SQLExecId])
);
GO

CREATE TABLE dbo.[tQQSQLExecParam] (
    [SQLExecId] INT NOT NULL,
    [ParamSeq] INT NOT NULL,
    [ParamDataType] NVARCHAR(MAX) NULL,
    [ParamLabel] NVARCHAR(MAX) NULL,
    [ParamFieldName] NVARCHAR(MAX) NULL,
    [RealParamName] NVARCHAR(MAX) NULL,
    [ParamTip] NVARCHAR(MAX) NULL,
    [CreatorSeq] INT NOT NULL DEFAULT 0,
    [ColumnName] NVARCHAR(MAX) NULL,
    [ParamType] NVARCHAR(MAX) NULL,
    [IsRequired] BIT NULL,
    [MaxEntries] INT NULL,
    [MinRequired] INT NULL,
    [IsDataType] NVARCHAR(MAX) NULL,
    [IsMaxChar] INT NULL,
    [IsPrecision] INT NULL,
    [ParamScale] INT NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [ChangedBy] NVARCHAR(MAX) NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    CONSTRAINT [PK_tQQSQLExecParam] PRIMARY KEY ([SQLExecId], [ParamSeq])
);
GO

CREATE TABLE dbo.[tQQSQLFunction] (
    [FunctionId] INT IDENTITY(1, 1) NOT NULL,
    [FunctionName] NVARCHAR(MAX) NULL,
    [WrapperTemplate] NVARCHAR(MAX) NULL,
    [IsScalar] BIT NOT NULL DEFAULT 1,
    [Description] NVARCHAR(MAX) NULL,
    [DatabaseTypes] NVARCHAR(MAX) NULL,
    [IsActive] BIT NOT NULL DEFAULT 1,
    [RequiresRole] NVARCHAR(MAX) NULL,
    [SQLCatalog] NVARCHAR(MAX) NULL,
    [SQLSchema] NVARCHAR(MAX) NULL,
    [CreatedDate] DATETIME NOT NULL DEFAULT GETDATE(),
    [CreatedBy] NVARCHAR(MAX) NULL,
    [ModifiedDate] DATETIME NULL,
    [ModifiedBy] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQSQLFunction] PRIMARY KEY ([FunctionId])
);
GO

CREATE TABLE dbo.[tQQSQLFunctionCategory] (
    [FunctionCategoryId] INT IDENTITY(1, 1) NOT NULL,
    [FunctionCategory] NVARCHAR(MAX) NULL,
    [CreatedDate] DATETIME NOT NULL DEFAULT GETDATE(),
    [CreatedBy] NVARCHAR(MAX) NULL,
    [ModifiedDate] DATETIME NULL,
    [ModifiedBy] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQSQLFunctionCategory] PRIMARY KEY ([FunctionCategoryId])
);
GO

CREATE TABLE dbo.[tQQSQLFunctionCatTag] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [FunctionId] INT NOT NULL DEFAULT 0,
    [FunctionCategoryId] INT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQSQLFunctionCatTag] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQSQLFunctionParameter] (
    [ParameterId] INT IDENTITY(1, 1) NOT NULL,
    [FunctionId] INT NOT NULL DEFAULT 0,
    [ParameterName] NVARCHAR(MAX) NULL,
    [ParameterType] NVARCHAR(MAX) NULL,
    [DataType] NVARCHAR(MAX) NULL,
    [IsRequired] BIT NOT NULL DEFAULT 0,
    [DefaultValue] NVARCHAR(MAX) NULL,
    [ParameterOrder] INT NOT NULL DEFAULT 0,
    [Description] NVARCHAR(MAX) NULL,
    [ValidationRule] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQSQLFunctionParameter] PRIMARY KEY ([ParameterId])
);
GO

CREATE TABLE dbo.[tQQSQLFunctionRelation] (
    [RelationId] INT IDENTITY(1, 1) NOT NULL,
    [FunctionId] INT NOT NULL DEFAULT 0,
    [SQLViewId] INT NULL,
    [SQLExecId] INT NULL,
    [SQLViewConditionId] INT NULL,
    [SQLQueryConditionId] INT NULL,
    [SQLViewColumnId] INT NULL,
    [QueryColumnId] INT NULL,
    [RelationType] NVARCHAR(MAX) NULL,
    [ArgsJson] NVARCHAR(MAX) NULL,
    [OrderIndex] INT NOT NULL DEFAULT 0,
    [Notes] NVARCHAR(MAX) NULL,
    [ApplyFunctionTo] NVARCHAR(MAX) NULL,
    [CreatedDate] DATETIME NOT NULL DEFAULT GETDATE(),
    [CreatedBy] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQSQLFunctionRelation] PRIMARY KEY ([RelationId])
);
GO

CREATE TABLE dbo.[tQQSQLFunctionSyntax] (
    [SyntaxId] INT IDENTITY(1, 1) NOT NULL,
    [FunctionId] INT NOT NULL DEFAULT 0,
    [DatabaseType] NVARCHAR(MAX) NULL,
    [SyntaxTemplate] NVARCHAR(MAX) NULL,
    [FunctionContent] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQSQLFunctionSyntax] PRIMARY KEY ([SyntaxId])
);
GO

CREATE TABLE dbo.[tQQSQLView] (
    [SQLViewId] INT IDENTITY(1, 1) NOT NULL,
    [SQLName] NVARCHAR(MAX) NULL,
    [ViewName] NVARCHAR(MAX) NULL,
    [SourceServerName] NVARCHAR(MAX) NULL,
    [SQLCatalog] NVARCHAR(MAX) NULL,
    [SQLSchema] NVARCHAR(MAX) NULL,
    [SQLComment] NVARCHAR(MAX) NULL,
    [SQLTip] NVARCHAR(MAX) NULL,
    [AppId] INT NOT NULL DEFAULT 0,
    [FnId] INT NULL,
    [StatusId] INT NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [ChangedBy] NVARCHAR(MAX) NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    [ViewContent] NVARCHAR(MAX) NULL,
    [SourceDatabaseIDs] NVARCHAR(MAX) NULL,
    [DropStatement] NVARCHAR(MAX) NULL,
    [CreateSegment] NVARCHAR(MAX) NULL,
    [IsCreatedView] BIT NULL,
    [IncludeViews] BIT NOT NULL DEFAULT 0,
    [IsUnionAll] BIT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQSQLView] PRIMARY KEY ([SQLViewId])
);
GO

CREATE TABLE dbo.[tQQSQLViewColumn] (
    [SQLViewId] INT NOT NULL DEFAULT 0,
    [SQLViewColumnId] INT IDENTITY(1, 1) NOT NULL,
    [ExcelColumn] NVARCHAR(MAX) NULL,
    [SQLViewTableId] INT NULL,
    [NewColumnName] NVARCHAR(MAX) NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [ChangedBy] NVARCHAR(MAX) NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    [DisplayOnOutput] BIT NULL,
    [TableColumnId] INT NULL,
    [CustomColumn] NVARCHAR(MAX) NULL,
    [Expression] NVARCHAR(MAX) NULL,
    [FunctionId] INT NULL,
    [HasFunction] BIT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQSQLViewColumn] PRIMARY KEY ([SQLViewColumnId])
);
GO

CREATE TABLE dbo.[tQQSQLViewCondition] (
    [SQLViewId] INT NOT NULL DEFAULT 0,
    [SQLViewConditionId] INT IDENTITY(1, 1) NOT NULL,
    [SQLViewTableId] INT NULL,
    [FromValue] NVARCHAR(MAX) NULL,
    [ToValue] NVARCHAR(MAX) NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [ChangedBy] NVARCHAR(MAX) NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    [TableColumnId] INT NULL,
    [ConditionTypeId] INT NOT NULL DEFAULT 0,
    [CustomCondition] NVARCHAR(MAX) NULL,
    [NewColumnDataType] NVARCHAR(MAX) NULL,
    [FunctionId] INT NULL,
    [HasFunction] BIT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQSQLViewCondition] PRIMARY KEY ([SQLViewConditionId])
);
GO

CREATE TABLE dbo.[tQQSQLViewJoinColumn] (
    [SQLViewJoinColumnId] INT IDENTITY(1, 1) NOT NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [ChangedBy] NVARCHAR(MAX) NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    [LeftViewTableId] INT NULL,
    [RightViewTableId] INT NULL,
    [SQLViewId] INT NOT NULL DEFAULT 0,
    [JoinTypeId] INT NOT NULL DEFAULT 0,
    [LeftTableColumnId] INT NULL,
    [RightTableColumnId] INT NULL,
    [LeftJoinClause] NVARCHAR(MAX) NULL,
    [RightJoinClause] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQSQLViewJoinColumn] PRIMARY KEY ([SQLViewJoinColumnId])
);
GO

CREATE TABLE dbo.[tQQSQLViewTable] (
    [SQLViewTableId] INT IDENTITY(1, 1) NOT NULL,
    [SQLViewId] INT NOT NULL DEFAULT 0,
    [TableAlias] NVARCHAR(MAX) NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [DateCreated] DATETIME NOT NULL DEFAULT GETDATE(),
    [ChangedBy] NVARCHAR(MAX) NULL,
    [DateLastChanged] DATETIME NOT NULL DEFAULT GETDATE(),
    [TableId] INT NOT NULL DEFAULT 0,
    [IsControllingTable] BIT NULL,
    [OrderIndex] INT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQSQLViewTable] PRIMARY KEY ([SQLViewTableId])
);
GO

CREATE TABLE dbo.[tQQStatus] (
    [StatusId] INT NOT NULL,
    [StatusDescription] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQStatus] PRIMARY KEY ([StatusId])
);
GO

CREATE TABLE dbo.[tQQTable] (
    [TableId] INT IDENTITY(1, 1) NOT NULL,
    [TableName] NVARCHAR(MAX) NULL,
    [DatabaseId] INT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQTable] PRIMARY KEY ([TableId])
);
GO

CREATE TABLE dbo.[tQQTableColumn] (
    [TableColumnId] INT IDENTITY(1, 1) NOT NULL,
    [TableId] INT NOT NULL DEFAULT 0,
    [ColumnName] NVARCHAR(MAX) NULL,
    [ISDataType] NVARCHAR(MAX) NULL,
    [ISMaxChar] INT NULL,
    [ISPrecision] INT NULL,
    [ISScale] INT NULL,
    CONSTRAINT [PK_tQQTableColumn] PRIMARY KEY ([TableColumnId])
);
GO

CREATE TABLE dbo.[tQQTypeQuery] (
    [QuickQueryTypeKey] INT IDENTITY(1, 1) NOT NULL,
    [QuickQueryType] NVARCHAR(MAX) NULL,
    [IsActive] BIT NOT NULL DEFAULT 1,
    CONSTRAINT [PK_tQQTypeQuery] PRIMARY KEY ([QuickQueryTypeKey])
);
GO

CREATE TABLE dbo.[tQQTypeQueryByDatabase] (
    [DatabaseId] INT NOT NULL,
    [QuickQueryTypeKey] INT NOT NULL,
    CONSTRAINT [PK_tQQTypeQueryByDatabase] PRIMARY KEY ([DatabaseId], [QuickQueryTypeKey])
);
GO

CREATE TABLE dbo.[tQQTypeSQL] (
    [SQLTypeKey] INT IDENTITY(1, 1) NOT NULL,
    [SQLType] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQTypeSQL] PRIMARY KEY ([SQLTypeKey])
);
GO

CREATE TABLE dbo.[tQQUserDatabase] (
    [UserDatabaseId] INT IDENTITY(1, 1) NOT NULL,
    [DatabaseId] INT NOT NULL DEFAULT 0,
    [UserId] NVARCHAR(128) NULL,
    CONSTRAINT [PK_tQQUserDatabase] PRIMARY KEY ([UserDatabaseId])
);
GO

CREATE TABLE dbo.[tQQUserDetail] (
    [UserId] NVARCHAR(128) NOT NULL,
    [OwnName] NVARCHAR(MAX) NULL,
    [ProjectNumberEnabled] BIT NOT NULL DEFAULT 0,
    [ProjectNameEnabled] BIT NOT NULL DEFAULT 0,
    [JobNumberEnabled] BIT NOT NULL DEFAULT 0,
    [UserGroupEnabled] BIT NOT NULL DEFAULT 0,
    [SalesNumberEnabled] BIT NOT NULL DEFAULT 0,
    [CommentsEnabled] BIT NOT NULL DEFAULT 0,
    [CanHidePassword] BIT NOT NULL DEFAULT 0,
    [WeeklyReportSettingEnabled] BIT NOT NULL DEFAULT 0,
    [GeneralReportSettingEnabled] BIT NOT NULL DEFAULT 0,
    [AccessByDatabase] BIT NOT NULL DEFAULT 0,
    [Disabled] BIT NOT NULL DEFAULT 0,
    [DisabledReason] NVARCHAR(MAX) NULL,
    [ListCaptionRightItem] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQUserDetail] PRIMARY KEY ([UserId])
);
GO

CREATE TABLE dbo.[tQQUserEmailPassword] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [UserId] NVARCHAR(128) NULL,
    [Email] NVARCHAR(256) NULL,
    [xPassword] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tQQUserEmailPassword] PRIMARY KEY ([Id])
);
GO

CREATE TABLE dbo.[tQQUserNotificationSetting] (
    [GUID] UNIQUEIDENTIFIER NOT NULL,
    [UserId] NVARCHAR(128) NULL,
    [EmailNotificationGUID] NVARCHAR(MAX) NULL,
    [EmailNotificationUniqueGUID] NVARCHAR(MAX) NULL,
    [CheckExpiration] BIT NOT NULL DEFAULT 0,
    [CheckConcurrent] BIT NOT NULL DEFAULT 0,
    [ExpirationDaysFromList] NVARCHAR(MAX) NULL,
    [ConcurrentNotLessThanValue] INT NOT NULL DEFAULT 0,
    [TriggerNotificationLastExpired] BIT NOT NULL DEFAULT 0,
    [TriggerNotificationMaintenanceExpired] BIT NOT NULL DEFAULT 0,
    [TriggerNotificationChangePassword] BIT NOT NULL DEFAULT 0,
    [TriggerNotificationNewUser] BIT NOT NULL DEFAULT 0,
    [TriggerNotificationMaxNotificationReached] BIT NOT NULL DEFAULT 0,
    [TriggerNotificationPersonalDBExceedMax] BIT NOT NULL DEFAULT 0,
    [LastLoginNotification] DATETIME NOT NULL DEFAULT GETDATE(),
    [ReadOnly] BIT NOT NULL DEFAULT 0,
    [AddedToEmailCampaign] BIT NOT NULL DEFAULT 0,
    [CheckOverrideCheckIfSent] BIT NOT NULL DEFAULT 0,
    CONSTRAINT [PK_tQQUserNotificationSetting] PRIMARY KEY ([GUID])
);
GO

CREATE INDEX [IX_tQQAuditLog_Timestamp] ON dbo.[tQQAuditLog] ([Timestamp]);
GO
CREATE INDEX [IX_tQQBackgroundJob_ExpiresDate] ON dbo.[tQQBackgroundJob] ([ExpiresDate]);
GO
