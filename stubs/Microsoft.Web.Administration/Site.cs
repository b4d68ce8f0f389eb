// Stand-in for Microsoft.Web.Administration's Site, SiteCollection, Application,
// ApplicationCollection, VirtualDirectory and VirtualDirectoryCollection (IIS).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class SiteCollection : IEnumerable<Site>
    {
        private readonly List<Site> _sites = new List<Site>();

        public int Count => _sites.Count;

        /// <summary>The site of that name (case-insensitive), or null.</summary>
        public Site this[string name] => _sites.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public Site this[int index] => _sites[index];

        /// <summary>
        /// Adds a site with one binding and a root application whose root virtual directory points
        /// at physicalPath. The site's root application uses the default pool until set.
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            if (this[name] != null)
                throw new ArgumentException("Cannot add duplicate collection entry of type 'site' with unique key attribute 'name' set to '" + name + "'");
            var site = new Site(name, _sites.Count == 0 ? 1 : _sites.Max(s => s.Id) + 1);
            site.Applications.Add("/", physicalPath);
            site.Bindings.Add(bindingInformation, bindingProtocol);
            _sites.Add(site);
            return site;
        }

        public void Remove(Site site)
        {
            _sites.Remove(site);
        }

        internal void AddLoaded(Site site)
        {
            _sites.Add(site);
        }

        public IEnumerator<Site> GetEnumerator() => _sites.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Site
    {
        internal Site(string name, long id)
        {
            Name = name;
            Id = id;
            Applications = new ApplicationCollection();
            Bindings = new BindingCollection();
        }

        public string Name { get; set; }

        public long Id { get; set; }

        public ApplicationCollection Applications { get; }

        public BindingCollection Bindings { get; }
    }

    public sealed class ApplicationCollection : IEnumerable<Application>
    {
        private readonly List<Application> _applications = new List<Application>();

        public int Count => _applications.Count;

        public Application this[int index] => _applications[index];

        public Application this[string path] => _applications.FirstOrDefault(a => a.Path == path);

        /// <summary>
        /// No duplicate-path check here; IIS refuses a second application with the same path.
        /// </summary>
        public Application Add(string path, string physicalPath)
        {
            var application = new Application(path);
            application.VirtualDirectories.Add("/", physicalPath);
            _applications.Add(application);
            return application;
        }

        public IEnumerator<Application> GetEnumerator() => _applications.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Application
    {
        internal Application(string path)
        {
            Path = path;
            // Always DefaultAppPool here; IIS takes the pool from the sites' applicationDefaults.
            ApplicationPoolName = "DefaultAppPool";
            VirtualDirectories = new VirtualDirectoryCollection();
        }

        public string Path { get; set; }

        public string ApplicationPoolName { get; set; }

        public VirtualDirectoryCollection VirtualDirectories { get; }
    }

    public sealed class VirtualDirectoryCollection : IEnumerable<VirtualDirectory>
    {
        private readonly List<VirtualDirectory> _directories = new List<VirtualDirectory>();

        public int Count => _directories.Count;

        public VirtualDirectory this[int index] => _directories[index];

        public VirtualDirectory this[string path] => _directories.FirstOrDefault(v => v.Path == path);

        public VirtualDirectory Add(string path, string physicalPath)
        {
            var directory = new VirtualDirectory { Path = path, PhysicalPath = physicalPath };
            _directories.Add(directory);
            return directory;
        }

        internal void Clear() => _directories.Clear();

        public IEnumerator<VirtualDirectory> GetEnumerator() => _directories.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class VirtualDirectory
    {
        public string Path { get; set; }

        public string PhysicalPath { get; set; }
    }
}
