/*
 * Resolves assemblies the runtime cannot find by serving them from manifest resources embedded in
 * this assembly. Attach subscribes ResolveAssembly to the current AppDomain's AssemblyResolve
 * event once. Each request first checks a cache of names that failed before, then reuses an
 * already loaded assembly with the same name and culture, then looks up a resource for a
 * lowercase, culture-prefixed key in tables the static constructor fills. Resources ending
 * ".compressed" are inflated, and a matching symbol resource is loaded alongside when present.
 * Failures are cached under a lock, and retargetable names then fall back to an ordinary load by
 * name.
 */
namespace Costura
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Threading;

    static class AssemblyLoader
    {
        /// <summary>
        /// nullCacheLock guards nullCache, which records every requested name that ResolveAssembly
        /// could not serve, so that repeat requests return null without searching again.
        /// </summary>
        static object nullCacheLock = new object();
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Maps a lookup key (lowercase simple name, with the culture name and a dot in front for a
        /// named culture) to a manifest resource name; symbolNames does the same for symbol files.
        /// The static constructor fills both, and after that they are only read.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();
        /// <summary>
        /// Stays 0 until the first Attach call swaps it atomically to 1.
        /// </summary>
        static int isAttached;

        /// <summary>
        /// Maps a null culture to an empty string, so two names without culture info compare equal
        /// in ReadExistingAssembly.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name and culture name both match,
        /// ignoring case, or null if none does. Version and public key are not compared, so a
        /// request for version 2.0 of a name is answered by a loaded 1.0 with the same name.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase)
                    && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies in chunks of up to 81920 bytes until Read returns 0, and leaves the destination
        /// positioned at its end.
        /// </summary>
        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A ".compressed" name is inflated completely into a MemoryStream that is rewound to 0, so
        /// the caller gets a stream with a known Length. The resource and deflate streams are
        /// disposed on return, while the caller owns and disposes the memory stream. Any other name
        /// returns the raw resource stream, which is null when no resource has that name.
        /// </summary>
        static Stream LoadStream(string fullname)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();
            if (fullname.EndsWith(".compressed"))
            {
                using (var resourceStream = thisAssembly.GetManifestResourceStream(fullname))
                using (var deflateStream = new DeflateStream(resourceStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);

                    memStream.Position = 0;
                    return memStream;
                }
            }

            return thisAssembly.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// Returns null when the key has no table entry, which the caller treats as "not embedded".
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Allocates stream.Length bytes and fills them with one Read call from the current
        /// position, so it depends on a stream that reports its Length.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            var culture = requestedAssemblyName.CultureInfo;
            // For example, simple name "Foo" with culture "de-DE" gives the key "de-DE.foo"; the
            // culture part is not lowercased.
            if (culture != null && !String.IsNullOrEmpty(culture.Name))
            {
                name = string.Format("{0}.{1}", culture.Name, name);
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, name))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }

            // A missing symbol resource gives a null stream, which using accepts; the image is
            // then loaded without symbols below.
            using (var stream = LoadStream(symbolNames, name))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// Returning null tells the runtime that this handler could not supply the assembly.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            // The lock is held only for the lookup, so two threads may search for the same missing
            // name at once; both then store the same true entry.
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            // Reusing a loaded assembly keeps a second copy from being loaded out of resource
            // bytes.
            var existing = ReadExistingAssembly(requestedAssemblyName);
            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                // The name is marked as missing before the fallback below, and it stays marked
                // even if that fallback succeeds.
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                // Only the Retargetable bit is tested; names may carry other flags as well.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // Loading by name may raise AssemblyResolve again for this name. The cache
                    // entry set just above makes that nested call return null at once instead of
                    // recursing.
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        /// <summary>
        /// Keys are lowercase simple names. "costura" has both an image and symbols, while
        /// "inthehand.net.personal" has only an image, so these two names are the only ones the
        /// resources can serve.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
            assemblyNames.Add("inthehand.net.personal", "costura.inthehand.net.personal.dll.compressed");
        }

        /// <summary>
        /// Exchange returns the previous value, so only the first call subscribes; any later call
        /// returns early, and the handler is never added twice.
        /// </summary>
        public static void Attach()
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
