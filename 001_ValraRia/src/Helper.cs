using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using ValraRia.Model;

namespace ValraRia
{
    /// <summary>
    /// Shared helpers of the installer: messages, connection strings, settings, folder paths and
    /// rights, local addresses and certificates, and web.config reads.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Shows a message over the window. A window that is a notifier but not a form (the
        /// headless runner's) gets the message through the notifier; with no window and no open
        /// form the message goes to the console. Both give a Yes/OK answer.
        /// </summary>
        public static DialogResult ShowMessage(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window window, bool isMetroUI = false)
        {
            if (window is IUserNotifier notifier && !(window is Form))
            {
                if (buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel)
                    return notifier.AskYesNo(message, title, icon, isMetroUI);
                notifier.ShowMessage(message, title, icon, isMetroUI);
                return DialogResult.OK;
            }

            if (window == null && Application.OpenForms.Count == 0)
            {
                bool isError = icon == MessageBoxIcon.Error || icon == MessageBoxIcon.Hand;
                (isError ? Console.Error : Console.Out).WriteLine("[{0}] {1}", title, message);
                return buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.OK;
            }

            return window == null
                ? MessageBox.Show(message, title, buttons, icon)
                : MessageBox.Show(window, message, title, buttons, icon);
        }

        public static string GetConnectionString(string server, string database, string user, string password, int timeout = 30)
        {
            return string.Format(Constants.ConnectionString, server, database, user, password, timeout);
        }

        public static string GetDefaultConnectionString(string server, string database, string user, string password)
        {
            return string.Format(Constants.DefaultConnectionString, server, database, user, password);
        }

        public static string GetEQQueryEntitiesConnectionString(string server, string database, string user, string password)
        {
            return string.Format(Constants.MSSQLEQQueryEntitiesConnectionString, server, database, user, password);
        }

        public static string GetMySQLConnectionString(string host, string port, string database, string user, string password)
        {
            return string.Format(Constants.MySQLConnectionString, host, port, user, password, database);
        }

        /// <summary>Ends with ';' so callers can append further keys.</summary>
        public static string GetPostgreSQLConnectionString(string host, string port, string database, string user, string password)
        {
            return string.Format(Constants.PostgreSQLConnectionString, host, port, database, user, password);
        }

        /// <summary>An appSettings value of the installer's config file; empty when absent.</summary>
        public static string GetSetting(string key)
        {
            return ConfigurationManager.AppSettings[key] ?? string.Empty;
        }

        /// <summary>
        /// The folder for name under folder (folder\name). For a website folder the parent folder
        /// is made when missing; a folder text that is not a valid path is reported over the
        /// window and gives an empty result.
        /// </summary>
        public static string FormatPath(string folder, string name, IWin32Window window, bool isWebsiteFolder = false)
        {
            string trimmedFolder = (folder ?? string.Empty).Trim();
            if (trimmedFolder.Length == 0 || trimmedFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                ShowMessage(Properties.Resources.E006_InvalidDirectory, Properties.Resources.Title_Common, MessageBoxButtons.OK, MessageBoxIcon.Error, window);
                return string.Empty;
            }
            if (isWebsiteFolder)
                Directory.CreateDirectory(trimmedFolder);
            return Path.Combine(trimmedFolder, (name ?? string.Empty).Trim());
        }

        /// <summary>
        /// The PELRIMEX root for a chosen folder: the folder itself when it is already named
        /// PELRIMEX, else its PELRIMEX subfolder (C:\ gives C:\PELRIMEX, C:\PELRIMEX stays).
        /// </summary>
        public static string NormalizePelrimexRootFolder(string path)
        {
            string trimmed = (path ?? string.Empty).Trim().TrimEnd('\\', '/');
            if (trimmed.Length == 0)
                return Constants.PELRIMEXRootFolder;
            if (string.Equals(Path.GetFileName(trimmed), Constants.PELRIMEXRootFolder, StringComparison.OrdinalIgnoreCase))
                return trimmed;
            return Path.Combine(trimmed + (trimmed.EndsWith(":") ? "\\" : string.Empty), Constants.PELRIMEXRootFolder);
        }

        /// <summary>
        /// Grants the account the rights on the folder (inherited by files and subfolders). Where
        /// the platform has no ACLs the folder is only made sure to exist.
        /// </summary>
        public static void AddDirectorySecurity(string path, string account, FileSystemRights rights, AccessControlType controlType)
        {
            var directory = new DirectoryInfo(path);
            if (!directory.Exists)
                directory.Create();
            try
            {
                DirectorySecurity security = directory.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(account, rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, controlType));
                directory.SetAccessControl(security);
            }
            catch (PlatformNotSupportedException)
            {
            }
            catch (IdentityNotMappedException)
            {
            }
        }

        /// <summary>The certificate folder is read and written by the web site's pool identity.</summary>
        public static void GrantCertFolderPermissions(string path)
        {
            AddDirectorySecurity(path, "IIS_IUSRS", FileSystemRights.Modify, AccessControlType.Allow);
        }

        /// <summary>Ends the processes that have the file loaded, so the file's folder can be deleted.</summary>
        public static void CheckAndKill(string filePath)
        {
            if (!File.Exists(filePath))
                return;
            string fullPath = Path.GetFullPath(filePath);
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (process.Id == Process.GetCurrentProcess().Id)
                        continue;
                    if (process.Modules.Cast<ProcessModule>().Any(m => string.Equals(m.FileName, fullPath, StringComparison.OrdinalIgnoreCase)))
                        process.Kill();
                }
                catch (Exception)
                {
                }
            }
        }

        private static readonly Random random = new Random();

        /// <summary>Random lower-case letters and digits, e.g. for profile key suffixes.</summary>
        public static string RandomString(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            lock (random)
                return new string(Enumerable.Range(0, length).Select(_ => chars[random.Next(chars.Length)]).ToArray());
        }

        /// <summary>The IPv4 addresses of this machine's interfaces that are up.</summary>
        public static List<string> GetLocalIPAddress()
        {
            var result = new List<string>();
            try
            {
                foreach (var network in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
                {
                    foreach (var address in network.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork && !result.Contains(address.Address.ToString()))
                            result.Add(address.Address.ToString());
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }
            return result;
        }

        /// <summary>
        /// The certificates the web server can bind: those of the local machine's personal store
        /// that have a private key and are meant for server authentication (all of them with
        /// showAll).
        /// </summary>
        public static List<Certificate> GetCertsFromIIS(bool showAll)
        {
            var result = new List<Certificate>();
            try
            {
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    bool serverAuth = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                        .All(e => e.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(o => o.Value == "1.3.6.1.5.5.7.3.1"));
                    if (!showAll && (!cert.HasPrivateKey || !serverAuth))
                        continue;
                    string name = !string.IsNullOrEmpty(cert.FriendlyName) ? cert.FriendlyName : cert.GetNameInfo(X509NameType.SimpleName, false);
                    result.Add(new Certificate { Name = name, Value = cert });
                }
                store.Close();
            }
            catch (Exception)
            {
            }
            return result;
        }

        public static bool IsPort(string value)
        {
            return int.TryParse(value, out int port) && port >= 1 && port <= 65535;
        }

        /// <summary>True for a DNS host name such as app.example.com (at least two labels).</summary>
        public static bool IsValidDomainNameDNS(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;
            return Regex.IsMatch(value, @"^(?=.{1,253}$)([a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?\.)+[a-zA-Z]{2,63}$");
        }

        /// <summary>The appSettings value of key in folder's web.config; empty when absent.</summary>
        public static string GetValueOfKeyInWebConfig(string folder, string key)
        {
            XElement appSettings = LoadWebConfig(folder)?.Element("appSettings");
            return (string)appSettings?.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key)?.Attribute("value") ?? string.Empty;
        }

        /// <summary>
        /// The value of key in the newer web.config layout, where settings live under
        /// applicationSettings/&lt;section&gt;/setting[@name]/value; empty when absent.
        /// </summary>
        public static string GetValueOfKeyInNewWebConfig(string folder, string key)
        {
            XElement applicationSettings = LoadWebConfig(folder)?.Element("applicationSettings");
            return (string)applicationSettings?.Elements().Elements("setting").FirstOrDefault(e => (string)e.Attribute("name") == key)?.Element("value") ?? string.Empty;
        }

        private static XElement LoadWebConfig(string folder)
        {
            string path = Path.Combine(folder.Replace('\\', Path.DirectorySeparatorChar), "web.config");
            if (!File.Exists(path))
                path = Path.Combine(folder.Replace('\\', Path.DirectorySeparatorChar), "Web.config");
            return File.Exists(path) ? XDocument.Load(path).Root : null;
        }

        /// <summary>"True"/"1"/"yes" (any case) give true; anything else, or null, false.</summary>
        public static bool ParseBoolFromString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            string trimmed = value.Trim();
            return trimmed == "1" || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
