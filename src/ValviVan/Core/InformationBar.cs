namespace ValviVan.Core
{
  using System;

  /// <summary>
  /// Represents an information bar.
  /// </summary>
  public class InformationBar
  {
    /// <summary>
    /// Gets or sets the Guid that represents the bar.
    /// </summary>
    public virtual Guid Guid { get; set; }
    /// <summary>
    /// Gets or sets the message of the bar.
    /// </summary>
    public virtual string Message { get; set; }

    /// <summary>
    /// Read-only variant: values are set once in the constructor, and any later assignment throws
    /// NotSupportedException.
    /// </summary>
    internal class RoInformationBar : InformationBar
    {
      public RoInformationBar(Guid guid, string message)
      {
        // Going through base skips the throwing overrides.
        base.Guid = guid;
        base.Message = message;
      }

      public override Guid Guid
      {
        get
        {
          return base.Guid;
        }
        set
        {
          throw new NotSupportedException();
        }
      }

      public override string Message
      {
        get
        {
          return base.Message;
        }
        set
        {
          throw new NotSupportedException();
        }
      }
    }
  }
}
