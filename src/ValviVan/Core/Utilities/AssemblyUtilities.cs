using System;
using System.Reflection;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Reads assembly attributes.
    /// </summary>
    public static class AssemblyUtilities
    {
        /// <summary>
        /// The build configuration ("Debug", "Release"...) of <see cref="AssemblyConfigurationAttribute"/>, or null.
        /// </summary>
        public static string GetConfiguration(Assembly assembly)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            return assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration.Nullify();
        }

        /// <summary>
        /// The version of <see cref="AssemblyInformationalVersionAttribute"/>, or the assembly version.
        /// </summary>
        public static string GetInformationalVersion(this Assembly assembly)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));

            return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Nullify() ?? assembly.GetName().Version?.ToString();
        }
    }
}
