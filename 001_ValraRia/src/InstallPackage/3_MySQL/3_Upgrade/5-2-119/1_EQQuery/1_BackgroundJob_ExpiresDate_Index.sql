-- Build 119 on MariaDB/MySQL: the expiry clean-up of background jobs filters on ExpiresDate; index it.
-- Runs in EQQuery when the installed build is below 119.
CREATE INDEX IX_tqqbackgroundjob_ExpiresDate ON tqqbackgroundjob (`ExpiresDate`);
