// Stand-in for .NET's System.Runtime.Loader (AssemblyLoadContext, AssemblyDependencyResolver) and
// for AppContext.SetData, which .NET Framework 4.8 does not have. It gives the launcher's companion
// runner the members it calls, over Assembly.LoadFrom, AppDomain.AssemblyResolve and
// AppDomain.SetData. .NET Framework has one load context per AppDomain: assemblies are loaded with
// LoadFrom, and a context's Load override answers the names the runtime cannot find itself.
using System.Reflection;

namespace System.Runtime.Loader;

public class AssemblyLoadContext
{
    /// <summary>
    /// The name only labels the context in .NET; an assembly loaded here cannot be unloaded, as
    /// isCollectible false asks.
    /// </summary>
    protected AssemblyLoadContext(string? name, bool isCollectible = false)
    {
    }

    protected virtual Assembly? Load(AssemblyName assemblyName) => null;

    /// <summary>
    /// .NET Framework resolves native libraries itself (DllImport search path, Mono's dllmap) and
    /// never asks a load context, so this is not called.
    /// </summary>
    protected virtual IntPtr LoadUnmanagedDll(string unmanagedDllName) => IntPtr.Zero;

    public Assembly LoadFromAssemblyPath(string assemblyPath) => Assembly.LoadFrom(assemblyPath);

    protected IntPtr LoadUnmanagedDllFromPath(string unmanagedDllPath) =>
        throw new PlatformNotSupportedException(".NET Framework loads native libraries through DllImport only.");

    /// <summary>
    /// Until the scope is disposed, assembly names the runtime cannot resolve from the
    /// application folder (Assembly.Load, Type.GetType, a dependency of a loaded assembly) are
    /// passed to this context's Load.
    /// </summary>
    public ContextualReflectionScope EnterContextualReflection() => new(this);

    public sealed class ContextualReflectionScope : IDisposable
    {
        private readonly AssemblyLoadContext context;

        internal ContextualReflectionScope(AssemblyLoadContext context)
        {
            this.context = context;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        public void Dispose() => AppDomain.CurrentDomain.AssemblyResolve -= Resolve;

        private Assembly? Resolve(object? sender, ResolveEventArgs args) =>
            context.Load(new AssemblyName(args.Name));
    }
}

/// <summary>
/// A .NET Framework build carries no .deps.json, so there is nothing to resolve from: null sends
/// the caller to its own probing of the component's folder.
/// </summary>
public sealed class AssemblyDependencyResolver
{
    public AssemblyDependencyResolver(string componentAssemblyPath)
    {
    }

    public string? ResolveAssemblyToPath(AssemblyName assemblyName) => null;

    public string? ResolveUnmanagedDllToPath(string unmanagedDllName) => null;
}

public static class AppContextData
{
    extension(AppContext)
    {
        /// <summary>
        /// AppContext reads its data from the AppDomain (APP_CONTEXT_BASE_DIRECTORY gives
        /// AppContext.BaseDirectory), so the AppDomain is where it is set.
        /// </summary>
        public static void SetData(string name, object? data) => AppDomain.CurrentDomain.SetData(name, data);
    }
}
