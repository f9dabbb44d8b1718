using System;

using System.IO;
using System.Reflection;
using System.Security.Permissions;
using System.Windows.Forms;

using ValviVan.Core.Client;
using ValviVan.Core.Utilities;

namespace ValviVan.Core {
    /// <summary>
    /// Common settings/configuration for shell folders.
    /// </summary>
    public class ShellFolderConfiguration {
        /// <seealso cref="LocalCacheDirectoryPath"/>
        private string _localCacheDirectoryPath;

        /// <summary>
        /// Both flags default to true; callers must opt out explicitly.
        /// </summary>
        public ShellFolderConfiguration() {
            ImpersonateClient = true;

            ThrowOnDuplicateEndPoint = true;
        }

        /// <summary>
        /// Build configuration.
        /// </summary>
        public virtual string BuildConfiguration { get; set; }

        /// <summary>
        /// Logger for the shell folder.
        /// </summary>
        public virtual ILogger Logger { get; set; }

        /// <summary>
        /// Path of the native DLL.
        /// </summary>
        public virtual string NativeDllPath { get; set; }

        /// <summary>
        /// Native proxy configuration.
        /// </summary>
        public virtual NativeProxy NativeProxy { get; set; }

        /// <summary>
        /// IPC format.
        /// </summary>
        public virtual string IpcFormat { get; set; }

        #region Security

        /// <summary>
        /// Gets or sets whether the client is impersonated.
        /// By default: <c>true</c>.
        /// </summary>
        public virtual bool ImpersonateClient { get; set; }

        #endregion

        /// <summary>
        /// Gets or sets whether a duplicate end point throws.
        /// By default: <c>true</c>.
        /// </summary>
        public virtual bool ThrowOnDuplicateEndPoint { get; set; }

        /// <summary>
        /// Registration mode of the native DLL.
        /// </summary>
        public virtual RegistrationMode NativeDllRegistration { get; set; }

        /// <summary>
        /// Local cache directory path. Defaults to a "cache" folder
        /// under the local application data folder.
        /// </summary>
        public virtual string LocalCacheDirectoryPath {
            get {
                // Null means "use the default", so assigning null restores the local application
                // data path. An empty string is not null and is returned as is.
                return (_localCacheDirectoryPath != null) ? _localCacheDirectoryPath
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ValviVan", "cache");
            }
            // The value is stored without checks; the directory is not created here.
            set { _localCacheDirectoryPath = value; }
        }

        /// <summary>
        /// Returns the default web file cache, located in the "web" folder of <see cref="LocalCacheDirectoryPath"/>.
        /// </summary>
        public virtual WebFileCache GetDefaultWebFileCache() {
            // The cache path is read each call, so a later change to LocalCacheDirectoryPath moves
            // future caches but not ones already returned. The logger is copied at creation time.
            return new WebFileCache(Path.Combine(LocalCacheDirectoryPath, "web")) {
                Logger = Logger
            };
        }

        /// <summary>
        /// Extracts an embedded resource of the calling assembly
        /// to <see cref="LocalCacheDirectoryPath"/>.
        /// </summary>
        /// <param name="name">
        /// Resource name.
        /// </param>
        /// <returns>
        /// Returns the file path of the extracted resource.
        /// </returns>
        /// <seealso cref="ExtractAssemblyResource(Assembly, string, bool)"/>
        /// <seealso cref="LocalCacheDirectoryPath"/>
        public string ExtractAssemblyResource(string name) {
            // GetCallingAssembly must run here, in the public overload, so that the caller's
            // assembly is found, not this library's. It always extracts without refresh.
            return ExtractAssemblyResource(Assembly.GetCallingAssembly(), name, false);
        }

        /// <summary>
        /// See <see cref="IOUtilities.ExtractAssemblyResource(Assembly, string, string, bool)"/> for implementation details.
        /// </summary>
        public virtual string ExtractAssemblyResource(Assembly assembly, string name, bool refresh = false) {
            // Resources are extracted under the current LocalCacheDirectoryPath.
            return IOUtilities.ExtractAssemblyResource(assembly, LocalCacheDirectoryPath, name, refresh);
        }
    }
}
