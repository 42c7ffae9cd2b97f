using System;

namespace DNNE
{
    // Export method attribute
    [AttributeUsage(AttributeTargets.Method, Inherited = false), System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class ExportAttribute : Attribute
    {
        public string EntryPoint { get; set; }
    }

    // Method or parameter declaration code attribute
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = false), System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class C99DeclCodeAttribute : Attribute
    {
        /// <summary>
        /// The constructor stores nothing. The string exists only in the attribute metadata.
        /// </summary>
        public C99DeclCodeAttribute(string code) { } // C99 declaration code
    }

    // Parameter or return value C99 type attribute
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false), System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class C99TypeAttribute : Attribute
    {
        /// <summary>
        /// As above, the argument is not kept on the instance.
        /// </summary>
        public C99TypeAttribute(string code) { } // C99 type
    }
}
