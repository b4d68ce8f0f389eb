-- PELRIMEXDemo on SQL Server: the demo client database, made again from nothing.
-- Runs as the SQL Server administrator connected to master; the installer splits the file on its
-- GO lines. PELRIMEXLogin gets its user here later (pQQEstablishPELRIMEXEnvironment).

USE master;
GO

IF DB_ID(N'PELRIMEXDemo') IS NOT NULL
BEGIN
    ALTER DATABASE PELRIMEXDemo SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
    DROP DATABASE PELRIMEXDemo;
END
GO

CREATE DATABASE PELRIMEXDemo;
GO
