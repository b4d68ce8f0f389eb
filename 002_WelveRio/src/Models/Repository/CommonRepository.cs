/*
 * Builds the application info model and reads the latest blog entries. GetAppInfo optionally
 * checks that a user id exists in whichever database `ConnectionSQLModel.DBSystem` selects. It
 * then combines the assembly file's last write time, a reformatted version setting, the machine's
 * license status and the database system name. GetBlogFeed downloads an RSS feed, deserializes it
 * and returns up to five cleaned items. Both methods let exceptions propagate to the caller.
 */
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using WelveRio.Models.ModelContexts.MySQLContext;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace WelveRio.Models.Repository
{
    public class CommonRepository : ICommonRepository
    {

        public GetAppInfoViewModel GetAppInfo(string userId = null)
        {
            try
            {
                // An empty or null userId skips the lookup. A DBSystem value other than MSSQL or
                // MySQL also skips it.
                if (!String.IsNullOrEmpty(userId))
                {
                    if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MSSQL)
                    {
                        using (var dbOps = new ModelContexts.SQLServerContext.SQLServerEQQueryEntities())
                        {
                            var user = dbOps.tQQAspNetUsers.Where(s => s.Id == userId).FirstOrDefault();
                            if (user == null)
                            {
                                // An unknown id raises UnauthorizedAccessException, which the
                                // catch below logs and rethrows.
                                throw new System.UnauthorizedAccessException();
                            }
                        }
                    }
                    else if (ConnectionSQLModel.DBSystem == Constants.DBSystemName.MySQL)
                    {
                        using (var dbOps = new ModelContexts.MySQLContext.MySQLEQQueryEntities())
                        {
                            var user = dbOps.tqqaspnetusers.Where(s => s.Id == userId).FirstOrDefault();
                            if (user == null)
                            {
                                throw new System.UnauthorizedAccessException();
                            }
                        }
                    }
                }
                // The build date is the last write time of the executing assembly's dll under the
                // Bin folder. If that file is missing, GetLastWriteTime returns a fixed default
                // time instead of throwing.
                string pathFile = Path.GetFullPath((AppDomain.CurrentDomain.BaseDirectory + "\\Bin\\" + Assembly.GetExecutingAssembly().GetName().Name + '.' + "dll"));
                var buildDate = System.IO.File.GetLastWriteTime(pathFile);

                var appVersion = WelveRio.Properties.Settings.Default.AppVersion;

                // A setting such as "3-2-145" splits into three parts and becomes "3.2 Build 145".
                // Any other part count, such as "3-2", keeps the raw setting.
                var appVersionArr = WelveRio.Properties.Settings.Default.AppVersion.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (appVersionArr.Length == 3)
                {
                    appVersion = String.Format("{0}.{1} Build {2}", appVersionArr[0], appVersionArr[1], appVersionArr[2]);
                }
                var LoadLicenseStatus = LicenseHelper.GetLicenseStatusFromMachine();
                var retVal = new GetAppInfoViewModel()
                {
                    AppVersion = appVersion,
                    BuiltDate = buildDate,
                    LoadLicenseStatus = LoadLicenseStatus,
                    SystemServerType = ConnectionSQLModel.DBSystem.ToString()
                };
                return retVal;
            }
            catch (Exception e)
            {
                log4net.ILog log = log4net.LogManager.GetLogger(this.GetType());
                log.Error("GetAppInfo", e);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        public List<RssChanelItem> GetBlogFeed()
        {
            try
            {
                var client = new RestClient("https://blog.example/blog/rss/");
                var request = new RestRequest(Method.GET);

                IRestResponse response = client.Execute(request);

                // A response body that is not valid XML for Rss makes Deserialize throw.
                XmlSerializer tags = new XmlSerializer(typeof(Rss));
                using (var reader = new StringReader(response.Content))
                {
                    var test = (Rss)tags.Deserialize(reader);
                    List<RssChanelItem> retlist = new List<RssChanelItem>();

                    // Every item is visited, but only indexes 0 to 4 are kept, so a feed with
                    // fewer items returns them all.
                    for (int i = 0; i < test.Channel.Items.Count(); i++)
                    {
                        if (i < 5)
                        {
                            RssChanelItem item = test.Channel.Items[i];
                            // Removes newlines and tabs from the link text, then trims the ends.
                            item.Link = item.Link.Replace("\n", "").Replace("\t", "").Trim();
                            item.Creator = String.IsNullOrEmpty(item.Creator) ? "Pelrimex Admin" : item.Creator;
                            string format = "ddd, dd MMMM yyyy";
                            // Cuts the last nine characters so the remainder matches the "ddd, dd
                            // MMMM yyyy" pattern. A shorter string throws
                            // ArgumentOutOfRangeException, and a mismatched one throws
                            // FormatException in ParseExact.
                            string PubDateStr = item.PubDateStr.Substring(0, (item.PubDateStr.Length-9));
                            item.PubDate = DateTime.ParseExact(PubDateStr, format, System.Globalization.CultureInfo.InvariantCulture);
                            retlist.Add(item);
                        }
                    }
                    return retlist;
                }
            }
            catch (Exception)
            {

                // Rethrows unchanged, so callers see the original exception without any logging
                // here.
                throw;
            }
        }
    }

    
}
