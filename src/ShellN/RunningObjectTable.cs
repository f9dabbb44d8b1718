/*
 * Reads the COM running object table through a PreserveSig declaration of its interface, so each
 * call returns an HRESULT. The throwOnError flag either turns a failed HRESULT into an exception
 * or lets it through as a null result. GetObject looks up one object by an item moniker built from
 * a delimiter and an item name. Enumerate collects every registered moniker up front, and
 * EnumerateValviVanPublicObjects lazily turns their display names into PublicObject instances,
 * skipping names that do not parse. GetPublicObject takes the first of those whose folder and
 * process IDs match, ignoring the postfix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using ValviVan.Core;
using ValviVan.Core.Utilities;
using ValviVan.Core.WindowsShell;

namespace ShellN
{
    /// <summary>
    /// Allow to get public references to objects registered in the COM
    /// running object table.
    /// </summary>
    internal static class RunningObjectTable
    {
        /// <summary>
        /// With throwOnError false, a null moniker or table ends the lookup with null. The object
        /// found is returned without a cast.
        /// </summary>
        public static object GetObject(string itemName, string delimiter = "!", bool throwOnError = true)
        {
            CreateItemMoniker(delimiter, itemName, out var moniker).ThrowOnError(throwOnError);
            if (moniker == null) return null;

            GetRunningObjectTable(0, out var runningObjectTable).ThrowOnError(throwOnError);
            if (runningObjectTable == null) return null;

            runningObjectTable.GetObject(moniker, out object obj).ThrowOnError(throwOnError);

            return obj;
        }

        /// <summary>
        /// Get the registered <see cref="PublicObject"/> with the specified
        /// folder ID and process ID.
        /// </summary>
        /// <param name="folderId">The folder ID.</param>
        /// <param name="processId">The process ID.</param>
        /// <param name="throwOnError">true to throw an exception on error;
        /// false to return null on error.</param>
        /// <returns>The <see cref="PublicObject"/>, or null if it was not
        /// found.</returns>
        public static PublicObject GetPublicObject(Guid folderId, int processId, bool throwOnError = true)
            => EnumerateValviVanPublicObjects(throwOnError)
                .FirstOrDefault(p => p.ProcessId == processId && p.FolderId == folderId);

        /// <summary>
        /// Enumerate all <see cref="PublicObject"/>s registered in the COM
        /// running object table.
        /// </summary>
        /// <param name="throwOnError">true to throw an exception on error;
        /// false to skip entries that fail.</param>
        /// <returns>The <see cref="PublicObject"/> collection.</returns>
        public static IEnumerable<PublicObject> EnumerateValviVanPublicObjects(
            bool throwOnError = true)
        {
            // One bind context is created and reused for every display name; if it cannot be made,
            // the sequence is empty. As an iterator, none of this runs until the caller starts
            // enumerating.
            var ctx = ShellUtilities.CreateBindCtx(null, throwOnError);
            if (ctx == null) yield break;

            // Enumerate has already gathered all monikers, so stopping early, as FirstOrDefault
            // does, saves only the display-name work.
            foreach (var moniker in Enumerate(throwOnError))
            {
                string displayName;
                // The ComTypes IMoniker.GetDisplayName reports failure by throwing, so without
                // throwOnError the moniker is skipped inside a catch.
                if (throwOnError)
                {
                    moniker.GetDisplayName(ctx, null, out displayName);
                }
                else
                {
                    try
                    {
                        moniker.GetDisplayName(ctx, null, out displayName);
                    }
                    catch
                    {
                        continue;
                    }
                }

                // Entries whose display names fail the prefix or format checks come back null and
                // are filtered out here.
                var publicObject = PublicObject.FromDisplayName(displayName);
                if (publicObject != null) yield return publicObject;
            }
        }

        public static IReadOnlyList<IMoniker> Enumerate(bool throwOnError = true)
        {
            GetRunningObjectTable(0, out var runningObjectTable).ThrowOnError(throwOnError);
            if (runningObjectTable == null) return Array.Empty<IMoniker>();

            runningObjectTable.EnumRunning(out var monikerEnumerator).ThrowOnError(throwOnError);
            if (monikerEnumerator == null) return Array.Empty<IMoniker>();

            var result = new List<IMoniker>();
            // A one-slot buffer, so Next fetches a single moniker per call and the fetched-count
            // pointer can be passed as zero.
            var rgelt = new IMoniker[1];

            while (true)
            {
                // Next returns 0 only when it filled the slot. S_FALSE at the end, or any error,
                // stops the loop, so an error here is not thrown even with throwOnError.
                if (monikerEnumerator.Next(1, rgelt, IntPtr.Zero) != 0) break;

                var moniker = rgelt[0];
                // Null entries are skipped, so the result holds only usable monikers.
                if (moniker != null) result.Add(moniker);
            }

            // Wrapped read-only so callers cannot alter the collected list.
            return result.AsReadOnly();
        }

        /// <summary>
        /// Declared with PreserveSig methods so failures come back as HRESULT values for
        /// ThrowOnError instead of being thrown by interop.
        /// </summary>
        [Guid("00000010-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComImport]
        internal interface IRunningObjectTable
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            HRESULT Register(
                ROTFLAGS grfFlags,
                [MarshalAs(UnmanagedType.Interface)] object punkObject,
                IMoniker pmkObjectName, out int pdwRegister);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            HRESULT Revoke(int dwRegister);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            HRESULT IsRunning(IMoniker pmkObjectName);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            HRESULT GetObject(
                IMoniker pmkObjectName,
                [MarshalAs(UnmanagedType.Interface)] out object ppunkObject);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            HRESULT NoteChangeTime(int dwRegister, ref System.Runtime.InteropServices.ComTypes.FILETIME pfiletime);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            HRESULT GetTimeOfLastChange(IMoniker pmkObjectName, out System.Runtime.InteropServices.ComTypes.FILETIME pfiletime);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            HRESULT EnumRunning(out IEnumMoniker ppenumMoniker);
        }

        /// <summary>
        /// Callers pass 0 for the reserved argument.
        /// </summary>
        [DllImport("ole32")]
        private static extern HRESULT GetRunningObjectTable(
            int reserved,
            out IRunningObjectTable pprot);

        /// <summary>
        /// Unicode marshalling passes the delimiter and item name as wide strings.
        /// </summary>
        [DllImport("ole32", CharSet = CharSet.Unicode)]
        private static extern HRESULT CreateItemMoniker(
            string lpszDelim,
            string lpszItem,
            out IMoniker ppmk);
    }
}
