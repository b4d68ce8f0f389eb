-- Build 119 on PostgreSQL: the expiry clean-up of background jobs filters on ExpiresDate; index it.
-- Runs as PELRIMEXLogin, connected to EQQuery, when the installed build is below 119 (a new install of this package has it already).
CREATE INDEX IF NOT EXISTS "IX_tQQBackgroundJob_ExpiresDate" ON public."tQQBackgroundJob" ("ExpiresDate");
