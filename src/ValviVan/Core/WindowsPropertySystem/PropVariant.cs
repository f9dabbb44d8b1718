using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValviVan.Core.WindowsPropertySystem
{
	/// <summary>
	/// A PROPVARIANT, laid out as the native one (16 bytes on 32-bit, 24 on 64-bit) so it can be
	/// passed to COM and propsys as is. Values are converted to and from the native layout in
	/// managed code; the memory the variant owns is allocated with the COM task allocator and
	/// freed by PropVariantClear on <see cref="Dispose"/>.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public sealed class PropVariant : IDisposable
	{
		[DllImport("ole32")]
		private static extern int PropVariantClear([In, Out] PropVariant pvar);

		/// <summary>
		/// The data union follows vt and three reserved words. A vector is { ULONG cElems; T* pElems },
		/// so its pointer is at DataOffset + IntPtr.Size.
		/// </summary>
		private const int DataOffset = 8;
		private const short VARIANT_TRUE = -1;
		private static readonly int _size = Marshal.SizeOf(typeof(PropVariant));

		/// <summary>
		/// The types converted in managed code, with their .NET type and their size as a vector
		/// element. Writing picks the first entry of a .NET type, so the last five are only read.
		/// </summary>
		private static readonly (PropertyType Type, Type ClrType, int Size)[] _types =
		{
			(PropertyType.VT_LPWSTR, typeof(string), IntPtr.Size),
			(PropertyType.VT_BOOL, typeof(bool), 2),
			(PropertyType.VT_I1, typeof(sbyte), 1),
			(PropertyType.VT_UI1, typeof(byte), 1),
			(PropertyType.VT_I2, typeof(short), 2),
			(PropertyType.VT_UI2, typeof(ushort), 2),
			(PropertyType.VT_I4, typeof(int), 4),
			(PropertyType.VT_UI4, typeof(uint), 4),
			(PropertyType.VT_I8, typeof(long), 8),
			(PropertyType.VT_UI8, typeof(ulong), 8),
			(PropertyType.VT_R4, typeof(float), 4),
			(PropertyType.VT_R8, typeof(double), 8),
			(PropertyType.VT_FILETIME, typeof(DateTime), 8),
			(PropertyType.VT_CLSID, typeof(Guid), 16),
			(PropertyType.VT_INT, typeof(int), 4),
			(PropertyType.VT_UINT, typeof(uint), 4),
			(PropertyType.VT_ERROR, typeof(int), 4),
			(PropertyType.VT_BSTR, typeof(string), IntPtr.Size),
			(PropertyType.VT_LPSTR, typeof(string), IntPtr.Size),
		};

		private ushort _vt;
		private ushort _reserved1;
		private ushort _reserved2;
		private ushort _reserved3;
		private IntPtr _data1;
		private IntPtr _data2;

		/// <summary>
		/// Creates an empty (VT_EMPTY) variant, ready to be filled by a native call.
		/// </summary>
		public PropVariant()
		{
		}

		/// <summary>
		/// Creates a variant holding a copy of the value. Null and <see cref="Type.Missing"/> give
		/// VT_EMPTY, an <see cref="IPropVariantConvertible"/> gives the value it returns. Strings,
		/// booleans, integers, floats, dates (VT_FILETIME), guids (VT_CLSID), arrays of those and
		/// string sequences (VT_VECTOR) are converted here; other values as .NET marshals them to a
		/// VARIANT, which throws <see cref="ArgumentException"/> for types it does not support.
		/// </summary>
		public PropVariant(object value)
		{
			if (value is IPropVariantConvertible convertible)
			{
				value = convertible.GetValue();
			}

			if (value == null || value == Type.Missing)
			{
				return;
			}

			var buffer = Marshal.AllocHGlobal(_size);
			try
			{
				// this is still all zeros, so this clears the buffer
				Marshal.StructureToPtr(this, buffer, false);
				if (!TryWrite(value, buffer))
				{
					Marshal.GetNativeVariantForObject(value, buffer);
				}
				Marshal.PtrToStructure(buffer, this);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// Gets a new empty variant; each call returns another instance, which its receiver may
		/// dispose.
		/// </summary>
		public static PropVariant Empty => new PropVariant();

		/// <summary>
		/// Gets the type of the value.
		/// </summary>
		public PropertyType VarType => (PropertyType)_vt;

		/// <summary>
		/// Gets a .NET copy of the value: null for VT_EMPTY and VT_NULL, an array for a VT_VECTOR
		/// (byte[] for a VT_BLOB), a <see cref="DateTime"/> in local time for a VT_FILETIME.
		/// </summary>
		public object Value
		{
			get
			{
				var type = VarType;
				if (type == PropertyType.VT_EMPTY || type == PropertyType.VT_NULL)
				{
					return null;
				}

				var buffer = Marshal.AllocHGlobal(_size);
				try
				{
					Marshal.StructureToPtr(this, buffer, false);
					var data = buffer + DataOffset;
					var isVector = (type & PropertyType.VT_VECTOR) != 0 || type == PropertyType.VT_BLOB;
					var elementType = type == PropertyType.VT_BLOB ? PropertyType.VT_UI1 : type & ~PropertyType.VT_VECTOR;
					var entry = _types.FirstOrDefault(t => t.Type == elementType);
					if (entry.ClrType == null)
					{
						return Marshal.GetObjectForNativeVariant(buffer);
					}

					if (isVector)
					{
						var count = Marshal.ReadInt32(data);
						var elements = Marshal.ReadIntPtr(data + IntPtr.Size);
						var array = Array.CreateInstance(entry.ClrType, count);
						for (int i = 0; i < count; i++)
						{
							array.SetValue(Read(elementType, elements + i * entry.Size), i);
						}
						return array;
					}

					// a scalar guid is held through a pointer, unlike the guids of a vector
					if (type == PropertyType.VT_CLSID)
					{
						data = Marshal.ReadIntPtr(data);
						if (data == IntPtr.Zero)
						{
							return null;
						}
					}
					return Read(type, data);
				}
				finally
				{
					Marshal.FreeHGlobal(buffer);
				}
			}
		}

		/// <summary>
		/// Frees the memory the value owns (PropVariantClear) and leaves the variant empty.
		/// </summary>
		public void Dispose()
		{
			if (_vt != (ushort)PropertyType.VT_EMPTY)
			{
				PropVariantClear(this);
			}
		}

		private static PropertyType GetPropertyType(Type type)
		{
			if (type.IsEnum)
			{
				type = Enum.GetUnderlyingType(type);
			}
			return _types.FirstOrDefault(t => t.ClrType == type).Type;
		}

		/// <summary>
		/// Writes the value in the native variant at <paramref name="variant"/> if its type is one
		/// converted here.
		/// </summary>
		private static bool TryWrite(object value, IntPtr variant)
		{
			var data = variant + DataOffset;
			var type = GetPropertyType(value.GetType());
			if (type != PropertyType.VT_EMPTY)
			{
				if (type == PropertyType.VT_CLSID)
				{
					var guid = Marshal.AllocCoTaskMem(16);
					Write(type, value, guid);
					Marshal.WriteIntPtr(data, guid);
				}
				else
				{
					Write(type, value, data);
				}
				Marshal.WriteInt16(variant, (short)type);
				return true;
			}

			Type elementClrType = null;
			if (value is Array array)
			{
				if (array.Rank == 1)
				{
					elementClrType = array.GetType().GetElementType();
				}
			}
			else if (value is IEnumerable<string>)
			{
				elementClrType = typeof(string);
			}

			var elementType = elementClrType == null ? PropertyType.VT_EMPTY : GetPropertyType(elementClrType);
			if (elementType == PropertyType.VT_EMPTY)
			{
				return false;
			}

			var items = ((IEnumerable)value).Cast<object>().ToArray();
			var size = _types.First(t => t.Type == elementType).Size;
			var elements = IntPtr.Zero;
			if (items.Length > 0)
			{
				elements = Marshal.AllocCoTaskMem(items.Length * size);
				for (int i = 0; i < items.Length; i++)
				{
					Write(elementType, items[i], elements + i * size);
				}
			}
			Marshal.WriteInt32(data, items.Length);
			Marshal.WriteIntPtr(data + IntPtr.Size, elements);
			Marshal.WriteInt16(variant, (short)(PropertyType.VT_VECTOR | elementType));
			return true;
		}

		/// <summary>
		/// Writes one value of a written type (a boxed enum unboxes as its underlying type) at p.
		/// </summary>
		private static void Write(PropertyType type, object value, IntPtr p)
		{
			switch (type)
			{
				case PropertyType.VT_LPWSTR:
					Marshal.WriteIntPtr(p, Marshal.StringToCoTaskMemUni((string)value));
					break;

				case PropertyType.VT_BOOL:
					Marshal.WriteInt16(p, (bool)value ? VARIANT_TRUE : (short)0);
					break;

				case PropertyType.VT_I1:
					Marshal.WriteByte(p, unchecked((byte)(sbyte)value));
					break;

				case PropertyType.VT_UI1:
					Marshal.WriteByte(p, (byte)value);
					break;

				case PropertyType.VT_I2:
					Marshal.WriteInt16(p, (short)value);
					break;

				case PropertyType.VT_UI2:
					Marshal.WriteInt16(p, unchecked((short)(ushort)value));
					break;

				case PropertyType.VT_I4:
					Marshal.WriteInt32(p, (int)value);
					break;

				case PropertyType.VT_UI4:
					Marshal.WriteInt32(p, unchecked((int)(uint)value));
					break;

				case PropertyType.VT_I8:
					Marshal.WriteInt64(p, (long)value);
					break;

				case PropertyType.VT_UI8:
					Marshal.WriteInt64(p, unchecked((long)(ulong)value));
					break;

				case PropertyType.VT_R4:
					Marshal.WriteInt32(p, BitConverter.ToInt32(BitConverter.GetBytes((float)value), 0));
					break;

				case PropertyType.VT_R8:
					Marshal.WriteInt64(p, BitConverter.DoubleToInt64Bits((double)value));
					break;

				case PropertyType.VT_FILETIME:
					Marshal.WriteInt64(p, Conversions.ToPositiveFileTime((DateTime)value));
					break;

				case PropertyType.VT_CLSID:
					Marshal.StructureToPtr((Guid)value, p, false);
					break;
			}
		}

		/// <summary>
		/// Reads one value of a type listed in _types at p.
		/// </summary>
		private static object Read(PropertyType type, IntPtr p)
		{
			switch (type)
			{
				case PropertyType.VT_LPWSTR:
					return Marshal.PtrToStringUni(Marshal.ReadIntPtr(p));

				case PropertyType.VT_LPSTR:
					return Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(p));

				case PropertyType.VT_BSTR:
					var bstr = Marshal.ReadIntPtr(p);
					return bstr == IntPtr.Zero ? null : Marshal.PtrToStringBSTR(bstr);

				case PropertyType.VT_BOOL:
					return Marshal.ReadInt16(p) != 0;

				case PropertyType.VT_I1:
					return unchecked((sbyte)Marshal.ReadByte(p));

				case PropertyType.VT_UI1:
					return Marshal.ReadByte(p);

				case PropertyType.VT_I2:
					return Marshal.ReadInt16(p);

				case PropertyType.VT_UI2:
					return unchecked((ushort)Marshal.ReadInt16(p));

				case PropertyType.VT_UI4:
				case PropertyType.VT_UINT:
					return unchecked((uint)Marshal.ReadInt32(p));

				case PropertyType.VT_I8:
					return Marshal.ReadInt64(p);

				case PropertyType.VT_UI8:
					return unchecked((ulong)Marshal.ReadInt64(p));

				case PropertyType.VT_R4:
					return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(p)), 0);

				case PropertyType.VT_R8:
					return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p));

				case PropertyType.VT_FILETIME:
					return DateTime.FromFileTime(Marshal.ReadInt64(p));

				case PropertyType.VT_CLSID:
					return Marshal.PtrToStructure(p, typeof(Guid));

				default: // VT_I4, VT_INT, VT_ERROR
					return Marshal.ReadInt32(p);
			}
		}
	}
}
