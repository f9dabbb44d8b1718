/*
 * Key item id holding a long, built from a value or raw data; Value unboxes the base value as
 * long.
 */
namespace ValviVan.Core
{
  using System;

  public class Int64KeyShellItemId : KeyShellItemId
  {
    public Int64KeyShellItemId(long value) : base(value) { }

    public Int64KeyShellItemId(byte[] data) : base(data)
    {
      if(data == null)
      {
        throw new ArgumentNullException(nameof(data));
      }
    }

    public new long Value { get { return (long)base.Value; } }
  }
}
