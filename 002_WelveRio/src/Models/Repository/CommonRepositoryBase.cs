/*
 * Supplies shared repository behavior for the database-specific repositories: reading the blog RSS
 * feed and building cached application information. It also declares the export, clone and user
 * validation operations that derived classes implement. GetAppInfo validates the caller through
 * the abstract ValidateUser. It serves a cached result keyed "AppInfo" unless the license file has
 * changed since that result was built. Otherwise it rebuilds the result from the assembly file,
 * settings, the license helper and the MFA and MCP configuration helpers.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Properties;
using log4net;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace WelveRio.Models.Repository
{
    public abstract class CommonRepositoryBase : ICommonRepository
    {
        #region Config file management       
        /// <summary>
        /// Fetches the feed URL from settings and deserializes the response body as Rss. Returns up
        /// to the first five items, each with a cleaned link, a creator and a parsed date.
        /// Deserialization and parsing failures reach the caller, since the catch only rethrows.
        /// </summary>
        public List<RssChanelItem> GetBlogFeed()
        {
            try
            {
                var client = new RestClient(Settings.Default.BlogFeedUrl);
                var request = new RestRequest();
                var apiResponse = client.Execute(request);
                XmlSerializer serializer = new XmlSerializer(typeof(Rss));

                using (StringReader reader = new StringReader(apiResponse.Content))
                {
                    var result = (Rss)(serializer.Deserialize(reader));
                    List<RssChanelItem> rssChanelItems = new List<RssChanelItem>();
                    for (int i = 0; i < result.Channel.Items.Count(); i++)
                    {
                        // Items after the fifth are skipped, though the loop still visits them.
                        if (i < 5)
                        {
                            RssChanelItem item = result.Channel.Items[i];
                            item.Link = item.Link.Replace("\n", "").Replace("\t", "").Trim();
                            // An empty or missing creator is replaced by a fixed placeholder name.
                            item.Creator = string.IsNullOrEmpty(item.Creator) ? "Jane Doe" : item.Creator;
                            //Example format: Tue, 19 Nov 2019 21:32:07 +0000 but not include (+0000)
                            string format = "ddd, dd MMM yyyy";
                            // Keeps only the first 16 characters, e.g. "Tue, 19 Nov 2019", so the
                            // time and offset are dropped and PubDate is midnight of that day; a
                            // shorter string makes Substring throw.
                            string dateStr = item.PubDateStr.Substring(0, format.Length);
                            DateTime pubDate = DateTime.ParseExact(dateStr, format, CultureInfo.InvariantCulture);
                            item.PubDate = pubDate;
                            rssChanelItems.Add(item);
                        }
                    }
                    return rssChanelItems;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        protected static readonly ILog _log = LogManager.GetLogger(typeof(CommonRepositoryBase));
        #endregion
        #region Get application informarion
        public GetAppInfoViewModel GetAppInfo(string userId = null)
        {
            try
            {
                //Only validate user when userId exists
                if (!string.IsNullOrEmpty(userId))
                {
                    ValidateUser(userId);
                }
                string cacheKey = "AppInfo";
                // A cached entry is reused only while IsLicenseCacheStale reports that the license
                // file still matches it; otherwise it is removed and rebuilt below.
                var appInfo = Utility.GetCache(cacheKey) as GetAppInfoViewModel;
                if (appInfo != null)
                {
                    if (IsLicenseCacheStale(appInfo.LoadLicenseStatus))
                    {
                        Utility.ClearCache(cacheKey);
                    }
                    else
                    {
                        return appInfo;
                    }
                }

                // The build date is the local last write time of this assembly's DLL under the Bin
                // folder.
                string appDllFullPath = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + @"\Bin\" + Assembly.GetExecutingAssembly().GetName().Name + ".dll");
                DateTime appBuiltDateTime = System.IO.File.GetLastWriteTime(appDllFullPath);
                string formatedAppVersionStr = Settings.Default.AppVersion;
                // "3-2-105" becomes "3.2 Build 105"; any other number of dash-separated parts
                // leaves the raw setting unchanged.
                var version = Settings.Default.AppVersion.Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
                if (version.Length == 3)
                {
                    formatedAppVersionStr = string.Format("{0}.{1} Build {2}", version[0], version[1], version[2]);
                }

                LicenseStatus getLicenseStatus = LicenseHelper.GetLicenseStatusFromMachine();
                GetAppInfoViewModel result = new GetAppInfoViewModel()
                {
                    AppVersion = formatedAppVersionStr,
                    BuiltDate = appBuiltDateTime,
                    LoadLicenseStatus = getLicenseStatus,
                    SystemServerType = ConnectionSQLModel.DBSystem.ToString(),
                    Mfa = new MfaSettings
                    {
                        OtpEnabled = MfaConfigurationHelper.OtpEnabled,
                        OtpExpirationSeconds = MfaConfigurationHelper.OtpExpirationSeconds,
                        RememberDeviceEnabled = MfaConfigurationHelper.OtpRememberDeviceEnabled,
                        RememberDeviceDays = MfaConfigurationHelper.OtpRememberDeviceDays,
                        OtpMaxAttempts = MfaConfigurationHelper.OtpMaxAttempts
                    },
                    Mcp = new McpSettings
                    {
                        IsEnabled = McpConfigurationHelper.IsEnabled
                    }
                };

                // Stored under the key checked above so later calls can reuse it.
                Utility.AddCache(cacheKey, result);
                return result;

            }
            catch (Exception ex)
            {
                //Implement log
                _log.Error("GetAppInfo", ex);
                //Rethrow exception for calling code can handle
                throw;
            }
        }

        /// <summary>
        /// Compares the cached license status with License\License.lic under the application base
        /// directory. With no file, the cache is stale only if it recorded the file as existing.
        /// With a file, it is stale when no modify date was cached or the file's last write time
        /// differs; for example, cached 10:00 with the file now at 10:05 means a rebuild.
        /// </summary>
        private static bool IsLicenseCacheStale(LicenseStatus cachedStatus)
        {
            string licenseFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "License", "License.lic");
            if (!File.Exists(licenseFilePath))
            {
                return cachedStatus.IsExisted;
            }

            DateTime currentModifyDate = File.GetLastWriteTime(licenseFilePath);
            return cachedStatus.ModifyDate == null || currentModifyDate != cachedStatus.ModifyDate.Value;
        }
        #endregion

        #region Import and export shared file
        public abstract ExportViewsAndQueriesViewModel ExportViewsAndQueries(ExportViewsAndQueriesBindingModel model, string userId);
        #endregion
        #region Clone data
        public abstract CloneDataFromRDBMSToRDBMSViewMode CloneDataFromDBToDB(CloneDataFromDBToDBBindingModel model, string userId);
        #endregion



        /// <summary>
        /// The users must register their login info (AspNetUsers tables) before consuming the system.
        ///  Additionally, we must make sure the account has at least one role.
        /// </summary>
        public abstract void ValidateUser(string userId);



    }
}
