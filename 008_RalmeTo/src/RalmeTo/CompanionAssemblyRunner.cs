/*
 * Loads a companion .NET assembly from a file path into its own AssemblyLoadContext, then either
 * runs its entry point or only checks that one exists. Load resolves the full path and points the
 * process current directory and the APP_CONTEXT_BASE_DIRECTORY value at the assembly's folder. It
 * then creates the context, enters contextual reflection and hands back a scope that callers
 * dispose when they are done. The context resolves managed dependencies through the assembly's
 * dependency resolver and then its own folder, but leaves runtime platform assembly names to the
 * default context. Run blocks on the entry point's result and turns it into an integer exit code.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace RalmeTo;

internal static class CompanionAssemblyRunner
{
    /// <summary>
    /// Built once, on first use of the class. It holds the extension-less file names of platform
    /// assemblies under the runtime root, and CompanionLoadContext.Load declines to load any of
    /// these names itself.
    /// </summary>
    private static readonly HashSet<string> TrustedPlatformAssemblies = BuildTrustedPlatformAssemblySet();

    public static int Run(string entryAssemblyPath, string[] arguments)
    {
        var (_, assembly, scope) = Load(entryAssemblyPath);
        // GetResult blocks inside this block, so contextual reflection ends only after the entry
        // point and any task it returned have finished.
        using (scope)
        {
            var task = InvokeEntryPointAsync(assembly, arguments);
            // Blocking here turns an async Main into a synchronous exit code, and GetAwaiter
            // surfaces the task's exception unwrapped rather than as an AggregateException.
            return task.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Loads the assembly the same way Run does but never invokes it. It returns 0 on success; load
    /// failures and a missing entry point propagate as exceptions.
    /// </summary>
    public static int Probe(string entryAssemblyPath)
    {
        var (_, assembly, scope) = Load(entryAssemblyPath);
        using (scope)
        {
            if (assembly.EntryPoint is null)
                throw new InvalidOperationException(Path.GetFileName(entryAssemblyPath) + " nemá vstupní bod.");
        }

        return 0;
    }

    private static (CompanionLoadContext Context, Assembly Assembly, IDisposable ContextScope) Load(string entryAssemblyPath)
    {
        var fullPath = Path.GetFullPath(entryAssemblyPath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("Chybí knihovna pomocného modulu.", fullPath);

        var directory = Path.GetDirectoryName(fullPath) ?? throw new InvalidOperationException("Nelze určit adresář pomocného modulu.");
        // For example "C:\app\Companions\X" becomes "C:\app\Companions\X\". Trimming first avoids
        // a doubled separator when the directory already ends with one.
        var baseDirectory = Path.TrimEndingDirectorySeparator(directory) + Path.DirectorySeparatorChar;
        // Both this step and the next change process-wide state. Relative paths and
        // AppContext.BaseDirectory read by the companion afterwards then point at its own folder
        // rather than the launcher's.
        Directory.SetCurrentDirectory(directory);
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
        var context = new CompanionLoadContext(fullPath, directory);
        // Entered before loading, so loads the companion makes by name through reflection resolve
        // through this context.
        var scope = context.EnterContextualReflection();
        try
        {
            var assembly = context.LoadFromAssemblyPath(fullPath);
            return (context, assembly, scope);
        }
        catch
        {
            // The caller never receives the scope when loading fails, so it has to be disposed
            // here.
            scope.Dispose();
            throw;
        }
    }

    private static async Task<int> InvokeEntryPointAsync(Assembly assembly, string[] arguments)
    {
        var entryPoint = assembly.EntryPoint ?? throw new InvalidOperationException(assembly.GetName().Name + " nemá vstupní bod.");
        var parameters = entryPoint.GetParameters();
        // Only Main() and Main(string[]) are accepted. A parameterless Main gets null, so Invoke
        // passes no arguments.
        var arguments2 = parameters.Length switch
        {
            0 => null,
            1 when parameters[0].ParameterType == typeof(string[]) => new object[] { arguments },
            _ => throw new InvalidOperationException("Nepodporovaný vstupní bod pomocného modulu.")
        };

        object? result;
        try
        {
            result = entryPoint.Invoke(null, arguments2);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrows the companion's own exception with its original stack trace instead of the
            // reflection wrapper. The following throw is never reached and only satisfies flow
            // analysis.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }

        // Task<int> is tested before Task because every Task<int> is also a Task and would
        // otherwise lose its value. A void Main makes Invoke return null, which maps to 0.
        return result switch
        {
            null => 0,
            int exitCode => exitCode,
            Task<int> task => await task.ConfigureAwait(false),
            Task task => await AwaitTaskAsync(task).ConfigureAwait(false),
            ValueTask<int> task => await task.ConfigureAwait(false),
            ValueTask task => await AwaitValueTaskAsync(task).ConfigureAwait(false),
            _ => throw new InvalidOperationException("Nepodporovaný návratový typ pomocného modulu.")
        };
    }

    private static async Task<int> AwaitTaskAsync(Task task)
    {
        await task.ConfigureAwait(false);
        return 0;
    }

    private static async Task<int> AwaitValueTaskAsync(ValueTask task)
    {
        await task.ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// Keeps only entries of the host's TRUSTED_PLATFORM_ASSEMBLIES list that lie under the folder
    /// two levels above the runtime directory. Entries elsewhere, such as in the application's own
    /// directory, are skipped. If either the list or that folder is unavailable, the set stays
    /// empty and the context tries every name itself.
    /// </summary>
    private static HashSet<string> BuildTrustedPlatformAssemblySet()
    {
        var assemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is not string trustedPlatformAssemblies)
            return assemblies;

        var runtimeDirectory = new DirectoryInfo(RuntimeEnvironment.GetRuntimeDirectory()).Parent?.Parent?.FullName;
        if (string.IsNullOrWhiteSpace(runtimeDirectory))
            return assemblies;

        runtimeDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(runtimeDirectory)) + Path.DirectorySeparatorChar;
        foreach (var path in trustedPlatformAssemblies.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // The prefix ends with a separator, so a sibling folder whose name only begins with
            // the same text does not match.
            if (!Path.GetFullPath(path).StartsWith(runtimeDirectory, StringComparison.OrdinalIgnoreCase))
                continue;

            var name = Path.GetFileNameWithoutExtension(path);
            if (!string.IsNullOrWhiteSpace(name))
                assemblies.Add(name);
        }

        return assemblies;
    }

    /// <summary>
    /// Created non-collectible, so the companion and its dependencies stay loaded for the rest of
    /// the process.
    /// </summary>
    private sealed class CompanionLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver resolver;
        private readonly string companionDirectory;

        public CompanionLoadContext(string entryAssemblyPath, string companionDirectory)
            : base("ValnerelCompanion:" + Path.GetFileNameWithoutExtension(entryAssemblyPath), isCollectible: false)
        {
            this.resolver = new AssemblyDependencyResolver(entryAssemblyPath);
            this.companionDirectory = companionDirectory;
        }

        /// <summary>
        /// Returning null hands the name to the default context. Resolution goes in this order:
        /// platform names, then the resolver, then a DLL named after the assembly in the companion
        /// folder.
        /// </summary>
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            var name = assemblyName.Name;
            if (string.IsNullOrWhiteSpace(name) || TrustedPlatformAssemblies.Contains(name))
                return null;

            var resolvedPath = resolver.ResolveAssemblyToPath(assemblyName);
            if (!string.IsNullOrWhiteSpace(resolvedPath) && File.Exists(resolvedPath))
                return LoadFromAssemblyPath(resolvedPath);

            var companionPath = Path.Combine(companionDirectory, name + ".dll");
            return File.Exists(companionPath)
                ? LoadFromAssemblyPath(companionPath)
                : null;
        }

        /// <summary>
        /// Returning IntPtr.Zero lets the runtime fall back to its default native library search.
        /// </summary>
        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            var resolvedPath = resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            if (!string.IsNullOrWhiteSpace(resolvedPath) && File.Exists(resolvedPath))
                return LoadUnmanagedDllFromPath(resolvedPath);

            foreach (var candidate in GetNativeCandidates(unmanagedDllName))
            {
                if (File.Exists(candidate))
                    return LoadUnmanagedDllFromPath(candidate);
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// For "foo" on x64 the candidates are, in order: companionDirectory\foo, foo.dll,
        /// runtimes\win-x64\native\foo, then foo.dll in that folder. Every non-x64 architecture
        /// uses the win-x86 folder.
        /// </summary>
        private IEnumerable<string> GetNativeCandidates(string unmanagedDllName)
        {
            yield return Path.Combine(companionDirectory, unmanagedDllName);
            if (!Path.HasExtension(unmanagedDllName))
                yield return Path.Combine(companionDirectory, unmanagedDllName + ".dll");

            var architecture = RuntimeInformation.ProcessArchitecture == Architecture.X64
                ? "win-x64"
                : "win-x86";
            yield return Path.Combine(companionDirectory, "runtimes", architecture, "native", unmanagedDllName);
            if (!Path.HasExtension(unmanagedDllName))
                yield return Path.Combine(companionDirectory, "runtimes", architecture, "native", unmanagedDllName + ".dll");
        }
    }
}
