-- PELRIMEXDemo on SQL Server: moves the demo dates forward so that the newest order is dated today
-- (customers' creation dates move by the same number of days). Run after the demo database is
-- restored, and on an upgrade that keeps the demo database.
-- Runs as the SQL Server administrator; the installer splits the file on its GO lines.

USE PELRIMEXDemo;
GO

DECLARE @days INT = DATEDIFF(DAY, (SELECT MAX(OrderDate) FROM dbo.CustomerOrder), CAST(GETDATE() AS DATE));
IF @days > 0
BEGIN
    UPDATE dbo.CustomerOrder SET OrderDate = DATEADD(DAY, @days, OrderDate);
    UPDATE dbo.Customer SET CreatedDate = DATEADD(DAY, @days, CreatedDate);
END
GO
