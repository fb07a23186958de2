/*
 * Loads workflow package assemblies and answers reflection questions about the types in them.
 * RegisterAssembly loads a package's entry assembly into a fresh PackageLoadContext and stores it
 * under an id. Every query goes through FindType, which searches only the ids it is given.
 * PackageLoadContext sends shared assemblies to the host's default context, so types such as
 * IActivityAction and StateBase are the host's own Type objects. The IsAssignableFrom and
 * IsSubclassOf checks depend on that. Lookups find nothing for an id until RegisterAssembly has
 * succeeded for it.
 */
using Dalsalix.Zalvalor.Workflow.Domain;
using Dalsalix.Zalvalor.Workflow.Infrastructure;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Dalsalix.Zalvalor.Workflow.Repository
{
    /// <summary>
    /// Keeps each registered package's entry assembly, loaded in a context of its own, under its
    /// workflow assembly id. Types resolve only within the given ids' assemblies and what they
    /// reference; a name that does not resolve gives false, null or nothing.
    /// </summary>
    public class AssemblyRepository : IAssemblyRepository
    {
        /// <summary>
        /// Registering an id that is already present replaces its assembly.
        /// </summary>
        private readonly ConcurrentDictionary<string, Assembly> assemblies = new ConcurrentDictionary<string, Assembly>();

        public bool RegisterAssembly(string assemblyId, string entryAssemblyFilePath)
        {
            try
            {
                // The full path lets GetDirectoryName give the package folder, which
                // PackageLoadContext searches for dependencies.
                var entryAssemblyFullPath = Path.GetFullPath(entryAssemblyFilePath);
                var loadContext = new PackageLoadContext(Path.GetDirectoryName(entryAssemblyFullPath));
                assemblies[assemblyId] = loadContext.LoadFromAssemblyPath(entryAssemblyFullPath);
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is BadImageFormatException || exception is ArgumentException)
            {
                return false;
            }
        }

        public bool UnregisterAssembly(string assemblyId)
        {
            // Returns false when the id was never registered.
            return assemblies.TryRemove(assemblyId, out _);
        }

        /// <summary>
        /// The full name of the assembly in the file, or null when the file holds none.
        /// </summary>
        public string VerifyAssembly(string entryAssemblyFilePath)
        {
            try
            {
                // Reads the assembly's name from the file's metadata without loading it into any
                // context.
                return AssemblyName.GetAssemblyName(entryAssemblyFilePath).FullName;
            }
            catch (Exception exception) when (exception is IOException || exception is BadImageFormatException || exception is ArgumentException)
            {
                return null;
            }
        }

        public bool TypeExistsForName<T>(string typeFullName, IEnumerable<string> workflowAssemblyIds)
        {
            var type = FindType(typeFullName, workflowAssemblyIds);
            // T may be an interface or a base class. An exact type match counts as well.
            return type != null && typeof(T).IsAssignableFrom(type);
        }

        /// <summary>
        /// The values of the public static StateBase fields the state class itself declares.
        /// </summary>
        public IEnumerable<StateBase> GetStatesForClass(string stateClassFullName, IEnumerable<string> workflowAssemblyIds)
        {
            var stateClass = FindType(stateClassFullName, workflowAssemblyIds);
            if (stateClass == null)
            {
                return Enumerable.Empty<StateBase>();
            }
            // DeclaredOnly leaves out fields inherited from base state classes. GetValue(null)
            // reads static fields, so a field holding null yields a null entry.
            return stateClass.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                             .Where(field => typeof(StateBase).IsAssignableFrom(field.FieldType))
                             .Select(field => (StateBase)field.GetValue(null))
                             .ToList();
        }

        public string GetAllowedStateClassTypeAttributeValueForActionClassName(string actionClassFullName, IEnumerable<string> workflowAssemblyIds)
        {
            // Returns null when the type is not found, carries no AllowedStateClassTypeAttribute,
            // or that attribute's State is null.
            return FindType(actionClassFullName, workflowAssemblyIds)?.GetCustomAttribute<AllowedStateClassTypeAttribute>()?.State.FullName;
        }

        public IEnumerable<IActivityAction> GetActionInstencesByActionClassNames(IEnumerable<string> actionClassNamesToBeExecuted, IEnumerable<string> workflowAssemblyIds)
        {
            // Names that do not resolve, and types that do not implement IActivityAction, are
            // dropped silently. The result can therefore be shorter than the input, but it keeps
            // the input order. CreateInstance needs a public parameterless constructor and throws
            // otherwise.
            return actionClassNamesToBeExecuted.Select(actionClassName => FindType(actionClassName, workflowAssemblyIds))
                                               .Where(type => type != null && typeof(IActivityAction).IsAssignableFrom(type))
                                               .Select(type => (IActivityAction)Activator.CreateInstance(type))
                                               .ToList();
        }

        /// <summary>
        /// True when the activity's state class is the action's state class or derives from it.
        /// </summary>
        public bool AreParentAndChilds(string actionStateClassType, string activityStateClassType, IEnumerable<string> workflowAssemblyIds)
        {
            var actionStateClass = FindType(actionStateClassType, workflowAssemblyIds);
            var activityStateClass = FindType(activityStateClassType, workflowAssemblyIds);
            // IsSubclassOf is false when both types are the same, so the equality check is needed.
            // With A as the action's class and B : A as the activity's class, the result is true.
            // Swapping them gives false.
            return actionStateClass != null && activityStateClass != null
                && (activityStateClass == actionStateClass || activityStateClass.IsSubclassOf(actionStateClass));
        }

        public void Dispose()
        {
            // Only empties the map. Assemblies already loaded stay loaded in their contexts.
            assemblies.Clear();
        }

        private Type FindType(string typeFullName, IEnumerable<string> workflowAssemblyIds)
        {
            if (string.IsNullOrWhiteSpace(typeFullName))
            {
                return null;
            }
            // Ids are searched in the given order, and the first match wins. When two packages
            // define the same full name, the type from the earlier id is returned.
            foreach (var workflowAssemblyId in workflowAssemblyIds)
            {
                if (!assemblies.TryGetValue(workflowAssemblyId, out var assembly))
                {
                    continue;
                }
                // Searches the entry assembly first and then its direct references only, not their
                // references. FirstOrDefault stops loading references at the first one that holds
                // the type.
                var type = assembly.GetType(typeFullName)
                    ?? assembly.GetReferencedAssemblies().Select(reference => LoadReference(assembly, reference)?.GetType(typeFullName)).FirstOrDefault(t => t != null);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        private static Assembly LoadReference(Assembly assembly, AssemblyName reference)
        {
            try
            {
                // Loading through the entry assembly's own context makes PackageLoadContext.Load
                // choose where the reference comes from. FileNotFoundException derives from
                // IOException, so a missing reference is skipped rather than thrown.
                return AssemblyLoadContext.GetLoadContext(assembly).LoadFromAssemblyName(reference);
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Takes the host's copy of an assembly first, so a package's actions implement the host's
        /// IActivityAction; the rest comes from the package's folder.
        /// </summary>
        private class PackageLoadContext : AssemblyLoadContext
        {
            private readonly string directory;

            public PackageLoadContext(string directory)
            {
                this.directory = directory;
            }

            protected override Assembly Load(AssemblyName assemblyName)
            {
                try
                {
                    // Throws FileNotFoundException, an IOException, when the host has no such
                    // assembly. Only then is the package folder searched.
                    return Default.LoadFromAssemblyName(assemblyName);
                }
                catch (IOException)
                {
                    var path = Path.Combine(directory, assemblyName.Name + ".dll");
                    // Looks for "<simple name>.dll" directly in the entry assembly's folder, not
                    // in subfolders.
                    return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
                }
            }
        }
    }
}
