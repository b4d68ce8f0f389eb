/*
 * Resolves assemblies the runtime cannot find by serving copies embedded in this assembly as
 * manifest resources. Attach hooks ResolveAssembly to the current AppDomain's AssemblyResolve
 * event. For each request the handler first returns a matching assembly that is already loaded.
 * Otherwise it looks the lower-cased name up in the static name-to-resource maps, inflates the
 * deflate-compressed resource and loads it, with its symbols when a symbol resource exists. Names
 * that fail are kept in a shared, locked cache, so later requests for them return null at once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Costura
{
    static class AssemblyLoader
    {

        /// <summary>
        /// Stays 0 until Attach first runs, then becomes 1. It is changed only through
        /// Interlocked.Exchange, so the handler is added once even when threads race.
        /// </summary>
        static int isAttached;

        /// <summary>
        /// Maps a null culture to the empty string, so a null culture and the invariant culture
        /// (whose Name is empty) compare as equal in ReadExistingAssembly.
        /// </summary>
        private static string CultureToString(System.Globalization.CultureInfo culture)
        {
            if (culture == null) return "";
            return culture.Name;
        }

        /// <summary>
        /// Scans the assemblies already loaded in the current AppDomain and returns the first whose
        /// simple name and culture name match the request, ignoring case. Version and public key
        /// are not compared, so any loaded version satisfies the request. Returns null when nothing
        /// matches.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();

            foreach (var assembly in loadedAssemblies)
            {
                var assemblyName = assembly.GetName();
                if (String.Equals(assemblyName.Name, name.Name, StringComparison.OrdinalIgnoreCase) && String.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.OrdinalIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Takes a full manifest resource name. Names ending in ".compressed" are inflated with
        /// DeflateStream into a MemoryStream, which is rewound to position 0 so callers read from
        /// the start. The resource and deflate streams are disposed here, and the caller owns the
        /// returned MemoryStream. Other names return the raw resource stream, which is null when no
        /// such resource exists.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            var asm = Assembly.GetExecutingAssembly();
            if (fullName.EndsWith(".compressed"))
            {
                using (var resource = asm.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(resource, CompressionMode.Decompress))
                {
                    var targetStream = new MemoryStream();
                    CopyTo(deflateStream, targetStream);
                    targetStream.Position = 0;
                    return targetStream;
                }
            }
            return asm.GetManifestResourceStream(fullName);
        }

        #region Null-Cache
        /// <summary>
        /// Holds the full requested names (e.Name) that could not be resolved from embedded
        /// resources. Only the key's presence matters, and the stored bool is always true. Guarded
        /// by nullCacheLock because AssemblyResolve may fire on several threads.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        private static object nullCacheLock = new object();
        #endregion


        /// <summary>
        /// Maps a lower-case simple name, optionally prefixed by a culture name and a dot, to a
        /// resource name. symbolNames uses the same keys but lists only the assemblies that have a
        /// .pdb resource.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Fills both maps once, before first use. Dictionary.Add throws on a duplicate key, so
        /// each name may be listed only once per map.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("bouncycastle.cryptography", "costura.bouncycastle.cryptography.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
            assemblyNames.Add("valraria", "costura.valraria.exe.compressed");
            symbolNames.Add("valraria", "costura.valraria.pdb.compressed");
            assemblyNames.Add("google.protobuf", "costura.google.protobuf.dll.compressed");
            symbolNames.Add("google.protobuf", "costura.google.protobuf.pdb.compressed");
            assemblyNames.Add("k4os.compression.lz4", "costura.k4os.compression.lz4.dll.compressed");
            assemblyNames.Add("k4os.compression.lz4.streams", "costura.k4os.compression.lz4.streams.dll.compressed");
            assemblyNames.Add("k4os.hash.xxhash", "costura.k4os.hash.xxhash.dll.compressed");
            assemblyNames.Add("metroframework.design", "costura.metroframework.design.dll.compressed");
            assemblyNames.Add("metroframework", "costura.metroframework.dll.compressed");
            assemblyNames.Add("metroframework.fonts", "costura.metroframework.fonts.dll.compressed");
            assemblyNames.Add("microsoft.web.administration", "costura.microsoft.web.administration.dll.compressed");
            assemblyNames.Add("microsoft.win32.registry", "costura.microsoft.win32.registry.dll.compressed");
            assemblyNames.Add("mysql.data", "costura.mysql.data.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("npgsql", "costura.npgsql.dll.compressed");
            assemblyNames.Add("portable.licensing", "costura.portable.licensing.dll.compressed");
            assemblyNames.Add("system.buffers", "costura.system.buffers.dll.compressed");
            assemblyNames.Add("system.diagnostics.diagnosticsource", "costura.system.diagnostics.diagnosticsource.dll.compressed");
            assemblyNames.Add("system.memory", "costura.system.memory.dll.compressed");
            assemblyNames.Add("system.numerics.vectors", "costura.system.numerics.vectors.dll.compressed");
            assemblyNames.Add("system.reflection.typeextensions", "costura.system.reflection.typeextensions.dll.compressed");
            assemblyNames.Add("system.runtime.compilerservices.unsafe", "costura.system.runtime.compilerservices.unsafe.dll.compressed");
            assemblyNames.Add("system.security.principal.windows", "costura.system.security.principal.windows.dll.compressed");
            assemblyNames.Add("system.serviceprocess.servicecontroller", "costura.system.serviceprocess.servicecontroller.dll.compressed");
            assemblyNames.Add("system.text.encodings.web", "costura.system.text.encodings.web.dll.compressed");
            assemblyNames.Add("system.text.json", "costura.system.text.json.dll.compressed");
            assemblyNames.Add("system.valuetuple", "costura.system.valuetuple.dll.compressed");
        }

        /// <summary>
        /// Returns null both when the key is absent and when the mapped resource is missing.
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        /// <summary>
        /// Sizes the buffer from stream.Length, so the stream must report its length; the
        /// MemoryStreams built for compressed resources do.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Builds the lookup key from the requested name. For example, "Newtonsoft.Json" with no
        /// culture gives "newtonsoft.json", and "Foo.resources" with culture "fr" gives
        /// "fr.foo.resources". Returns null when no assembly resource is mapped. Otherwise it loads
        /// the raw bytes, adding the symbol bytes when the symbol map has the same key.
        /// </summary>
        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;

            byte[] assemblyData;
            using (var assemblyStream = LoadStream(assemblyNames, assemblyName))
            {
                if (assemblyStream == null)
                    return null;
                assemblyData = ReadStream(assemblyStream);
            }
            using (var symbolsStream = LoadStream(symbolNames, assemblyName))
            {
                if (symbolsStream != null)
                {
                    var symbolsData = ReadStream(symbolsStream);
                    return Assembly.Load(assemblyData, symbolsData);
                }
            }
            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Order matters here: the failure cache is checked first, then the already loaded
        /// assemblies, so a name that is already loaded is returned rather than loaded again from
        /// resources.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                    return null;
            }

            var name = new AssemblyName(e.Name);

            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // Any later request with this exact name string returns null at the cache
                    // check above, without trying the resources or the fallback again.
                    nullCache[e.Name] = true;
                }

                if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // This is needed to load Retargetable assemblies
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }


        /// <summary>
        /// Can be called more than once; only the first call subscribes the handler.
        /// </summary>
        public static void Attach()
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            var currentDomain = AppDomain.CurrentDomain;

            currentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
