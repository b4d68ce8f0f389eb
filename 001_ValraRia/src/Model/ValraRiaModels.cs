/*
 * Groups the form's field values per database system, so installer helpers read plain properties
 * instead of controls. Every string starts empty and every bool false, so a model that was never
 * filled reads as blank fields rather than nulls.
 */
namespace ValraRia.Model
{
    /// <summary>
    /// The values of the database fields, copied out of a form (or a headless config) so the
    /// per-database installers can run without the form: one model per database system.
    /// </summary>
    public class ValraRiaModels
    {
        /// <summary>
        /// Each model is created up front, so a caller can fill one system's fields without null
        /// checks on the others.
        /// </summary>
        public ValraRiaSQLServerModel sQLServerModel { get; set; } = new ValraRiaSQLServerModel();

        public ValraRiaMySQLModel mySQLModel { get; set; } = new ValraRiaMySQLModel();

        public ValraRiaPostgreModel postgreModel { get; set; } = new ValraRiaPostgreModel();
    }

    /// <summary>The SQL Server fields.</summary>
    public class ValraRiaSQLServerModel
    {
        public string txtSQLServer { get; set; } = string.Empty;
        public string txtSQLServerAdmin { get; set; } = string.Empty;
        public string txtPasswordSQLServerAdmin { get; set; } = string.Empty;
        public string txtPasswordPELRIMEXLogin { get; set; } = string.Empty;
        public string txtRepasswordPELRIMEXLogin { get; set; } = string.Empty;
        public string txtPELRIMEXControlFolder { get; set; } = string.Empty;
        public string txtSeparateDbLocation { get; set; } = string.Empty;
        public string cbDatabaseName { get; set; } = string.Empty;
        public bool cbDatabaseNameEnabled { get; set; }
        public bool cbDemoChecked { get; set; }
        public bool cbSeparateDbServerChecked { get; set; }
    }

    /// <summary>The MySQL fields.</summary>
    public class ValraRiaMySQLModel
    {
        /// <summary>
        /// ValidateMySQLDatabaseInformation trims these without null checks. The empty defaults
        /// keep an unfilled model from throwing; it fails instead on the host name check.
        /// </summary>
        public string txtMySQLHostName { get; set; } = string.Empty;
        public string txtMySQLPort { get; set; } = string.Empty;
        public string txtMySQLUserName { get; set; } = string.Empty;
        public string txtMySQLPass { get; set; } = string.Empty;
        public string txtMySQLControlFolder { get; set; } = string.Empty;
        /// <summary>
        /// Must equal txtMySQLEQQLoginConfirmPass exactly, spaces and case included, to pass
        /// validation.
        /// </summary>
        public string txtMySQLEQQLoginPass { get; set; } = string.Empty;
        public string txtMySQLEQQLoginConfirmPass { get; set; } = string.Empty;
        public string cbbMySQLDatabase { get; set; } = string.Empty;
        /// <summary>
        /// When true, the validator does not require cbbMySQLDatabase, and SetUpClientData
        /// registers PELRIMEXDemo.
        /// </summary>
        public bool cbMySQLDemoOnlyChecked { get; set; }
    }

    /// <summary>The PostgreSQL fields; cbbPostgreSQLDatabase holds "schema.database".</summary>
    public class ValraRiaPostgreModel
    {
        public string txtPostgreServer { get; set; } = string.Empty;
        public string txtPostgrePort { get; set; } = string.Empty;
        public string txtPostgreUser { get; set; } = string.Empty;
        public string txtPostgrePassword { get; set; } = string.Empty;
        public string txtPostgrePELRIMEXLoginPass { get; set; } = string.Empty;
        public string txtPostgrePELRIMEXLoginConfirmPass { get; set; } = string.Empty;
        public string txtPostgreControlFolder { get; set; } = string.Empty;
        public string cbbPostgreSQLDatabase { get; set; } = string.Empty;
        public bool cbDemoChecked { get; set; }
        public bool cbPostgreSQLDemoOnlyChecked { get; set; }
    }
}
