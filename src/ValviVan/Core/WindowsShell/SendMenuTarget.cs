/*
 * Lists the entries of the user's Send To folder, which is resolved once and lazily. Items that
 * load as shortcuts stay SendMenuTarget, and all others become SendMenuFile.
 */
using ShellN;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsPropertySystem;
using System;
using System.Collections.Generic;

namespace ValviVan.Core.WindowsShell
{
    public class SendMenuTarget
    {
        static private readonly Lazy<Folder> _sendToFolder = new Lazy<Folder>(
            delegate ()
            {
                Folder res = KnownFolder.Get(FOLDERID.FOLDERID_SendTo)?.ToFolder(KNOWN_FOLDER_FLAG.KF_FLAG_DEFAULT, true);
                return res;
            },
            true);

        static public Folder SendToFolder
        {
            get
            {
                Folder res = _sendToFolder.Value;
                // A folder that could not be resolved is cached as null, so every later access
                // throws InvalidOperationException.
                if (res == null)
                {
                    throw new InvalidOperationException();
                }
                return res;
            }
        }

        internal SendMenuTarget(Item item)
        {
            Properties = item.PropertiesAsDictionary;
            FilePath = Properties.GetValue<String>(WindowsPropertySystem.System.ParsingPath);
            // The shortcut is loaded without throwing, and GetAll treats a null Shortcut as a
            // plain file entry.
            Shortcut = Link.Load(FilePath, false);
            DisplayName = Properties.GetValue<String>(WindowsPropertySystem.System.ItemNameDisplayWithoutExtension);
        }

        internal SendMenuTarget(String name)
        {
            Properties = new Dictionary<PropertyKey, Object>();
            Shortcut = Link.Load(FilePath, false);
            DisplayName = name;
        }

        public Link Shortcut { get; }
        public IDictionary<PropertyKey, Object> Properties { get; }
        public String DisplayName { get; }
        public virtual String FilePath { get; }

        public override String ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Enumeration is deferred, so the folder is resolved, and may throw, only when enumeration
        /// starts. Each child is first probed as a SendMenuTarget; when it is not a shortcut, the
        /// probe is dropped and a SendMenuFile is built from the same item.
        /// </summary>
        static public IEnumerable<SendMenuTarget> GetAll()
        {
            foreach (Item child in SendToFolder.Children)
            {
                SendMenuTarget target = new SendMenuTarget(child);
                if (target.Shortcut == null)
                {
                    yield return new SendMenuFile(child);
                }
                else
                {
                    yield return target;
                }
            }
        }
    }
}
