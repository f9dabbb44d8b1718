// Stands in for propsys's property descriptions: PSGetPropertyDescription,
// PSGetPropertyDescriptionByName and PSGetPropertyDescriptionListFromString, over the properties
// whose keys the library declares (its System and Microsoft key classes, named as in the SDK).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ValviVan.Core.WindowsPropertySystem;
using ValviVan.Core.WindowsShell;

namespace StandIns
{
    /// <summary>
    /// Answers propsys's description calls from the library's declared key classes: each public
    /// static PropertyKey found by reflection gets a canonical name from its class nesting, and a
    /// key, a name or a prop list string is resolved through that table before Describe builds an
    /// IPropertyDescription object.
    /// </summary>
    [StandInFor("propsys")]
    internal static class PropsysDescriptions
    {
        private const int TYPE_E_ELEMENTNOTFOUND = unchecked((int)0x8002802B);
        private static readonly Guid IID_IPropertyDescription = new Guid("6f79d558-3e96-4549-a1d1-7d75d2288814");
        private static readonly Guid IID_IPropertyDescriptionList = new Guid("1f9fc1d0-c39b-4b26-817f-011967d3440e");

        // the prop list string's flag characters
        private static readonly Dictionary<char, PROPDESC_VIEW_FLAGS> _flags = new Dictionary<char, PROPDESC_VIEW_FLAGS>
        {
            ['0'] = PROPDESC_VIEW_FLAGS.PDVF_SHOWINPRIMARYLIST | PROPDESC_VIEW_FLAGS.PDVF_SHOWINSECONDARYLIST | PROPDESC_VIEW_FLAGS.PDVF_SHOWBYDEFAULT,
            ['1'] = PROPDESC_VIEW_FLAGS.PDVF_SHOWINPRIMARYLIST | PROPDESC_VIEW_FLAGS.PDVF_SHOWINSECONDARYLIST,
            ['2'] = PROPDESC_VIEW_FLAGS.PDVF_SHOWINSECONDARYLIST,
            ['#'] = PROPDESC_VIEW_FLAGS.PDVF_FILLAREA,
            ['^'] = PROPDESC_VIEW_FLAGS.PDVF_BEGINNEWGROUP,
            ['/'] = PROPDESC_VIEW_FLAGS.PDVF_RIGHTALIGN,
            ['|'] = PROPDESC_VIEW_FLAGS.PDVF_CENTERALIGN,
            ['~'] = PROPDESC_VIEW_FLAGS.PDVF_HIDELABEL,
            ['*'] = PROPDESC_VIEW_FLAGS.PDVF_SHOWONLYIFPRESENT,
            ['?'] = PROPDESC_VIEW_FLAGS.PDVF_HIDDEN,
            ['-'] = PROPDESC_VIEW_FLAGS.PDVF_SORTDESCENDING,
        };

        // canonical name by key, from the key classes' nesting (System.PropList.FullDetails...)
        private static readonly Dictionary<PropertyKey, string> _names = new[] { typeof(ValviVan.Core.WindowsPropertySystem.System), typeof(ValviVan.Core.WindowsPropertySystem.Microsoft) }
            .SelectMany(Nested)
            .SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(PropertyKey)))
            .ToDictionary(p => (PropertyKey)p.GetValue(null), p => p.DeclaringType.FullName.Substring(typeof(PropertyKey).Namespace.Length + 1).Replace('+', '.') + "." + p.Name);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int ByKeyFn(IntPtr propkey, IntPtr riid, IntPtr ppv);

        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
        private delegate int ByStringFn(string text, IntPtr riid, IntPtr ppv);

        /// <summary>
        /// The view flags here are always PDVF_DEFAULT, not the schema's view flags that propsys
        /// gives.
        /// </summary>
        private static readonly ByKeyFn PSGetPropertyDescription = (propkey, riid, ppv) =>
            Describe(Marshal.PtrToStructure<PropertyKey>(propkey), PROPDESC_VIEW_FLAGS.PDVF_DEFAULT, riid, ppv);

        private static readonly ByStringFn PSGetPropertyDescriptionByName = (name, riid, ppv) =>
            Describe(_names.FirstOrDefault(n => n.Value == name).Key, PROPDESC_VIEW_FLAGS.PDVF_DEFAULT, riid, ppv);

        /// <summary>"prop:" then names separated by ';', each after its flag characters; unknown names are left out.</summary>
        private static readonly ByStringFn PSGetPropertyDescriptionListFromString = (text, riid, ppv) =>
        {
            const string prefix = "prop:";
            if (text == null || !text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return NativeComObject.E_INVALIDARG;

            var items = new List<Tuple<PropertyKey, PROPDESC_VIEW_FLAGS>>();
            foreach (var item in text.Substring(prefix.Length).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = 0;
                var flags = PROPDESC_VIEW_FLAGS.PDVF_DEFAULT;
                for (; i < item.Length && _flags.TryGetValue(item[i], out var flag); i++)
                {
                    flags |= flag;
                }

                var name = item.Substring(i).Trim();
                var key = _names.FirstOrDefault(n => n.Value == name).Key;
                if (!key.IsNull)
                {
                    items.Add(Tuple.Create(key, flags));
                }
            }

            return new NativeComObject(items).Add(IID_IPropertyDescriptionList,
                new NativeComObject.Method1((self, pcount) =>
                {
                    Marshal.WriteInt32(pcount, NativeComObject.StateOf<List<Tuple<PropertyKey, PROPDESC_VIEW_FLAGS>>>(self).Count);
                    return NativeComObject.S_OK;
                }),
                new NativeComObject.Method3((self, index, iid, pv) =>
                {
                    var list = NativeComObject.StateOf<List<Tuple<PropertyKey, PROPDESC_VIEW_FLAGS>>>(self);
                    int i = NativeComObject.Int(index);
                    return i < 0 || i >= list.Count ? NativeComObject.E_INVALIDARG : Describe(list[i].Item1, list[i].Item2, iid, pv);
                })).Give(riid, ppv);
        };

        private static IEnumerable<Type> Nested(Type type) => new[] { type }.Concat(type.GetNestedTypes().SelectMany(Nested));

        /// <summary>Gives a description of a known key, with the view flags a prop list string gave it.</summary>
        private static int Describe(PropertyKey key, PROPDESC_VIEW_FLAGS viewFlags, IntPtr riid, IntPtr ppv)
        {
            Marshal.WriteIntPtr(ppv, IntPtr.Zero);
            // Only keys the library declares are known here, while propsys knows every property in
            // the registered schema.
            if (!_names.TryGetValue(key, out var name))
                return TYPE_E_ELEMENTNOTFOUND;

            // IPropertyDescription's methods in vtable order, those no job calls here not implemented
            var methods = Enumerable.Repeat<Delegate>(new NativeComObject.Method(self => NativeComObject.E_NOTIMPL), 20).ToArray();
            methods[0] = new NativeComObject.Method1((self, pkey) =>
            {
                Marshal.StructureToPtr(key, pkey, false);
                return NativeComObject.S_OK;
            });
            methods[1] = new NativeComObject.Method1((self, ppsz) => NativeComObject.GiveString(name, ppsz));
            methods[6] = new NativeComObject.Method1((self, pflags) =>
            {
                Marshal.WriteInt32(pflags, (int)viewFlags);
                return NativeComObject.S_OK;
            });
            // Every column is marked as text whatever the property's type, unlike propsys, which
            // takes the column type from the property's type.
            methods[9] = new NativeComObject.Method1((self, pstate) =>
            {
                // SHCOLSTATE: a text column (SHCOLSTATE_TYPE_STR), on or hidden as the view flags say
                var state = 0x1 | (viewFlags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_SHOWBYDEFAULT) ? (int)SHCOLSTATE.SHCOLSTATE_ONBYDEFAULT : 0)
                    | (viewFlags.HasFlag(PROPDESC_VIEW_FLAGS.PDVF_HIDDEN) ? (int)SHCOLSTATE.SHCOLSTATE_HIDDEN : 0);
                Marshal.WriteInt32(pstate, state);
                return NativeComObject.S_OK;
            });
            methods[18] = new NativeComObject.Method1((self, propvar) => PropsysCoerce.Coerce(key, propvar));
            // The format flags are ignored here and the property's display type plays no part,
            // while propsys formats by both.
            methods[19] = new NativeComObject.Method3((self, propvar, flags, ppsz) => NativeComObject.GiveString(Format(propvar), ppsz));
            return new NativeComObject(key).Add(IID_IPropertyDescription, methods).Give(riid, ppv);
        }

        /// <summary>The value as text in the current culture, a vector's items joined with "; ".</summary>
        private static string Format(IntPtr propvar)
        {
            var pv = new PropVariant(); // a view of the caller's variant, which the caller clears
            Marshal.PtrToStructure(propvar, pv);
            var value = pv.Value;
            var items = value is Array array ? array.Cast<object>() : new[] { value };
            return string.Join("; ", items.Select(item => string.Format(CultureInfo.CurrentCulture, "{0}", item)));
        }
    }
}
