/*
 * Key item id holding a short, built from a value or raw data; Value unboxes the base value as
 * short.
 */
namespace ValviVan.Core
{
  using System;
  public class Int16KeyShellItemId : KeyShellItemId
  {
    public Int16KeyShellItemId(short value) : base(value) { }

    public Int16KeyShellItemId(byte[] data) : base(data)
    {
      if(data == null)
      {
        throw new ArgumentNullException(nameof(data));
      }
    }

    public new short Value { get { return (short)base.Value; } }
  }
}
