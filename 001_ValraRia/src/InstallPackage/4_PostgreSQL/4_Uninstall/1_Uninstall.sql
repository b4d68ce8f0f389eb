-- Uninstall on PostgreSQL: drops the EQQuery and PELRIMEXDemo databases and hands back the postgres
-- database that earlier installs gave to PELRIMEXLogin, so the installer can drop the role afterwards.
-- Runs as the PostgreSQL administrator connected to the postgres database, the installer sends
-- it one statement at a time (split after each semicolon).
SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname IN ('EQQuery', 'PELRIMEXDemo') AND pid <> pg_backend_pid();
DROP DATABASE IF EXISTS "EQQuery";
DROP DATABASE IF EXISTS "PELRIMEXDemo";
ALTER DATABASE postgres OWNER TO CURRENT_USER;
