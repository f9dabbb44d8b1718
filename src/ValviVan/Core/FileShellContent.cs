/*
 * Exposes a file on disk as shell content. Name, length and times come from a FileInfo captured at
 * construction. Reads and seeks go to a read-only stream that is opened on first use and shared by
 * later calls. Dispose closes that stream only if it was ever opened.
 */
namespace ValviVan.Core
{
  using ValviVan.Core.WindowsShell;
  using System;
  using System.IO;

  public class FileShellContent : ShellContent, IDisposable
  {
    readonly Lazy<Stream> _stream;
    string _name;

    public FileShellContent(string filePath)
    {
      if(filePath == null)
      {
        throw new ArgumentNullException(nameof(filePath));
      }
      Info = new FileInfo(filePath);
      // The Lazy is thread-safe, so concurrent first reads open the file once; OpenRead is
      // virtual, so a subclass can supply a different stream.
      _stream = new Lazy<Stream>(OpenRead, true);
    }

    public FileInfo Info { get; }

    protected virtual Stream OpenRead()
    {
      return File.OpenRead(Info.FullName);
    }

    protected virtual Stream Stream
    {
      get
      {
        return _stream.Value;
      }
    }

    /// <summary>
    /// A name set here replaces the file name only in what this property returns, and setting null
    /// falls back to Info.Name again.
    /// </summary>
    public override string Name
    {
      get
      {
        if(_name != null)
        {
          return _name;
        }
        return Info.Name;
      }
      set
      {
        _name = value;
      }
    }

    /// <summary>
    /// FileInfo caches its data once loaded, so length and times may not follow later changes to
    /// the file.
    /// </summary>
    public override long Length
    {
      get
      {
        return Info.Length;
      }
    }

    public override DateTime CreationTime
    {
      get
      {
        return Info.CreationTime;
      }
    }

    public override DateTime LastWriteTime
    {
      get
      {
        return Info.LastWriteTime;
      }
    }

    public override DateTime LastAccessTime
    {
      get
      {
        return Info.LastAccessTime;
      }
    }

    public override STGTY Type
    {
      get
      {
        return STGTY.STGTY_STREAM;
      }
    }

    /// <summary>
    /// Data is always written from offset 0 of the buffer, and the result is the number of bytes
    /// actually read, 0 at end of file.
    /// </summary>
    public override int Read(byte[] array, int count)
    {
      return Stream.Read(array, 0, count);
    }

    public override long? Seek(long offset, SeekOrigin origin)
    {
      return Stream.Seek(offset, origin);
    }

    public override string ToString()
    {
      return Info.FullName;
    }

    public override Stream GetContentStream()
    {
      return this.Stream;
    }

    #region IDisposable Support

    private bool _disposedValue = false;

    protected virtual void Dispose(bool disposing)
    {
      if(!_disposedValue)
      {
        if(disposing)
        {
          // Checking IsValueCreated first avoids opening the file only to close it; on the
          // finalizer path, with disposing false, the stream is not touched.
          if(_stream.IsValueCreated)
          {
            _stream.Value?.Dispose();
          }
        }
        _disposedValue = true;
      }
    }

    ~FileShellContent()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion
  }
}
