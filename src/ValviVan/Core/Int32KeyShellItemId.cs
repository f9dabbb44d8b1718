/*
 * Key item id holding an int, built from a value or raw data; Value unboxes the base value as int.
 */
namespace ValviVan.Core
{
  using System;

  public class Int32KeyShellItemId : KeyShellItemId
  {
    public Int32KeyShellItemId(int value) : base(value) { }

    public Int32KeyShellItemId(byte[] data) : base(data) {
      if(data == null)
      {
        throw new ArgumentNullException(nameof(data));
      }
    }

    public new int Value { get { return (int)base.Value; } }
  }
}
