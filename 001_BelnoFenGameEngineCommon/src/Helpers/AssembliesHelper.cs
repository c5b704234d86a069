/*
 * Collects the game's own assemblies and their types once, then caches them. GameAssemblies scans
 * the current AppDomain with FindAssemblies. It keeps names that start with "BelnoFen." or the
 * game name but not "Unity" or "Mono", follows their references through LoadReferencedAssemblies,
 * and appends UnityAssembly if it is set. GameAssembliesTypes is built from that array. Both
 * caches include UnityAssembly only if it is assigned before the first read of either property.
 */
namespace BelnoFen.GameEngine.Common.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using BelnoFen.GameEngine.Common.Extensions;

    public static class AssembliesHelper
    {
        #region Static Fields

        private static Assembly[] cachedGameRelatedAssemblies;

        private static ICollection<Type> cachedGameRelatedAssembliesTypes;

        #endregion

        #region Public Properties

        public static Assembly[] GameAssemblies
        {
            get
            {
                // The unlocked check returns the filled cache without taking the lock; the second
                // check inside the lock stops a thread that waited from scanning again.
                if (cachedGameRelatedAssemblies != null)
                {
                    return cachedGameRelatedAssemblies;
                }

                var type = typeof(AssembliesHelper);
                lock (type)
                {
                    if (cachedGameRelatedAssemblies != null)
                    {
                        return cachedGameRelatedAssemblies;
                    }

                    var gameName = GameInfoProvider.GameName;

                    var list =
                        FindAssemblies(
                            assemblyFullName =>
                                (assemblyFullName.StartsWith("BelnoFen.", StringComparison.Ordinal)
                                 || assemblyFullName.StartsWith(gameName, StringComparison.Ordinal))
                                && !assemblyFullName.StartsWith("Unity", StringComparison.OrdinalIgnoreCase)
                                && !assemblyFullName.StartsWith("Mono", StringComparison.OrdinalIgnoreCase));

                    // UnityAssembly is added by hand because the name filter above rejects every
                    // name starting with "Unity"; Distinct drops it if the scan already found it.
                    if (UnityAssembly != null)
                    {
                        // add unity assembly
                        list = list.ConcatOne(UnityAssembly).Distinct().ToList();
                    }

                    cachedGameRelatedAssemblies = list.ToArray();
                }

                return cachedGameRelatedAssemblies;
            }
        }

        public static IEnumerable<string> GameAssembliesNames => GameAssemblies.Select(a => a.FullName);

        /// <summary>
        /// All types from the assemblies related to the game.
        /// </summary>
        public static ICollection<Type> GameAssembliesTypes
        {
            get
            {
                if (cachedGameRelatedAssembliesTypes != null)
                {
                    return cachedGameRelatedAssembliesTypes;
                }

                var type = typeof(AssembliesHelper);
                lock (type)
                {
                    if (cachedGameRelatedAssembliesTypes != null)
                    {
                        return cachedGameRelatedAssembliesTypes;
                    }

                    // Assembly.GetTypes throws when a type in an assembly cannot be loaded; the
                    // cache then stays null and the next read tries again.
                    cachedGameRelatedAssembliesTypes = GameAssemblies.SelectMany(a => a.GetTypes()).ToList().AsReadOnly();
                }

                return cachedGameRelatedAssembliesTypes;
            }
        }

        /// <summary>
        /// Unity assembly.
        /// </summary>
        public static Assembly UnityAssembly { get; set; }

        #endregion

        #region Public Methods

        public static List<Assembly> FindAssemblies(Func<string, bool> assemblyFullnameFilter)
        {
            var initialAssemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();

            // Keyed by ordinal full name, so each assembly is kept once even when several
            // reference paths reach it.
            var assemblies = new Dictionary<string, Assembly>(StringComparer.Ordinal);
            foreach (var assembly in initialAssemblies)
            {
                var assemblyFullName = assembly.FullName;
                if (assemblyFullnameFilter(assemblyFullName))
                {
                    // The indexer is used instead of Add because the reference walk from an
                    // earlier assembly may already have stored this name, and Add would throw on
                    // the duplicate key.
                    assemblies[assemblyFullName] = assembly;
                    LoadReferencedAssemblies(assembly, assemblies, assemblyFullnameFilter);
                }
            }

            initialAssemblies.Clear();
            initialAssemblies.AddRange(assemblies.Values);
            initialAssemblies = initialAssemblies.Distinct().ToList();
            return initialAssemblies;
        }

        public static void LoadReferencedAssemblies(
            Assembly assembly,
            Dictionary<string, Assembly> assemblies,
            Func<string, bool> assemblyFullnameFilter)
        {
            foreach (var assemblyName in assembly.GetReferencedAssemblies())
            {
                var assemblyFullName = assemblyName.FullName;
                // The ContainsKey check stops the recursion on reference cycles and on assemblies
                // already collected; references that fail the filter are neither loaded nor
                // walked.
                if (!assemblies.ContainsKey(assemblyFullName)
                    && assemblyFullnameFilter(assemblyFullName))
                {
                    // A reference that fails to load stays out of the dictionary and its own
                    // references are not followed, so a later assembly that references it tries to
                    // load it again.
                    try
                    {
                        var resultAssembly = Assembly.Load(assemblyName);
                        assemblies.Add(assemblyFullName, resultAssembly);
                        LoadReferencedAssemblies(resultAssembly, assemblies, assemblyFullnameFilter);
                    }
                    catch (Exception)
                    {
                        //swallow i guess
                    }
                }
            }
        }

        #endregion
    }
}
