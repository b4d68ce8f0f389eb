-- EQQuery on SQL Server: the error log procedures of an ELMAH SQL Server error log, over the back
-- end's error table tQQErrorLog (the web site's DefaultConnection points at EQQuery). The installer
-- runs pQQEstablishPELRIMEXEnvironment just before the first file of this folder.
-- Runs as the SQL Server administrator; the installer splits the file on its GO lines.

USE EQQuery;
GO

IF OBJECT_ID(N'dbo.ELMAH_LogError', N'P') IS NOT NULL
    DROP PROCEDURE dbo.ELMAH_LogError;
GO

-- Stores one error; Sequence numbers the errors in the order they were logged.
CREATE PROCEDURE dbo.ELMAH_LogError
    @ErrorId UNIQUEIDENTIFIER,
    @Application NVARCHAR(60),
    @Host NVARCHAR(30),
    @Type NVARCHAR(100),
    @Source NVARCHAR(60),
    @Message NVARCHAR(500),
    @User NVARCHAR(50),
    @AllXml NVARCHAR(MAX),
    @StatusCode INT,
    @TimeUtc DATETIME
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.tQQErrorLog (ErrorId, [Application], Host, [Type], [Source], [Message], [User], AllXml, StatusCode, TimeUtc, [Sequence])
    SELECT @ErrorId, @Application, @Host, @Type, @Source, @Message, @User, @AllXml, @StatusCode, @TimeUtc,
           ISNULL(MAX([Sequence]), 0) + 1
      FROM dbo.tQQErrorLog WITH (UPDLOCK, HOLDLOCK);
END
GO

IF OBJECT_ID(N'dbo.ELMAH_GetErrorXml', N'P') IS NOT NULL
    DROP PROCEDURE dbo.ELMAH_GetErrorXml;
GO

-- The stored XML of one error of the application.
CREATE PROCEDURE dbo.ELMAH_GetErrorXml
    @Application NVARCHAR(60),
    @ErrorId UNIQUEIDENTIFIER
AS
BEGIN
    SET NOCOUNT ON;
    SELECT AllXml
      FROM dbo.tQQErrorLog
     WHERE ErrorId = @ErrorId AND [Application] = @Application;
END
GO

IF OBJECT_ID(N'dbo.ELMAH_GetErrorsXml', N'P') IS NOT NULL
    DROP PROCEDURE dbo.ELMAH_GetErrorsXml;
GO

-- One page of the application's errors, newest first, as <error> elements, and how many it has.
CREATE PROCEDURE dbo.ELMAH_GetErrorsXml
    @Application NVARCHAR(60),
    @PageIndex INT = 0,
    @PageSize INT = 15,
    @TotalCount INT OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT @TotalCount = COUNT(*) FROM dbo.tQQErrorLog WHERE [Application] = @Application;

    SELECT errorId = ErrorId, [application] = [Application], host = Host, [type] = [Type],
           [source] = [Source], [message] = [Message], [user] = [User], statusCode = StatusCode,
           [time] = CONVERT(VARCHAR(50), TimeUtc, 126) + 'Z'
      FROM dbo.tQQErrorLog
     WHERE [Application] = @Application
     ORDER BY TimeUtc DESC, [Sequence] DESC
    OFFSET (@PageIndex * @PageSize) ROWS FETCH NEXT @PageSize ROWS ONLY
    FOR XML RAW('error');
END
GO
