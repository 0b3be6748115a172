using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// Finds the public, concrete subclasses of <typeparamref name="T"/> that have a parameterless
    /// constructor in the assemblies (*.dll) of a folder, and creates one instance of each.
    /// </summary>
    public abstract class DynamicTypeLoader<T> where T : class
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DynamicTypeLoader<T>));

        /// <summary>
        /// Class names (case-insensitive) that alone may load; null or empty lets all load.
        /// </summary>
        protected abstract List<string> Whitelist { get; }

        /// <summary>
        /// Class names (case-insensitive) that never load; may be null.
        /// </summary>
        protected abstract List<string> Blacklist { get; }

        /// <summary>
        /// The folder scanned for assemblies.
        /// </summary>
        protected abstract string SearchDirectory { get; }

        /// <summary>
        /// New, uninitialised instances of the classes found, in assembly file order. Classes left
        /// out by the white or black list are logged as set OFF; a class that fails to instantiate
        /// is logged and skipped. A missing folder gives an empty list.
        /// </summary>
        public List<T> LoadClasses()
        {
            var result = new List<T>();
            // Search folders are written with Windows separators; Mono's file enumeration does not
            // map them (not even with MONO_IOMAP), so they are turned into this system's own.
            var directory = SearchDirectory.Replace('\\', Path.DirectorySeparatorChar);
            if (!Directory.Exists(directory))
            {
                LOG.WarnFormat("Folder {0} does not exist, no {1} loaded", directory, typeof(T).Name);
                return result;
            }

            var whitelist = Whitelist;
            var blacklist = Blacklist;
            foreach (var path in Directory.GetFiles(directory, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                foreach (var type in FindTypes(path))
                {
                    if ((whitelist != null && whitelist.Count > 0 && !whitelist.Contains(type.Name, StringComparer.OrdinalIgnoreCase))
                        || (blacklist != null && blacklist.Contains(type.Name, StringComparer.OrdinalIgnoreCase)))
                    {
                        LOG.InfoFormat("{0} {1} is set OFF", typeof(T).Name, type.Name);
                        continue;
                    }
                    try
                    {
                        result.Add((T)Activator.CreateInstance(type));
                    }
                    catch (Exception e)
                    {
                        LOG.Warn("Unable to create " + type.FullName + " from " + path, e);
                    }
                }
            }
            return result;
        }

        private static IEnumerable<Type> FindTypes(string path)
        {
            Type[] types;
            try
            {
                var name = AssemblyName.GetAssemblyName(path);
                // An assembly already loaded (the API itself sits in the providers folder) is used
                // as it is, so its types stay the ones the rest of the process knows.
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name.FullName)
                               ?? Assembly.LoadFrom(path);
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            catch (Exception e)
            {
                LOG.Warn("Unable to read assembly " + path + ": " + e.Message);
                return Enumerable.Empty<Type>();
            }
            return types.Where(t => typeof(T).IsAssignableFrom(t) && t.IsVisible && !t.IsAbstract
                                    && t.GetConstructor(Type.EmptyTypes) != null);
        }
    }
}
