namespace ValraRia
{
    /// <summary>
    /// Grouped names that the PostgreSQL installer (Helpers/ValraRiaPostgreSQL.cs) reads as
    /// Constants.PELRIMEX.X, Constants.Config.X, Constants.DBColumnName.X and Constants.SystemKey.X;
    /// each points at the flat constant of the same meaning where one exists.
    /// </summary>
    public static partial class Constants
    {
        public static class PELRIMEX
        {
            public const string EQQuery = Eqquery;

            public const string PELRIMEXDemo = PelrimexDemo;

            public const string PELRIMEXLogin = PelrimexLogin;

            /// <summary>The PostgreSQL administrator role the PELRIMEXDemo scripts run as.</summary>
            public const string PostgreSQL = PostgresDatabase;

            public const string PostgreSQL_FQQ_SetupFDWConnection = SetupFDWConnection;
        }

        public static class Config
        {
            /// <summary>Pattern of the script files in a script folder.</summary>
            public const string PostgreSQLScriptFile = SqlExtension;

            /// <summary>PELRIMEXDemo procedures; {0} in the file takes the server name.</summary>
            public const string PostgreSQLEQQDemoProceduresScriptFile = "2_PELRIMEXDemo_Procedures.sql";

            /// <summary>EQQuery functions, run one CREATE OR REPLACE FUNCTION at a time.</summary>
            public const string PostgreSQLEQQueryFunctionsScriptFile = "3_EQQuery_Functions.sql";

            /// <summary>EQQuery procedures, run one CREATE OR REPLACE PROCEDURE at a time, then the postgres_fdw links.</summary>
            public const string PostgreSQLEQQueryProceduresScriptFile = "2_EQQuery_Procedures.sql";

            public const string NpgsqlConnectionName = NpgsqlProvider;
        }

        public static class DBColumnName
        {
            public const string InstalledBuildLevel = InstalledBuildLevelField;
        }

        public static class SystemKey
        {
            /// <summary>Separator of the parts of a build level such as "5-2-118".</summary>
            public const char Minus = '-';
        }
    }
}
