-- Uninstall on MariaDB/MySQL: drops the EQQuery and PELRIMEXDemo databases and the PELRIMEXLogin
-- user. Runs as the database administrator.
DROP DATABASE IF EXISTS EQQuery;
DROP DATABASE IF EXISTS PELRIMEXDemo;
DROP USER IF EXISTS 'PELRIMEXLogin'@'%';
FLUSH PRIVILEGES;
