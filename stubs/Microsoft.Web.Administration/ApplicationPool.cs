// Stand-in for Microsoft.Web.Administration's ApplicationPool and ApplicationPoolCollection (IIS).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ApplicationPoolCollection : IEnumerable<ApplicationPool>
    {
        private readonly List<ApplicationPool> _pools = new List<ApplicationPool>();

        public int Count => _pools.Count;

        public ApplicationPool this[string name] => _pools.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public ApplicationPool this[int index] => _pools[index];

        public ApplicationPool Add(string name)
        {
            if (this[name] != null)
                throw new ArgumentException("Cannot add duplicate collection entry of type 'add' with unique key attribute 'name' set to '" + name + "'");
            // Every new pool gets v4.0 here; IIS takes the runtime version from the server's
            // applicationPoolDefaults.
            var pool = new ApplicationPool { Name = name, ManagedRuntimeVersion = "v4.0" };
            _pools.Add(pool);
            return pool;
        }

        public void Remove(ApplicationPool pool) => _pools.Remove(pool);

        public IEnumerator<ApplicationPool> GetEnumerator() => _pools.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ApplicationPool
    {
        public string Name { get; set; }

        public string ManagedRuntimeVersion { get; set; }
    }
}
