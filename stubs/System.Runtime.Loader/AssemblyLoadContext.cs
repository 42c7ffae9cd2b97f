// SHELL (issue 13): stand-in for System.Runtime.Loader on net48.
namespace System.Runtime.Loader;

public class AssemblyLoadContext
{
    protected virtual System.Reflection.Assembly? Load(System.Reflection.AssemblyName assemblyName) => null;

    protected virtual IntPtr LoadUnmanagedDll(string unmanagedDllName) => IntPtr.Zero;
}

public class AssemblyDependencyResolver
{
}
