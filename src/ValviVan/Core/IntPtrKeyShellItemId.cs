/*
 * Key item id holding a pointer-sized value. Value accepts whichever of IntPtr, int or long the
 * base holds and returns IntPtr.Zero for any other type.
 */
namespace ValviVan.Core
{
  using System;
  
  public class IntPtrKeyShellItemId : KeyShellItemId
  {
    public IntPtrKeyShellItemId(IntPtr value) : base(value) { }

    public IntPtrKeyShellItemId(byte[] data) : base(data)
    {
      if(data == null)
      {
        throw new ArgumentNullException(nameof(data));
      }
      if(data.Length < 10)
      {
        throw new ArgumentException(null, nameof(data));
      }
    }

    /// <summary>
    /// Reads eight bytes starting at offset 4 of Data, in the machine's byte order.
    /// </summary>
    public long Int64Value { get { return BitConverter.ToInt64(Data, 4); } }

    public IntPtr Value {
      get
      {
        object value = base.Value;
        if(value is IntPtr)
        {
          IntPtr result = (IntPtr)value;
          return result;
        }
        if(value is int)
        {
          int result = (int)value;
          return new IntPtr(result);
        }
        if(value is long)
        {
          // In a 32-bit process, new IntPtr(long) throws OverflowException when the value does not
          // fit.
          long result = (long)value;
          return new IntPtr(result);
        }
        return IntPtr.Zero;
      }
    }
  }
}
