-- Build 119 on MariaDB (CREATE INDEX IF NOT EXISTS is MariaDB's): the expiry clean-up of background jobs filters on ExpiresDate; index it.
-- Runs in EQQuery when the installed build is below 119 (a new install of this package has it already).
CREATE INDEX IF NOT EXISTS IX_tqqbackgroundjob_ExpiresDate ON tqqbackgroundjob (`ExpiresDate`);
