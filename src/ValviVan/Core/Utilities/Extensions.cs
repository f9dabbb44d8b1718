/*
 * Extension helpers for exceptions, hexadecimal formatting, Windows shell item ID lists,
 * data-object formats and property dictionaries. The exception helpers walk inner and aggregate
 * chains. They either flatten the messages into one string, leaving out TargetInvocationException
 * wrappers, or yield every exception in the chain. The shell helpers copy managed ID lists into
 * COM task memory, hand the pointers to a callback and free them afterward, or forward to
 * WindowsShell.View and ShellDataObject. The data-object helpers turn format names or numbers into
 * clipboard format ids and text into bytes before storing them through
 * IDataObjectFormats.SetFormat. The property-store helpers read a dictionary and fall back to a
 * default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

#pragma warning disable CS1591  // Missing XML comment for publicly visible type or member

namespace ValviVan.Core.Utilities
{
    public static class Extensions
    {
        #region exceptions

        public static string GetAllMessages(this Exception exception)
        {
            // Separates each message with the platform newline, so an outer message and its inner
            // message come out on separate lines.
            return exception.GetAllMessages(Environment.NewLine);
        }

        public static string GetAllMessages(this Exception exception, string separator)
        {
            // A null exception yields null rather than an empty string.
            if (exception == null)
            {
                return null;
            }

            var sb = new StringBuilder();
            AppendMessages(sb, exception, separator);
            // Collapses doubled periods left in the joined text, so "Load failed.." becomes "Load
            // failed.". Because this is a single left-to-right pass, a run of three periods
            // becomes two.
            return sb.ToString().Replace("..", ".");            
        }

        /// <summary>
        /// Appends messages depth-first. An aggregate contributes only its inner exceptions, each
        /// walked in order. Any other exception contributes its own message, followed by its
        /// InnerException chain.
        /// </summary>
        private static void AppendMessages(StringBuilder sb, Exception e, string separator)
        {
            if (e == null)
            {
                return;
            }

            if (e is AggregateException ae)
            {
                foreach (var i in ae.InnerExceptions)
                {
                    AppendMessages(sb, i, separator);
                }
                // Returning here keeps the aggregate's own Message and its InnerException property
                // out of the text; only the InnerExceptions list is used.
                return;
            }

            // TargetInvocationException wrappers add no message of their own, but the walk still
            // descends into their inner exception.
            if (!(e is TargetInvocationException))
            {
                // The separator goes only between messages and never before the first one; a null
                // separator joins the messages directly.
                if (sb.Length > 0 && separator != null)
                {
                    sb.Append(separator);
                }
                sb.Append(e.Message);
            }

            AppendMessages(sb, e.InnerException, separator);
        }

        /// <summary>
        /// Unwraps nested TargetInvocationException layers recursively. It stops at a wrapper with
        /// no inner exception or at any other exception type, and a null input comes back as null.
        /// </summary>
        public static Exception GetInterestingException(this Exception exception)
        {
            if (exception is TargetInvocationException tie && tie.InnerException != null)
            {
                return GetInterestingException(tie.InnerException);
            }

            return exception;
        }

        public static string GetInterestingExceptionMessage(this Exception exception)
        {
            // The null-conditional operator makes a null exception give a null message.
            return exception.GetInterestingException()?.Message;
        }

        /// <summary>
        /// Lazily yields the exception itself first, then descends: an aggregate through every
        /// entry of InnerExceptions, any other exception through its InnerException. Unlike the
        /// message helpers, this includes TargetInvocationException wrappers.
        /// </summary>
        public static IEnumerable<Exception> EnumerateAllExceptions(this Exception exception)
        {
            if (exception == null)
            {
                yield break;
            }

            yield return exception;
            // For an aggregate only InnerExceptions is followed, so its InnerException property is
            // not walked separately.
            if (exception is AggregateException ae)
            {
                foreach (var i in ae.InnerExceptions)
                {
                    foreach (Exception ii in EnumerateAllExceptions(i))
                    {
                        yield return ii;
                    }
                }
            }
            else if (exception.InnerException != null)
            {
                foreach (var i in EnumerateAllExceptions(exception.InnerException))
                {
                    yield return i;
                }
            }
        }

        #endregion exceptions

        #region basic types

        /// <summary>
        /// Picks the 64-bit or 32-bit overload from the process pointer size, giving 16 or 8 hex
        /// digits.
        /// </summary>
        public static string ToHex(this IntPtr ptr)
        {
            return IntPtr.Size == 8 ? ToHex(ptr.ToInt64()) : ToHex(ptr.ToInt32());
        }

        /// <summary>
        /// X1 sets only a minimum of one digit: 10 gives "0xA" and -1 gives "0xFF", its
        /// two's-complement byte.
        /// </summary>
        public static string ToHex(this sbyte i)
        {
            return "0x" + i.ToString("X1");
        }

        /// <summary>
        /// Null input gives null; otherwise the non-nullable overload formats the value.
        /// </summary>
        public static string ToHex(this sbyte? i)
        {
            return i?.ToHex();
        }

        public static string ToHex(this byte i)
        {
            return "0x" + i.ToString("X1");
        }

        public static string ToHex(this byte? i)
        {
            return i?.ToHex();
        }

        /// <summary>
        /// Padded to eight digits: 255 gives "0x000000FF" and -1 gives "0xFFFFFFFF".
        /// </summary>
        public static string ToHex(this int i)
        {
            return "0x" + i.ToString("X8");
        }

        public static string ToHex(this int? i)
        {
            return i?.ToHex();
        }

        public static string ToHex(this uint i)
        {
            return "0x" + i.ToString("X8");
        }

        public static string ToHex(this uint? i)
        {
            return i?.ToHex();
        }

        /// <summary>
        /// Padded to sixteen digits, matching the form used for 64-bit pointers.
        /// </summary>
        public static string ToHex(this long i)
        {
            return "0x" + i.ToString("X16");
        }

        public static string ToHex(this long? i)
        {
            return i?.ToHex();
        }

        public static string ToHex(this ulong i)
        {
            return "0x" + i.ToString("X16");
        }

        public static string ToHex(this ulong? i)
        {
            return i?.ToHex();
        }

        /// <summary>
        /// Padded to four digits: 4096 gives "0x1000".
        /// </summary>
        public static string ToHex(this short i)
        {
            return "0x" + i.ToString("X4");
        }

        public static string ToHex(this short? i)
        {
            return i?.ToHex();
        }

        public static string ToHex(this ushort i)
        {
            return "0x" + i.ToString("X4");
        }

        public static string ToHex(this ushort? i)
        {
            return i?.ToHex();
        }
        #endregion basic types

        /// <summary>
        /// Only a result equal to true counts; any other result from IsWindowsExplorer yields
        /// false.
        /// </summary>
        public static bool IsExplorer(this System.Diagnostics.Process process)
        {
            return WindowsUtilities.IsWindowsExplorer(process) == true;
        }

        #region shell data object

        /// <summary>
        /// Forwards to ShellDataObject so a sequence of ID-list holders can build a data object
        /// fluently; inner and throwOnError pass through unchanged.
        /// </summary>
        public static object CreateShellDataObject(this IEnumerable<IWithIdList> idLists, System.Runtime.InteropServices.ComTypes.IDataObject inner = null, bool throwOnError = true)
        {
            return ShellDataObject.CreateShellDataObject(idLists, inner, throwOnError);
        }

        #endregion shell data object

        #region shell helpers

        public static int OpenView(this IWithIdList idList, WindowsShell.OFASI options = WindowsShell.OFASI.OFASI_NONE, bool throwOnError = true)
        {
            return WindowsShell.View.Open(idList, options, throwOnError);
        }

        public static int OpenView(this IntPtr pidl, WindowsShell.OFASI options = WindowsShell.OFASI.OFASI_NONE, bool throwOnError = true)
        {
            return WindowsShell.View.Open(pidl, options, throwOnError);
        }

        public static int OpenViewAndSelect(this IEnumerable<IntPtr> children, WindowsShell.OFASI options = WindowsShell.OFASI.OFASI_NONE, bool throwOnError = true)
        {
            return WindowsShell.View.OpenAndSelect(children, options, throwOnError);
        }

        public static int OpenViewAndSelect(this IEnumerable<IWithIdList> children, WindowsShell.OFASI options = WindowsShell.OFASI.OFASI_NONE, bool throwOnError = true)
        {
            return WindowsShell.View.OpenAndSelect(children, options, throwOnError);
        }

        /// <summary>
        /// Lends the callback a COM task memory copy of the ID list, freed right after the callback
        /// returns or throws, so the callback must not keep the pointer.
        /// </summary>
        public static void WithPointer(this IWithIdList idList, Action<IntPtr> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // A missing holder or list is passed as IntPtr.Zero, and nothing is allocated or
            // freed.
            if (idList == null || idList.IdList == null)
            {
                action(IntPtr.Zero);
                return;
            }

            IntPtr pidl = idList.IdList.CopyToPointer();
            try
            {
                action(pidl);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        /// <summary>
        /// Uses the same lending pattern as the Action overload and returns the callback's result.
        /// </summary>
        public static T WithPointer<T>(this IWithIdList idList, Func<IntPtr, T> func)
        {
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            if (idList == null || idList.IdList == null)
            {
                return func(IntPtr.Zero);
            }

            IntPtr pidl = idList.IdList.CopyToPointer();
            try
            {
                return func(pidl);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        /// <summary>
        /// Checks whether every list starts under the same first-level item. Each list's first
        /// ShellItemId is wrapped as a one-element list, and an empty list stands for the desktop.
        /// Lists starting A/x and A/y give A, while A/x and B/y give null. An empty sequence also
        /// gives null.
        /// </summary>
        public static ShellItemIdList GetCommonRoot(this IEnumerable<IWithIdList> idLists)
        {
            if (idLists == null)
            {
                throw new ArgumentNullException(nameof(idLists));
            }

            ShellItemIdList commonRoot = null;
            bool hasNonDesktopParent = false;
            foreach (IWithIdList idList in idLists)
            {
                if (idList == null || idList.IdList == null)
                {
                    // A null entry cannot be compared, so the whole sequence is rejected.
                    throw new ArgumentException((string)null, nameof(idLists));
                }

                if (commonRoot == null)
                {
                    var root = idList.IdList.Any() ? new ShellItemIdList(new ShellItemId[] { idList.IdList.First() }) : null;
                    if (root != null)
                    {
                        commonRoot = root.Clone();
                    }
                    else
                    {
                        // The first list is empty, so the desktop becomes the root and later empty
                        // lists are accepted.
                        commonRoot = ShellItemIdList.Desktop;
                        hasNonDesktopParent = true;
                    }
                }
                else
                {
                    var otherRoot = idList.IdList.Any() ? new ShellItemIdList(new ShellItemId[] { idList.IdList.First() }) : null;
                    if (otherRoot != null)
                    {
                        // Uses the != operator of ShellItemIdList; the first mismatch ends the
                        // scan with null.
                        if (otherRoot != commonRoot)
                        {
                            return null;
                        }
                    }
                    else if (!hasNonDesktopParent)
                    {
                        // An empty list after a non-desktop root means the roots are mixed, so the
                        // result is null.
                        return null;
                    }
                }
            }

            return commonRoot;
        }

        /// <summary>
        /// Works like GetCommonRoot but compares each list's Parent, with a null Parent mapping to
        /// the desktop. Items a/b/x and a/b/y give a/b, while a/x and b/y give null. An empty
        /// sequence gives null.
        /// </summary>
        public static ShellItemIdList GetCommonParent(this IEnumerable<IWithIdList> idLists)
        {
            if (idLists == null)
            {
                throw new ArgumentNullException(nameof(idLists));
            }

            ShellItemIdList commonParent = null;
            bool hasNonDesktopParent = false;
            foreach (IWithIdList idList in idLists)
            {
                if (idList == null || idList.IdList == null)
                {
                    throw new ArgumentException((string)null, nameof(idLists));
                }

                if (commonParent == null)
                {
                    var parent = idList.IdList.Parent;
                    if (parent != null)
                    {
                        commonParent = parent.Clone();
                    }
                    else
                    {
                        commonParent = ShellItemIdList.Desktop;
                        hasNonDesktopParent = true;
                    }
                }
                else
                {
                    var otherParent = idList.IdList.Parent;
                    if (otherParent != null)
                    {
                        if (otherParent != commonParent)
                        {
                            // Any differing parent ends the scan with null.
                            return null;
                        }
                    }
                    else if (!hasNonDesktopParent)
                    {
                        // A null parent after a real one means the items sit at different levels,
                        // so the result is null.
                        return null;
                    }
                }
            }

            return commonParent;
        }

        /// <summary>
        /// Copies each list into COM task memory and lends all the pointers to the callback at
        /// once. The finally block frees them even when copying a later item or the callback
        /// throws.
        /// </summary>
        public static void WithPointers(this IEnumerable<IWithIdList> idLists, Action<IReadOnlyList<IntPtr>> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            List<IntPtr> pidls = new List<IntPtr>();
            try
            {
                // A null sequence gives the callback an empty list.
                if (idLists != null)
                {
                    foreach (IWithIdList idList in idLists)
                    {
                        if (idList == null || idList.IdList == null)
                        {
                            // Null entries become IntPtr.Zero, so positions in the pointer list
                            // still match positions in the input.
                            pidls.Add(IntPtr.Zero);
                        }
                        else
                        {
                            pidls.Add(idList.IdList.CopyToPointer());
                        }
                    }
                }

                action(pidls.AsReadOnly());
            }
            finally
            {
                // Zero entries were never allocated, so only non-zero pointers are freed.
                foreach (IntPtr pidl in pidls)
                {
                    if (pidl != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(pidl);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the Action overload, but returns the callback's result after every pointer is
        /// freed.
        /// </summary>
        public static T WithPointers<T>(this IEnumerable<IWithIdList> idLists, Func<IReadOnlyList<IntPtr>, T> func)
        {
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            List<IntPtr> pidls = new List<IntPtr>();
            try
            {
                if (idLists != null)
                {
                    foreach (IWithIdList idList in idLists)
                    {
                        if (idList == null || idList.IdList == null)
                        {
                            pidls.Add(IntPtr.Zero);
                        }
                        else
                        {
                            pidls.Add(idList.IdList.CopyToPointer());
                        }
                    }
                }

                return func(pidls.AsReadOnly());
            }
            finally
            {
                foreach (IntPtr pidl in pidls)
                {
                    if (pidl != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(pidl);
                    }
                }
            }
        }
        #endregion shell helpers

        #region shell data object formats

        public static void AddFormat(this IDataObjectFormats formats, string format, byte[] data)
        {
            if (formats == null)
            {
                throw new ArgumentNullException(nameof(formats));
            }

            if (format == null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            int cf;
            // A numeric name such as "15" is used directly as the format id; any other name is
            // registered through ShellDataObjectFormat.RegisterClipboardFormat to obtain its id.
            if (!int.TryParse(format, out cf))
            {
                cf = ShellDataObjectFormat.RegisterClipboardFormat(format);
            }

            AddFormat(formats, cf, data);
        }

        public static void AddFormat(this IDataObjectFormats formats, int format, byte[] data)
        {
            if (formats == null)
            {
                throw new ArgumentNullException(nameof(formats));
            }

            formats.SetFormat(format, data);
        }

        /// <summary>
        /// Resolves the name the same way as the byte overload, then lets the int overload encode
        /// the text.
        /// </summary>
        public static void AddFormat(this IDataObjectFormats formats, string format, string text, Encoding encoding = null)
        {
            if (formats == null)
            {
                throw new ArgumentNullException(nameof(formats));
            }

            if (format == null)
            {
                throw new ArgumentNullException(nameof(format));
            }

            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            int cf;
            if (!int.TryParse(format, out cf))
            {
                cf = ShellDataObjectFormat.RegisterClipboardFormat(format);
            }

            AddFormat(formats, cf, text, encoding);
        }

        public static void AddFormat(this IDataObjectFormats formats, int format, string text, Encoding encoding = null)
        {
            if (formats == null)
            {
                throw new ArgumentNullException(nameof(formats));
            }

            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            // Without an encoding the text becomes UTF-16 little-endian bytes; GetBytes adds no
            // terminating null character.
            encoding = encoding ?? Encoding.Unicode;
            byte[] textData = encoding.GetBytes(text);
            AddFormat(formats, format, textData);
        }

        #endregion shell data object formats

        #region shell data object complex formats

        public static void AddCF_HDROP(this IDataObjectFormats formats, IEnumerable<string> strings, WindowsShell.POINT? point = null, bool pointInNonClientArea = false)
        {
            if (formats == null)
            {
                throw new ArgumentNullException(nameof(formats));
            }

            // Builds the file-drop payload; a null result means nothing is added.
            byte[] data = ShellDataObjectFormat.BuildCF_HDROPAsByteArray(strings, point, pointInNonClientArea);
            if (data == null)
            {
                return;
            }

            // 15 is the standard CF_HDROP clipboard format id, so no registration is needed.
            AddFormat(formats, 15, data);
        }

        public static void AddCFSTR_SHELLIDLIST(this IDataObjectFormats formats, IEnumerable<IWithIdList> idLists)
        {
            if (formats == null)
            {
                throw new ArgumentNullException(nameof(formats));
            }

            byte[] data = ShellDataObjectFormat.BuildCFSTR_SHELLIDLISTAsByteArray(idLists);
            if (data == null)
            {
                return;
            }

            // Passed as a name, so the string overload registers it to get its format id.
            AddFormat(formats, "Shell IDList Array", data);
        }

        #endregion shell data object formats

        #region property store

        /// <summary>
        /// A null dictionary or a missing key returns defaultValue. A found value goes through
        /// Conversions.ChangeType, which is also given defaultValue.
        /// </summary>
        public static T GetValue<T>(this IDictionary<WindowsPropertySystem.PropertyKey, object> dictionary, WindowsPropertySystem.PropertyKey key, T defaultValue = default(T))
        {
            if (dictionary == null)
            {
                return defaultValue;
            }

            if (!dictionary.TryGetValue(key, out var obj))
            {
                return defaultValue;
            }

            return Conversions.ChangeType<T>(obj, defaultValue);
        }

        /// <summary>
        /// Returns the stored object unconverted, or defaultValue when the dictionary is null or
        /// lacks the key.
        /// </summary>
        public static object GetValue(this IDictionary<WindowsPropertySystem.PropertyKey, object> dictionary, WindowsPropertySystem.PropertyKey key, object defaultValue = null)
        {
            if (dictionary == null)
            {
                return defaultValue;
            }

            if (dictionary.TryGetValue(key, out var obj))
            {
                return obj;
            }

            return defaultValue;
        }
        #endregion property store
    }
}
