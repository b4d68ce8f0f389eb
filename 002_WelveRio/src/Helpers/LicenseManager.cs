using WelveRio.Controllers;
using WelveRio.Models;
using Portable.Licensing;
using Portable.Licensing.Validation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Data.SqlClient;
using System.Management;
using System.Security.Cryptography;
using System.Web;
using System.Web.Caching;

namespace WelveRio.Helpers
{
    /// <summary>
    /// Loads the licence installed under the site (License\License.lic below the application base
    /// folder) or given as text, checks it (signature, expiry, MAC address of this machine, app
    /// version) and compares its feature limits with what the admin database holds.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// The licensor's public key (base64 of a DER SubjectPublicKeyInfo, ECDSA) that licence
        /// signatures are checked with. The vendor's key is not in this source, so it stays empty
        /// and no licence file validates.
        /// </summary>
        private const string PublicKey = "";

        private const string MacAddressAttribute = "mac";
        private const string VersionAttribute = "version";
        private const string UnlimitedFlagAttribute = "unlimited-flag";
        private const string ServerFeature = "pelrimex-server";
        private const string DatabaseFeature = "pelrimex-database";
        private const string ActiveUserFeature = "pelrimex-active-user";
        private const string LicensedUserFeature = "pelrimex-licensed-user";
        private const string ActiveViewFeature = "pelrimex-active-view";
        private const string ActiveQueryFeature = "pelrimex-active-query";

        /// <summary>
        /// The licence last loaded, or null when none could be read.
        /// </summary>
        public License PELRIMEXLicense { get; private set; }

        /// <summary>
        /// Set by ValidateLicense: whether this server runs inside a virtual machine.
        /// </summary>
        public bool IsOnVirtualMachine { get; private set; }

        public bool LoadLicenseFromMachine()
        {
            var licenseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License", "License.lic");
            if (!File.Exists(licenseFilePath))
            {
                PELRIMEXLicense = null;
                return false;
            }
            return LoadLicenseFromText(File.ReadAllText(licenseFilePath));
        }

        /// <summary>
        /// Reads the licence text; false when it is empty or not a licence. Loading says nothing
        /// about validity: call ValidateLicense.
        /// </summary>
        public bool LoadLicenseFromText(string licenseText)
        {
            PELRIMEXLicense = null;
            if (string.IsNullOrWhiteSpace(licenseText))
            {
                return false;
            }
            try
            {
                PELRIMEXLicense = License.Load(licenseText.Trim().TrimStart('\uFEFF'));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public LicenceValidationResult ValidateLicense(bool isCheckLicenseVersion)
        {
            var result = new LicenceValidationResult();
            if (PELRIMEXLicense == null)
            {
                result.Error = string.Format("{0} is not found.", "License");
                return result;
            }

            result.DoValidate = true;
            IsOnVirtualMachine = DetectVirtualMachine();

            var failure = PELRIMEXLicense.Validate()
                .Signature(PublicKey)
                .And()
                .ExpirationDate()
                .AssertValidLicense()
                .FirstOrDefault();
            if (failure != null)
            {
                result.Error = failure.Message;
                return result;
            }

            var licenseMac = NormalizeMacAddress(PELRIMEXLicense.AdditionalAttributes.Get(MacAddressAttribute));
            if (string.IsNullOrEmpty(licenseMac))
            {
                result.Error = "MAC address is not supplied in this license.";
                return result;
            }
            if (!GetMacAddresses().Select(NormalizeMacAddress).Contains(licenseMac))
            {
                result.Error = "MAC address is not matched.";
                return result;
            }

            if (isCheckLicenseVersion)
            {
                var licenseVersion = PELRIMEXLicense.AdditionalAttributes.Get(VersionAttribute);
                if (!string.IsNullOrEmpty(licenseVersion) && GetMajorVersion(licenseVersion) != GetMajorVersion(Convert.ToString(Properties.Settings.Default.AppVersion)))
                {
                    result.Error = string.Format("This license is for version {0}, not for version {1}.", licenseVersion, Properties.Settings.Default.AppVersion);
                    return result;
                }
            }

            result.IsValid = true;
            return result;
        }

        /// <summary>
        /// The feature value that stands for "unlimited" (0 unless the licence names another in
        /// its "unlimited-flag" attribute). Read from the given licence, or the loaded one when
        /// null; a licence that does not validate gives -1, which marks nothing as unlimited.
        /// </summary>
        public int GetUnlimitedFlagValInt(License license)
        {
            var checkedLicense = license ?? PELRIMEXLicense;
            if (checkedLicense == null || !IsValid(checkedLicense))
            {
                return -1;
            }
            int flag;
            var value = checkedLicense.AdditionalAttributes.Get(UnlimitedFlagAttribute);
            return int.TryParse(value, out flag) ? flag : 0;
        }

        public bool IsExceedServer()
        {
            return IsExceed(ServerFeature, GetServerCount);
        }

        public bool IsExceedDatabase()
        {
            return IsExceed(DatabaseFeature, GetActiveDatabaseCount);
        }

        public bool IsExceedActiveUser()
        {
            var feature = PELRIMEXLicense != null && PELRIMEXLicense.ProductFeatures.Get(ActiveUserFeature) == null
                ? LicensedUserFeature
                : ActiveUserFeature;
            return IsExceed(feature, GetUserCount);
        }

        /// <summary>
        /// The active-query limit holds per database: counts the active queries of this one.
        /// </summary>
        public bool IsExceedActiveQuery(string database)
        {
            return IsExceed(ActiveQueryFeature, () => CountActive(database, countViews: false));
        }

        /// <summary>
        /// The active-view limit holds per database: counts the active views of this one.
        /// </summary>
        public bool IsExceedActiveView(string database)
        {
            return IsExceed(ActiveViewFeature, () => CountActive(database, countViews: true));
        }

        /// <summary>
        /// True when one more item would pass the licence's limit for this feature. Without a valid
        /// licence every limit counts as reached; a feature the licence does not name, or whose
        /// value is the unlimited flag, has no limit.
        /// </summary>
        private bool IsExceed(string feature, Func<int> currentCount)
        {
            if (PELRIMEXLicense == null || !IsValid(PELRIMEXLicense))
            {
                return true;
            }
            var value = PELRIMEXLicense.ProductFeatures.Get(feature);
            if (value == null)
            {
                return false;
            }
            int limit;
            if (!int.TryParse(value, out limit))
            {
                return true;
            }
            if (limit == GetUnlimitedFlagValInt(PELRIMEXLicense))
            {
                return false;
            }
            return currentCount() >= limit;
        }

        private bool IsValid(License license)
        {
            var current = PELRIMEXLicense;
            try
            {
                PELRIMEXLicense = license;
                return ValidateLicense(isCheckLicenseVersion: true).IsValid;
            }
            finally
            {
                PELRIMEXLicense = current;
            }
        }

        /// <summary>
        /// Number of distinct server instances among the active databases.
        /// </summary>
        public static int GetServerCount()
        {
            return ActiveDatabaseServers().Select(s => (s ?? string.Empty).Trim().ToUpperInvariant()).Distinct().Count();
        }

        public static int GetActiveDatabaseCount()
        {
            return ActiveDatabaseServers().Count;
        }

        public static int GetActiveQueryCount()
        {
            return CountActive(null, countViews: false);
        }

        public static int GetActiveViewCount()
        {
            return CountActive(null, countViews: true);
        }

        /// <summary>
        /// Users that are not locked out.
        /// </summary>
        public static int GetUserCount()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    using (var db = new Models.ModelContexts.SQLServerContext.SQLServerEQQueryEntities())
                        return db.tQQAspNetUsers.Count(u => !u.LockoutEnabled);
                case Constants.DBSystemName.MySQL:
                    using (var db = new Models.ModelContexts.MySQLContext.MySQLEQQueryEntities())
                        return db.tqqaspnetusers.Count(u => !u.LockoutEnabled);
                default:
                    using (var db = new Models.ModelContexts.PostgreSQLContext.PostgreSQLEQQueryEntities())
                        return db.tQQAspNetUsers.Count(u => !u.LockoutEnabled);
            }
        }

        private static List<string> ActiveDatabaseServers()
        {
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    using (var db = new Models.ModelContexts.SQLServerContext.SQLServerEQQueryEntities())
                        return db.tQQDatabases.Where(d => d.IsActive).Select(d => d.ServerInstance).ToList();
                case Constants.DBSystemName.MySQL:
                    using (var db = new Models.ModelContexts.MySQLContext.MySQLEQQueryEntities())
                        return db.tqqdatabases.Where(d => d.IsActive).Select(d => d.ServerInstance).ToList();
                default:
                    using (var db = new Models.ModelContexts.PostgreSQLContext.PostgreSQLEQQueryEntities())
                        return db.tQQDatabases.Where(d => d.IsActive).Select(d => d.ServerInstance).ToList();
            }
        }

        /// <summary>
        /// Queries (or views) whose status is Active, in one database (its catalog name) or, when
        /// database is null, in all.
        /// </summary>
        private static int CountActive(string database, bool countViews)
        {
            var active = Utility.GetEnumDescription(Constants.Status.Active);
            switch (ConnectionSQLModel.DBSystem)
            {
                case Constants.DBSystemName.MSSQL:
                    using (var db = new Models.ModelContexts.SQLServerContext.SQLServerEQQueryEntities())
                    {
                        var statusIds = db.tQQStatus.Where(s => s.StatusDescription == active).Select(s => (int?)s.StatusId);
                        if (countViews)
                        {
                            var views = db.tQQSQLViews.Where(v => statusIds.Contains(v.StatusId));
                            return database == null ? views.Count() : views.Count(v => v.SQLCatalog == database);
                        }
                        var queries = db.tQQSQLExecs.Where(q => statusIds.Contains(q.StatusId));
                        return database == null ? queries.Count() : queries.Count(q => q.SQLCatalog == database);
                    }
                case Constants.DBSystemName.MySQL:
                    using (var db = new Models.ModelContexts.MySQLContext.MySQLEQQueryEntities())
                    {
                        var statusIds = db.tqqstatus.Where(s => s.StatusDescription == active).Select(s => (int?)s.StatusId);
                        if (countViews)
                        {
                            var views = db.tqqsqlviews.Where(v => statusIds.Contains(v.StatusId));
                            return database == null ? views.Count() : views.Count(v => v.SQLCatalog == database);
                        }
                        var queries = db.tqqsqlexecs.Where(q => statusIds.Contains(q.StatusId));
                        return database == null ? queries.Count() : queries.Count(q => q.SQLCatalog == database);
                    }
                default:
                    using (var db = new Models.ModelContexts.PostgreSQLContext.PostgreSQLEQQueryEntities())
                    {
                        var statusIds = db.tQQStatuses.Where(s => s.StatusDescription == active).Select(s => (int?)s.StatusId);
                        if (countViews)
                        {
                            var views = db.tQQSQLViews.Where(v => statusIds.Contains(v.StatusId));
                            return database == null ? views.Count() : views.Count(v => v.SQLCatalog == database);
                        }
                        var queries = db.tQQSQLExecs.Where(q => statusIds.Contains(q.StatusId));
                        return database == null ? queries.Count() : queries.Count(q => q.SQLCatalog == database);
                    }
            }
        }

        /// <summary>
        /// This server's name, as sent to the licence service and written into issued licences.
        /// </summary>
        public static string GetServerName()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// The MAC address of the first working network card (not loopback or tunnel), as
        /// AA:BB:CC:DD:EE:FF; empty when the machine has none.
        /// </summary>
        public static string GetMacAddress()
        {
            return GetMacAddresses().FirstOrDefault() ?? string.Empty;
        }

        private static List<string> GetMacAddresses()
        {
            var addresses = new List<string>();
            try
            {
                var cards = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1);
                foreach (var card in cards)
                {
                    var bytes = card.GetPhysicalAddress().GetAddressBytes();
                    if (bytes.Length == 6 && bytes.Any(b => b != 0))
                    {
                        addresses.Add(string.Join(":", bytes.Select(b => b.ToString("X2"))));
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }
            return addresses.Distinct().ToList();
        }

        private static string NormalizeMacAddress(string macAddress)
        {
            return macAddress == null
                ? null
                : new string(macAddress.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        }

        private static int GetMajorVersion(string version)
        {
            int major;
            var first = (version ?? string.Empty).Trim().TrimStart('v', 'V').Split('.')[0];
            return int.TryParse(first, out major) ? major : -1;
        }

        /// <summary>
        /// Reads the machine's maker and model as Linux shows them (/sys/class/dmi/id) and
        /// compares them with the hypervisors' names.
        /// </summary>
        private static bool DetectVirtualMachine()
        {
            var machineInfo = new MachineInfo
            {
                Manufacturer = ReadDmi("sys_vendor"),
                Model = ReadDmi("product_name")
            };
            var text = (machineInfo.Manufacturer + " " + machineInfo.Model).ToLowerInvariant();
            return new[] { "vmware", "virtualbox", "kvm", "qemu", "xen", "virtual machine", "bochs", "parallels", "amazon ec2", "google compute engine" }
                .Any(text.Contains);
        }

        private static string ReadDmi(string name)
        {
            try
            {
                var path = Path.Combine("/sys/class/dmi/id", name);
                return File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }

    public class LicenseManagerModels
    {
        public LicenseManagerModels()
        {
        }
    }

    /// <summary>
    /// Every field is a plain settable property with default values, so a fresh instance reports
    /// not valid, not existing, zero remaining days and no warning until filled in.
    /// </summary>
    public class LicenseStatus
    {
        public LicenseStatus()
        {
            // BuyLicenceURL is copied from application settings when the object is built, so every
            // status carries the purchase link even if nothing else sets it; a later settings
            // change only affects new instances.
            BuyLicenceURL = Properties.Settings.Default.BuyLicenseURL;
        }
        /// <summary>
        /// Código de licencia válido o no
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Código de licencia existe o no
        /// </summary>
        public bool IsExisted { get; set; }

        /// <summary>
        /// Código de licencia de máquina virtual o no
        /// </summary>
        public bool IsOnVirtualMachine { get; set; }

        /// <summary>
        /// Ngày hết hạn
        /// </summary>
        public string ExpiredDate { get; set; }

        /// <summary>
        /// Id của License
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Loại license
        /// </summary>
        public string LicenceType { get; set; }

        /// <summary>
        /// Thông báo lỗi licencse
        /// </summary>
        public string LicenseError { get; set; }

        /// <summary>
        /// Link mua hàng
        /// </summary>
        public string BuyLicenceURL { get; set; }
        /// <summary>
        /// Cờ đánh dấu hiển thị cảnh báo hết hạn license
        /// </summary>
        public bool IsWarningExpiredDate { get; set; }

        /// <summary>
        /// Số ngày còn lại trước khi hết hạn license
        /// </summary>
        public int RemainingDays { get; set; }

        /// <summary>
        /// Cờ kiểm tra license có đã được cập nhật mới không
        /// </summary>
        public bool IsUpdated { get; set; }

        /// <summary>
        /// Ngày sửa đổi license
        /// </summary>
        public DateTime? ModifyDate { get; set; }

    }
    /// <summary>
    /// DoValidate and IsValid are separate flags, so a result can record that validation was
    /// skipped as distinct from validation that failed.
    /// </summary>
    public class LicenceValidationResult
    {
        public bool DoValidate { get; set; }
        public bool IsValid { get; set; }
        /// <summary>
        /// Nothing here ties Error to IsValid being false; callers should not assume Error is null
        /// on success.
        /// </summary>
        public string Error { get; set; }
    }
    /// <summary>
    /// Catch windows machine infos (HallID.a.k.a machineCode, manufacturer, modelNumber)
    /// </summary>
    public class MachineInfo
    {
        /// <summary>
        /// Manufacturer, Model and Data start null and nothing here fills them.
        /// </summary>
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Data { get; set; }
    }
}
