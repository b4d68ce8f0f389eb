// Stand-in for Microsoft.Web.Administration.ServerManager (IIS). The configuration lives in
// applicationHost.xml inside the folder named by the environment variable IIS_STANDIN_FOLDER,
// else by the appSettings key "IisStandInFolder" of the running program, else
// <common application data>/IISStandIn. Each ServerManager reads the file when made; changes are
// written by CommitChanges, so the next ServerManager sees them.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        internal const string FolderVariable = "IIS_STANDIN_FOLDER";
        internal const string FolderSetting = "IisStandInFolder";

        private readonly Configuration _applicationHost;

        public ServerManager()
        {
            Sites = new SiteCollection();
            ApplicationPools = new ApplicationPoolCollection();
            _applicationHost = new Configuration();
            Load();
        }

        public SiteCollection Sites { get; }

        public ApplicationPoolCollection ApplicationPools { get; }

        public Configuration GetApplicationHostConfiguration()
        {
            return _applicationHost;
        }

        internal static string StorePath
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(FolderVariable);
                if (string.IsNullOrEmpty(folder))
                    folder = ConfigurationManager.AppSettings[FolderSetting];
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IISStandIn");
                return Path.Combine(folder, "applicationHost.xml");
            }
        }

        private void Load()
        {
            string path = StorePath;
            if (!File.Exists(path))
                return;
            XElement root = XDocument.Load(path).Root;
            foreach (XElement pool in root.Elements("applicationPools").Elements("add"))
            {
                var p = ApplicationPools.Add((string)pool.Attribute("name"));
                p.ManagedRuntimeVersion = (string)pool.Attribute("managedRuntimeVersion") ?? string.Empty;
            }
            foreach (XElement s in root.Elements("sites").Elements("site"))
            {
                var site = new Site((string)s.Attribute("name"), (long?)s.Attribute("id") ?? 0);
                foreach (XElement a in s.Elements("application"))
                {
                    var app = site.Applications.Add((string)a.Attribute("path"), null);
                    app.ApplicationPoolName = (string)a.Attribute("applicationPool");
                    app.VirtualDirectories.Clear();
                    foreach (XElement v in a.Elements("virtualDirectory"))
                        app.VirtualDirectories.Add((string)v.Attribute("path"), (string)v.Attribute("physicalPath"));
                }
                foreach (XElement b in s.Elements("bindings").Elements("binding"))
                {
                    string hash = (string)b.Attribute("certificateHash");
                    var binding = site.Bindings.Add((string)b.Attribute("bindingInformation"), (string)b.Attribute("protocol"));
                    if (!string.IsNullOrEmpty(hash))
                    {
                        binding.CertificateHash = HexToBytes(hash);
                        binding.CertificateStoreName = (string)b.Attribute("certificateStoreName");
                    }
                }
                Sites.AddLoaded(site);
            }
            foreach (XElement location in root.Elements("location"))
            {
                string locationPath = (string)location.Attribute("path");
                // Only childless elements become sections, named by their element path below the
                // location, so a section whose settings sit in child elements, as IIS collections
                // do, is read as one section per leaf.
                foreach (XElement sectionElement in location.Descendants().Where(e => !e.HasElements))
                {
                    string sectionPath = string.Join("/", sectionElement.AncestorsAndSelf().TakeWhile(e => e != location).Reverse().Select(e => e.Name.LocalName));
                    var section = _applicationHost.GetSection(sectionPath, locationPath);
                    foreach (XAttribute attribute in sectionElement.Attributes())
                        section[attribute.Name.LocalName] = attribute.Value;
                }
            }
        }

        /// <summary>
        /// The whole file is rewritten from this instance's state, so changes another ServerManager
        /// committed after this one loaded are overwritten; IIS refuses the commit when the file
        /// has changed on disk since it was read.
        /// </summary>
        public void CommitChanges()
        {
            var root = new XElement("applicationHost",
                new XElement("applicationPools",
                    ApplicationPools.Select(p => new XElement("add",
                        new XAttribute("name", p.Name),
                        new XAttribute("managedRuntimeVersion", p.ManagedRuntimeVersion ?? string.Empty)))),
                new XElement("sites",
                    Sites.Select(s => new XElement("site",
                        new XAttribute("name", s.Name),
                        new XAttribute("id", s.Id),
                        s.Applications.Select(a => new XElement("application",
                            new XAttribute("path", a.Path),
                            new XAttribute("applicationPool", a.ApplicationPoolName ?? string.Empty),
                            a.VirtualDirectories.Select(v => new XElement("virtualDirectory",
                                new XAttribute("path", v.Path),
                                new XAttribute("physicalPath", v.PhysicalPath ?? string.Empty))))),
                        new XElement("bindings",
                            s.Bindings.Select(b => new XElement("binding",
                                new XAttribute("protocol", b.Protocol),
                                new XAttribute("bindingInformation", b.BindingInformation),
                                b.CertificateHash == null ? null : new XAttribute("certificateHash", BitConverter.ToString(b.CertificateHash).Replace("-", string.Empty)),
                                b.CertificateHash == null ? null : new XAttribute("certificateStoreName", b.CertificateStoreName ?? string.Empty))))))));
            // Sections of sites that no longer exist are dropped, as IIS does on site removal.
            foreach (var section in _applicationHost.Sections.Where(x => string.IsNullOrEmpty(x.LocationPath) || Sites[x.LocationPath] != null))
            {
                XElement holder = new XElement("location", new XAttribute("path", section.LocationPath ?? string.Empty));
                XElement current = holder;
                foreach (string part in section.SectionPath.Split('/'))
                {
                    var child = new XElement(part);
                    current.Add(child);
                    current = child;
                }
                foreach (var attribute in section.Attributes)
                    current.Add(new XAttribute(attribute.Name, Convert.ToString(attribute.Value, System.Globalization.CultureInfo.InvariantCulture)));
                root.Add(holder);
            }
            string path = StorePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new XDocument(root).Save(path);
        }

        private static byte[] HexToBytes(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Nothing to release here; the real ServerManager frees the configuration objects it
        /// holds.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
