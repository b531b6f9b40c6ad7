// Stand-in for System.AddIn, the .NET Framework's add-in framework, which Mono does not have.
// Only the members this project calls are here. Discovery really reads the add-in assemblies
// under <root>/AddIns/<name>/; activation always creates the add-in in this process and domain,
// whatever isolation is asked for, since out-of-process hosting would outgrow its callers.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.AddIn
{
    /// <summary>
    /// Marks a class as an add-in that discovery reports under this name and version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class AddInAttribute : Attribute
    {
        public AddInAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Version { get; set; }
        public string Publisher { get; set; }
        public string Description { get; set; }
    }
}

namespace System.AddIn.Hosting
{
    public enum AddInSecurityLevel
    {
        FullTrust
    }

    public static class AddInStore
    {
        private static readonly Dictionary<string, List<AddInToken>> store = new Dictionary<string, List<AddInToken>>();

        /// <summary>
        /// Rebuilds the store of the add-ins under pipelineRootFolderPath/AddIns.
        /// </summary>
        public static string[] Update(string pipelineRootFolderPath)
        {
            return RebuildAddIns(Path.Combine(pipelineRootFolderPath, "AddIns"));
        }

        /// <summary>
        /// Reads every assembly in each folder under addInsFolderPath and keeps the classes that
        /// carry [AddIn]. Assemblies that cannot be read are reported as warnings.
        /// </summary>
        public static string[] RebuildAddIns(string addInsFolderPath)
        {
            var warnings = new List<string>();
            var tokens = new List<AddInToken>();
            foreach (string folder in Directory.GetDirectories(addInsFolderPath))
            {
                foreach (string file in Directory.GetFiles(folder, "*.dll"))
                {
                    Type[] types;
                    try
                    {
                        types = Assembly.LoadFrom(file).GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        types = ex.Types.Where(t => t != null).ToArray();
                        warnings.Add(file + ": some types could not be loaded: " + ex.LoaderExceptions.FirstOrDefault()?.Message);
                    }
                    catch (Exception ex)
                    {
                        warnings.Add(file + ": " + ex.Message);
                        continue;
                    }
                    foreach (Type type in types)
                    {
                        var attribute = (AddInAttribute)type.GetCustomAttributes(typeof(AddInAttribute), false).FirstOrDefault();
                        if (attribute != null)
                        {
                            tokens.Add(new AddInToken(type, attribute));
                        }
                    }
                }
            }
            lock (store)
            {
                store[Path.GetFullPath(addInsFolderPath)] = tokens;
            }
            return warnings.ToArray();
        }

        /// <summary>
        /// The stored add-ins under pipelineRootFolderPath/AddIns that derive from or implement
        /// hostViewOfAddIn.
        /// </summary>
        public static Collection<AddInToken> FindAddIns(Type hostViewOfAddIn, string pipelineRootFolderPath)
        {
            List<AddInToken> tokens;
            lock (store)
            {
                store.TryGetValue(Path.GetFullPath(Path.Combine(pipelineRootFolderPath, "AddIns")), out tokens);
            }
            return new Collection<AddInToken>((tokens ?? new List<AddInToken>()).Where(t => hostViewOfAddIn.IsAssignableFrom(t.AddInType)).ToList());
        }
    }

    public sealed class AddInToken
    {
        private readonly AddInAttribute attribute;

        internal AddInToken(Type addInType, AddInAttribute attribute)
        {
            AddInType = addInType;
            this.attribute = attribute;
        }

        internal Type AddInType { get; }
        public string Name => attribute.Name;
        public string Version => attribute.Version;
        public string AddInFullName => AddInType.FullName;

        public T Activate<T>(AppDomain target)
        {
            if (target != AppDomain.CurrentDomain)
            {
                throw new NotSupportedException("This stand-in activates add-ins only in the current domain.");
            }
            return Create<T>(null);
        }

        /// <summary>
        /// Activates in the current domain, not in the named one.
        /// </summary>
        public T Activate<T>(AddInSecurityLevel trustLevel, string appDomainName)
        {
            return Create<T>(null);
        }

        /// <summary>
        /// Activates in this process; the process is kept as the add-in's environment.
        /// </summary>
        public T Activate<T>(AddInProcess process, AddInSecurityLevel level)
        {
            return Create<T>(process);
        }

        private T Create<T>(AddInProcess process)
        {
            var addIn = (T)Activator.CreateInstance(AddInType);
            AddInController.Register(addIn, new AddInEnvironment(process));
            return addIn;
        }
    }

    public sealed class AddInController
    {
        private static readonly ConditionalWeakTable<object, AddInController> controllers = new ConditionalWeakTable<object, AddInController>();
        private readonly object addIn;

        private AddInController(object addIn, AddInEnvironment environment)
        {
            this.addIn = addIn;
            AddInEnvironment = environment;
        }

        public AddInEnvironment AddInEnvironment { get; }

        internal static void Register(object addIn, AddInEnvironment environment)
        {
            controllers.Add(addIn, new AddInController(addIn, environment));
        }

        /// <summary>
        /// Throws ArgumentException for an object that is not an active add-in.
        /// </summary>
        public static AddInController GetAddInController(object addIn)
        {
            if (addIn == null || !controllers.TryGetValue(addIn, out var controller))
            {
                throw new ArgumentException("The object is not an active add-in.", nameof(addIn));
            }
            return controller;
        }

        /// <summary>
        /// Ends the add-in: it is no longer active, and an add-in that is IDisposable is disposed.
        /// </summary>
        public void Shutdown()
        {
            controllers.Remove(addIn);
            (addIn as IDisposable)?.Dispose();
        }
    }

    public sealed class AddInEnvironment
    {
        internal AddInEnvironment(AddInProcess process)
        {
            Process = process;
        }

        /// <summary>
        /// The process the add-in was activated for, or null when it was activated in a domain.
        /// </summary>
        public AddInProcess Process { get; }
    }

    /// <summary>
    /// Stands for an add-in process; the stand-in hosts the add-in in this process, so Start
    /// starts nothing and ProcessId is this process's id.
    /// </summary>
    public sealed class AddInProcess
    {
        public bool Start()
        {
            return true;
        }

        public int ProcessId => Process.GetCurrentProcess().Id;

        /// <summary>
        /// Nothing was started, so there is nothing to end.
        /// </summary>
        public bool Shutdown()
        {
            return true;
        }
    }
}
