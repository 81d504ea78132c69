/*
 * Supplies the assembly's title, description, product name, version numbers and neutral resource
 * language as assembly-level attributes. Every value comes from constants in one internal static
 * class, so the metadata is kept in one place.
 */
using System;
using System.Reflection;
using System.Resources;

[assembly: AssemblyTitle(AssemblyVersionInformation.AssemblyTitle)]
[assembly: AssemblyDescription(AssemblyVersionInformation.AssemblyDescription)]
[assembly: AssemblyProduct(AssemblyVersionInformation.AssemblyProduct)]
[assembly: AssemblyVersion(AssemblyVersionInformation.AssemblyVersion)]
[assembly: AssemblyFileVersion(AssemblyVersionInformation.AssemblyFileVersion)]
[assembly: AssemblyInformationalVersion(AssemblyVersionInformation.AssemblyInformationalVersion)]
[assembly: NeutralResourcesLanguage("en")]

namespace System
{
    /// <summary>
    /// Attribute arguments must be compile-time constants, which is why these are const fields
    /// rather than static readonly ones.
    /// </summary>
    internal static class AssemblyVersionInformation
    {
        internal const string AssemblyTitle = "MassTransit";
        internal const string AssemblyDescription = "MassTransit is a distributed application framework for .NET http://framework-project.example";
        internal const string AssemblyProduct = "MassTransit";
        internal const string AssemblyVersion = "3.5.0.0";
        /// <summary>
        /// The runtime binds by AssemblyVersion, which stays at 3.5.0.0. The file and informational
        /// versions carry the full build number 3.5.4.992.
        /// </summary>
        internal const string AssemblyFileVersion = "3.5.4.992";
        internal const string AssemblyInformationalVersion = "3.5.4.992";
    }
}
