-- Build 119 on SQL Server: the expiry clean-up of background jobs filters on ExpiresDate; index it.
-- Runs as the SQL Server administrator when the installed build is below 119.

USE EQQuery;
GO

IF NOT EXISTS (SELECT 1 FROM sys.indexes
                WHERE name = N'IX_tQQBackgroundJob_ExpiresDate' AND object_id = OBJECT_ID(N'dbo.tQQBackgroundJob'))
    CREATE INDEX [IX_tQQBackgroundJob_ExpiresDate] ON dbo.[tQQBackgroundJob] ([ExpiresDate]);
GO
