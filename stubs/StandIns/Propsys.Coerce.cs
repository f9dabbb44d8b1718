// Stands in for the property system's coercion of a value to a property's canonical form
// (IPropertyDescription::CoerceToCanonicalValue of the descriptions in Propsys.Descriptions.cs, what
// propsys's PSCoerceToCanonicalValue does): the value converted to the property's type in Windows's
// property schema (propkey.h), for the System properties the library declares; text is read in the
// invariant culture. An empty value stays empty; a value that does not convert leaves the variant
// empty and gives DISP_E_TYPEMISMATCH.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsPropertySystem;
using S = ValviVan.Core.WindowsPropertySystem.System;

namespace StandIns
{
    internal static class PropsysCoerce
    {
        private const int DISP_E_TYPEMISMATCH = unchecked((int)0x80020005);

        // the schema's types: those that are not a string (VT_LPWSTR), then those that are
        private static readonly Dictionary<PropertyKey, Type> _types = new[]
        {
            Tuple.Create(S.DateAccessed, typeof(DateTime)), Tuple.Create(S.DateCreated, typeof(DateTime)), Tuple.Create(S.DateModified, typeof(DateTime)),
            Tuple.Create(S.FileAttributes, typeof(uint)), Tuple.Create(S.FilePlaceholderStatus, typeof(uint)), Tuple.Create(S.SFGAOFlags, typeof(uint)),
            Tuple.Create(S.SyncTransferStatus, typeof(uint)), Tuple.Create(S.PerceivedType, typeof(int)), Tuple.Create(S.Size, typeof(ulong)),
            Tuple.Create(S.Kind, typeof(string[])),
        }.Concat(new[]
        {
            S.FileExtension, S.FileName, S.InfoTipText, S.ItemNameDisplay, S.ItemNameDisplayWithoutExtension, S.ItemType, S.ItemTypeText,
            S.ParsingName, S.ParsingPath, S.Title, S.LayoutPattern.ContentViewModeForBrowse, S.PropList.ContentViewModeForBrowse,
            S.PropList.FileOperationPrompt, S.PropList.FullDetails, S.PropList.InfoTip, S.PropList.PreviewDetails, S.PropList.PreviewTitle,
        }.Select(key => Tuple.Create(key, typeof(string)))).ToDictionary(t => t.Item1, t => t.Item2);

        [DllImport("ole32")]
        private static extern int PropVariantClear(IntPtr pvar);

        /// <summary>Coerces the caller's PROPVARIANT in place to the canonical form of the property.</summary>
        public static int Coerce(PropertyKey key, IntPtr propvar)
        {
            if (!_types.TryGetValue(key, out var type))
                return NativeComObject.E_NOTIMPL;

            var variant = new PropVariant(); // a view of the caller's variant
            Marshal.PtrToStructure(propvar, variant);
            var value = variant.Value;
            if (value == null)
                return NativeComObject.S_OK;

            object canonical;
            try
            {
                canonical = type == typeof(string[])
                    ? (value as Array ?? new[] { value }).Cast<object>().Select(item => Convert.ToString(item, CultureInfo.InvariantCulture)).ToArray()
                    : value is Array ? null : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                canonical = null;
            }

            PropVariantClear(propvar);
            if (canonical == null)
                return DISP_E_TYPEMISMATCH;

            Marshal.StructureToPtr(new PropVariant(canonical), propvar, false); // the caller owns and clears it
            return NativeComObject.S_OK;
        }
    }
}
