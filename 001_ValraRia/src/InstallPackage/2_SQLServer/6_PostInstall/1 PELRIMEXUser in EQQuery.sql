-- Post-install on SQL Server (after a new install, a restore or an upgrade): EQQuery's PELRIMEXUser
-- mapped to the login PELRIMEXLogin again (a restored database keeps the user of another server's
-- login) and a member of PELRIMEXAdminRole.
-- Runs as the SQL Server administrator connected to master; the installer splits the file on its
-- GO lines.

USE EQQuery;
GO

IF DATABASE_PRINCIPAL_ID(N'PELRIMEXUser') IS NOT NULL
   AND EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'PELRIMEXLogin')
    ALTER USER PELRIMEXUser WITH LOGIN = PELRIMEXLogin;

IF DATABASE_PRINCIPAL_ID(N'PELRIMEXUser') IS NOT NULL
   AND DATABASE_PRINCIPAL_ID(N'PELRIMEXAdminRole') IS NOT NULL
   AND IS_ROLEMEMBER(N'PELRIMEXAdminRole', N'PELRIMEXUser') = 0
    ALTER ROLE PELRIMEXAdminRole ADD MEMBER PELRIMEXUser;
GO
