/*
 * Shared license constants: lower-case keys that name license fields and feature counts, the
 * messages shown when a license check fails, and the kinds of machine a license may allow.
 */
using ValraRia;

namespace PELRIMEXUtility.Helpers
{
    public static class LicenseMessage
    {
        public const string MacAddress = "mac";
        public const string ServerName = "server-name";
        public const string Edition = "edition";
        /// <summary>
        /// Feature keys for server, database, user, view and query counts; the Limited messages
        /// below cover the same five counts.
        /// </summary>
        public const string PELRIMEXServerFeature = "pelrimex-server";
        public const string PELRIMEXDatabaseFeature = "pelrimex-database";
        public const string PELRIMEXUserFeature = "pelrimex-active-user";
        public const string PELRIMEXViewFeature = "pelrimex-active-view";
        public const string PELRIMEXQueryFeature = "pelrimex-active-query";

        public const string MacAddressNotFound = "MAC address is not supplied in this license.";
        public const string MacAddressNotMatched = "MAC address is not matched.";
        public const string ClockNotMatched = "System clock is not correct.";
        public const string LimitedPELRIMEXServer = "Number of servers is exceeded license limitation.";
        public const string LimitedPELRIMEXDatabase = "Number of active databases is exceeded license limitation.";
        public const string LimitedPELRIMEXActiveUser = "Number of users is exceeded license limitation.";
        public const string LimitedPELRIMEXActiveView = "Number of active views is exceeded license limitation.";
        public const string LimitedPELRIMEXActiveQuery = "Number of active queries is exceeded license limitation.";
        /// <summary>
        /// Composite format string, where {0} takes the manufacturer and {1} the model, as in
        /// string.Format(VirtualMachineFound, manufacturer, model).
        /// </summary>
        public const string VirtualMachineFound = "Virtual machine is detected (manufacturer {0}, model {1}). PELRIMEX license does not support for this type of virtual machine.";
    }

    /// <summary>
    /// Machine categories with fixed integer values 0 to 3, so stored or compared numbers keep
    /// their meaning if the members are reordered.
    /// </summary>
    public enum MachineType
    {
        Physical = 0,
        VirtualBlacklist = 1,
        Amazon = 2,
        AllowAll = 3
    }
}
