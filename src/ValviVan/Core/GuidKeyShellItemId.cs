/*
 * Key item id holding a Guid, built from a value or raw data; Value casts the base value back to
 * Guid.
 */
namespace ValviVan.Core
{
  using System;

  public class GuidKeyShellItemId : KeyShellItemId
  {
    public GuidKeyShellItemId(Guid value) : base(value)
    {
    }

    public GuidKeyShellItemId(byte[] data) : base(data)
    {
      if(data == null)
      {
        throw new ArgumentNullException(nameof(data));
      }
    }

    public new Guid Value { get { return (Guid)base.Value; } }
  }
}
