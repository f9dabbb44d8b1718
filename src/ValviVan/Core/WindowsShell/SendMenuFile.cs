/*
 * Models a Send To entry that is an empty file whose extension is bound to a COM class. Built from
 * an existing item, it reads the extension's registered CLSID and persistent handler from the
 * classes root; built from a name, it starts empty for the caller to fill in. Register validates
 * the entry, writes the extension key with its CLSID and a null persistent handler under the
 * chosen hive, sets or clears NeverShowExt on the class key, and creates the empty file in the
 * Send To folder. Unregister deletes the extension key tree and the file.
 */
using ShellN;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsPropertySystem;
using System;
using System.IO;
using Microsoft.Win32;

namespace ValviVan.Core.WindowsShell
{
    public class SendMenuFile : SendMenuTarget
    {
        /// <summary>
        /// Written as the extension's PersistentHandler by Register.
        /// </summary>
        static public readonly Guid CLSID_NullPersistentHandler = new Guid("{89BCB740-6119-101A-BCB7-00DD010655AF}");

        /// <summary>
        /// Both servers are resolved thread-safely on first access from the Clsid or DropHandler
        /// current at that moment, then cached. Later changes to Clsid do not refresh them, and a
        /// null result is cached too.
        /// </summary>
        private readonly Lazy<ComServer> _comServer;
        private readonly Lazy<ComServer> _dropHandlerComServer;

        internal SendMenuFile(Item item) : base(item)
        {
            _comServer = new Lazy<ComServer>(
                delegate ()
                {
                    if (!Clsid.HasValue)
                    {
                        return null;
                    }
                    return ComServer.FromClsid(Clsid.Value);
                },
                true);
            _dropHandlerComServer = new Lazy<ComServer>(
                delegate ()
                {
                    if (!DropHandler.HasValue)
                    {
                        return null;
                    }
                    return ComServer.FromClsid(DropHandler.Value);
                },
                true);
            // base.FilePath is the parsing path read by the base constructor. The override below
            // would build a path from a name that is not yet set.
            FileExtension = Path.GetExtension(base.FilePath);
            FileNameWithoutExtension = Path.GetFileNameWithoutExtension(base.FilePath);
            // Example: if the default value of the extension's key is CLSID\{guid}, splitting on
            // the backslash gives CLSID and {guid}, and the second part is parsed. Any other form
            // leaves Clsid null.
            String sdb = ComServer.GetClassesRootValue<String>(FileExtension);
            if (sdb != null)
            {
                String[] parts = sdb.Split('\\');
                if ((parts.Length > 1) && Conversions.EqualsIgnoreCase( parts[0], "CLSID"))
                {
                    if (Guid.TryParse(parts[1], out Guid clsid))
                    {
                        Clsid = clsid;
                    }
                }
            }

            PersistentHandler = ComServer.GetClassesRootValueAsGuid(Path.Combine(FileExtension, @"PersistentHandler"));
            // Reading ComServer here runs the lazy lookup, so it must come after the Clsid
            // assignment above. With no Clsid the lookup yields null and NeverShowExt is false.
            NeverShowExt = ComServer?.NeverShowExt ?? false;
        }

        public SendMenuFile(String nameWithoutExtension) : base(nameWithoutExtension)
        {
            _comServer = new Lazy<ComServer>(
                delegate ()
                {
                    if (!Clsid.HasValue)
                    {
                        return null;
                    }
                    return ComServer.FromClsid(Clsid.Value);
                },
                true);
            _dropHandlerComServer = new Lazy<ComServer>(
                delegate ()
                {
                    if (!DropHandler.HasValue)
                    {
                        return null;
                    }
                    return ComServer.FromClsid(DropHandler.Value);
                },
                true);
            FileNameWithoutExtension = nameWithoutExtension;
            // An entry made from a name has no Clsid until the caller sets one, and Validate
            // rejects it before then.
            NeverShowExt = true;
        }

        public virtual Guid? Clsid { get; set; }

        public ComServer ComServer { get { return _comServer.Value; } }

        public virtual Guid? PersistentHandler { get; set; }

        public Guid? DropHandler
        {
            get
            {
                return ComServer?.DropHandler;
            }
        }

        public ComServer DropHandlerComServer
        {
            get
            {
                return _dropHandlerComServer.Value;
            }
        }

        public virtual String FileExtension { get; set; }

        public virtual String FileNameWithoutExtension { get; }

        public String FileName
        {
            get
            {
                return FileNameWithoutExtension + FileExtension;
            }
        }

        /// <summary>
        /// Example: with the name Report and the extension .abc, the path is the Send To folder's
        /// file-system path joined with Report.abc.
        /// </summary>
        public override String FilePath
        {
            get
            {
                return Path.Combine(SendToFolder.SIGDN_FILESYSPATH, FileName);
            }
        }

        public Boolean NeverShowExt { get; set; }

        /// <summary>
        /// Requires a Clsid, a non-blank name and an extension that starts with a dot. For example,
        /// .abc passes while abc throws.
        /// </summary>
        protected virtual void Validate()
        {
            if (!Clsid.HasValue)
            {
                throw new InvalidOperationException("Invalid Clsid.");
            }
            if (String.IsNullOrWhiteSpace(FileNameWithoutExtension))
            {
                throw new InvalidOperationException("Invalid FileNameWithoutExtension.");
            }
            if (String.IsNullOrWhiteSpace(FileExtension))
            {
                throw new InvalidOperationException("Invalid FileExtension.");
            }
            if (FileExtension[0] != '.')
            {
                throw new InvalidOperationException("Invalid FileExtension.");
            }
        }

        public virtual void Register(RegistryHive hive = RegistryHive.CurrentUser, RegistryView view = RegistryView.Default)
        {
            // Only the machine and current-user hives are accepted. Any other hive throws
            // ArgumentException before anything is written.
            if ((hive != RegistryHive.LocalMachine) && (hive != RegistryHive.CurrentUser))
            {
                throw new ArgumentException(null, nameof(hive));
            }
            Validate();

            // Writes the extension key, under the hive's classes
            String pathAndOptionalHive = Path.Combine(@"SOFTWARE", @"Classes", FileExtension);
            using (RegistryKey deskey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
            {
                using (RegistryKey extkey = Utilities.WindowsUtilities.EnsureSubKey(deskey, pathAndOptionalHive))
                {
                    if (extkey != null)
                    {
                        // The default value has the same CLSID\{guid} form that the item
                        // constructor parses, with the GUID in braces.
                        extkey.SetValue(null, Path.Combine(@"CLSID", Clsid.Value.ToString("B")));
                    }
                    using (RegistryKey prehdlkey = Utilities.WindowsUtilities.EnsureSubKey(extkey, @"PersistentHandler"))
                    {
                        if (prehdlkey != null)
                        {
                            // nullpersisthandler
                            prehdlkey.SetValue(null, CLSID_NullPersistentHandler.ToString("B"));
                        }
                    }
                }
            }

            // Writes the NeverShowExt value
            ComServer comserver = ComServer.FromClsid(Clsid.Value);
            if (comserver != null)
            {
                using (RegistryKey regkey = comserver.OpenClassIdKey(null, true))
                {
                    if (regkey != null)
                    {
                        if (NeverShowExt)
                        {
                            // Only the presence of the value matters, so its data is an empty
                            // string. When NeverShowExt is false the value is removed instead, and
                            // a missing value is not an error.
                            regkey.SetValue("NeverShowExt", String.Empty);
                        }
                        else
                        {
                            regkey.DeleteValue("NeverShowExt", false);
                        }
                    }
                }
            }

            // Writes the menu item
            File.WriteAllText(FilePath, null);
        }

        public virtual void Unregister(RegistryHive hive = RegistryHive.CurrentUser, RegistryView view = RegistryView.Default)
        {
            if ((hive != RegistryHive.LocalMachine) && (hive != RegistryHive.CurrentUser))
            {
                throw new ArgumentException(null, nameof(hive));
            }
            Validate();

            // Deletes the extension key, under the hive's classes
            String pathAndOptionalHive = Path.Combine(@"SOFTWARE", @"Classes", FileExtension);
            using (RegistryKey deskey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
            {
                // The whole extension key, including its PersistentHandler subkey, is removed. A
                // missing key does not throw.
                deskey.DeleteSubKeyTree(pathAndOptionalHive, false);
            }

            // Deletes the menu item
            IOUtilities.FileDelete(FilePath, true, false);
        }
    }
}
