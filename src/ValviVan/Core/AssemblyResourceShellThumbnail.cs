using ValviVan.Core.Utilities;
using System;
using System.Reflection;

namespace ValviVan.Core
{
    /// <summary>
    /// The thumbnail source object having its data extracted from embedded resource with OnDemand extraction system.
    /// </summary>
    public class AssemblyResourceShellThumbnail : ShellThumbnail
    {
        /// <summary>
        /// Cached extracted locations. They stay null until first read or an explicit Write call.
        /// </summary>
        private string _iconLocation;
        private string _imageLocation;

        /// <summary>
        /// Creates an instance extracting the thumbnail data from the embedded assembly
        /// resource using the specified key. The assembly is the currently running one.
        /// </summary>
        /// <param name="server">The context for the thumbnail</param>
        /// <param name="name">The name of the embedded resource trigerring the extraction</param>
        public AssemblyResourceShellThumbnail(ShellFolderServer server, string name) : this(server, Assembly.GetCallingAssembly(), name) { }

        /// <summary>
        /// Creates an instance extracting the thumbnail data from the embedded specified
        /// assembly resource using the specified key.
        /// </summary>
        /// <param name="server">The context for the thumbnail</param>
        /// <param name="assembly">The assembly whose embedded resources are looked for</param>
        /// <param name="name">The name of the embedded resource trigerring the extraction</param>
        public AssemblyResourceShellThumbnail(ShellFolderServer server, Assembly assembly, string name)
        {
            if (server == null) throw new ArgumentNullException(nameof(server));
            // GetCallingAssembly reports the assembly calling this constructor. Its result can be
            // affected by JIT inlining.
            if (assembly == null) assembly = Assembly.GetCallingAssembly();
            if (name == null) throw new ArgumentNullException(nameof(name));
            Server = server;
            Assembly = assembly;
            Name = name;
        }

        /// <summary>
        /// Gets the thumbnail context
        /// </summary>
        public ShellFolderServer Server { get; }

        /// <summary>
        /// Gets the assembly in which the embedded resource is
        /// </summary>
        public Assembly Assembly { get; }

        /// <summary>
        /// Gets the name of the embedded resource triggering the extraction
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Extracts the icon location file if it was not extracted yet,
        /// or again if the refresh parameter is true.
        /// </summary>
        public virtual void WriteIconLocationFile(bool refresh)
        {
            if (_iconLocation != null && !refresh) return;

            // The icon and the image are both extracted from the same Assembly and Name with the
            // same arguments. refresh forces a new extraction even when a location is cached.
            _iconLocation = Server.Configuration.ExtractAssemblyResource(Assembly, Name, false);
        }

        /// <summary>
        /// Extracts the image location file if it was not extracted yet,
        /// or again if the refresh parameter is true.
        /// </summary>
        public virtual void WriteImageLocationFile(bool refresh)
        {
            if (_imageLocation != null && !refresh) return;

            _imageLocation = Server.Configuration.ExtractAssemblyResource(Assembly, Name, false);
        }

        /// <summary>
        /// Reading this property can extract the resource on first access, so a read may touch the
        /// disk.
        /// </summary>
        public override string IconLocation
        {
            get
            {
                WriteIconLocationFile(false);
                return _iconLocation;
            }
        }

        public override string ImageLocation
        {
            get
            {
                WriteImageLocationFile(false);
                return _imageLocation;
            }
        }
    }
}
