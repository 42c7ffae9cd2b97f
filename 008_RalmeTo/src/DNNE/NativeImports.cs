/*
 * Declares three attributes that only carry data. ExportAttribute has a settable EntryPoint. Both
 * C99 attributes take a code string that their constructors do not keep, so the string exists only
 * as attribute metadata where the attribute is applied.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DNNE
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class ExportAttribute : Attribute
    {
        public string? EntryPoint { get; set; } = null;
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class C99DeclCodeAttribute : Attribute
    {
        public C99DeclCodeAttribute(string code) { }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class C99TypeAttribute : Attribute
    {
        public C99TypeAttribute(string code) { }
    }
}
