/*
 * Gives the shell a thumbnail from an in-memory icon. The icon is saved as an .ico file in a
 * per-user cache folder, and the shell is pointed at that file with icon index 0.
 */
namespace ValviVan.Core
{
  using ValviVan.Core.Utilities;
  using System;
  using System.Drawing;
  using System.IO;

  public class IconShellThumbnail : ShellThumbnail
  {
    readonly string _iconLocation;
    
    public IconShellThumbnail(Icon icon, string cacheKey, bool refreshCache)
    {
      if(icon == null)
      {
        throw new ArgumentNullException(nameof(icon));
      }
      if(cacheKey == null)
      {
        throw new ArgumentNullException(nameof(cacheKey));
      }
      // The key is hashed into a Guid-based file name under the local app data ValviVan Cache
      // folder, so equal keys share one .ico file.
      _iconLocation = Path.Combine(LocalAppPath, "Cache", cacheKey.ComputeGuidHash() + ".ico");
      IOUtilities.FileCreateDirectory(_iconLocation, true);
      // The file is written when it is missing or when refreshCache is true; otherwise an existing
      // cached file is kept, even if the icon passed in is different.
      if(!IOUtilities.FileExists(IconLocation) | refreshCache)
      {
        // FileMode.Create truncates any earlier file, and FileShare.Read lets other readers open
        // it while it is being written.
        using(FileStream stream = new FileStream(IconLocation, FileMode.Create, FileAccess.Write, FileShare.Read))
        {
          icon.Save(stream);
        }
      }
    }

    public override string IconLocation
    {
      get
      {
        return _iconLocation;
      }
    }

    public override int IconIndex
    {
      get
      {
        return 0;
      }
    }

    public static string LocalAppPath
    {
      get
      {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValviVan");
      }
    }
  }
}
