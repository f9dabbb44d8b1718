/*
 * Wraps Windows Shell, COM and Win32 calls in static helpers that turn paths, ID lists, shell
 * items, menus, icons, images, view-state bags, change notifications and bind contexts into
 * managed values. Most helpers follow one pattern: make the native call, pass its HRESULT through
 * ThrowOnError with the caller's throwOnError flag, test the code it returns, convert the native
 * result, and free any CoTaskMem buffer in a finally block. Paths and ShellItemIdList values are
 * first turned into PIDLs or IShellItem objects. The naming helpers move their work onto an STA
 * task when the current apartment is not STA or the list holds a known id. The _kinds cache is the
 * one collection filled at run time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using ValviVan.Core.Ipc;
using ValviVan.Core.WindowsPropertySystem;
using static ValviVan.Core.WindowsPropertySystem.PropertySystem;
using ValviVan.Core.WindowsShell;

namespace ValviVan.Core.Utilities
{
    /// <summary>
    /// Provides various Windows Shell utility methods.
    /// </summary>
    public static partial class ShellUtilities
    {
        #region Constants

        // https://msdn.microsoft.com/fr-fr/library/windows/desktop/ms679687.aspx
        public const int E_CANCELLED = unchecked((int)0x800704C7);
        /// <summary>
        /// These HRESULTs exceed Int32.MaxValue as unsigned hex, so each cast sits in unchecked;
        /// without it the constant conversion would not compile.
        /// </summary>
        public const int E_ALREADY_EXISTS = unchecked((int)0x800700B7);
        public const int E_FILE_NOT_FOUND = unchecked((int)0x80070002);
        public const int E_PATH_NOT_FOUND = unchecked((int)0x80070003);
        public const int E_ACCESSDENIED = unchecked((int)0x80070005);
        public const int STG_E_ACCESSDENIED = unchecked((int)0x80030005);
        public const int E_OUTOFMEMORY = unchecked((int)0x8007000E);
        public const int ERROR_MORE_DATA = unchecked((int)0x800700EA);
        public const int ERROR_RETRY = unchecked((int)0x800704D5);
        public const int E_NOTFOUND = unchecked((int)0x80070490);
        public const int E_NOINTERFACE = unchecked((int)0x80004002);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int ERROR_NOT_SUPPORTED = unchecked((int)0x80070032);
        public const int E_PENDING = unchecked((int)0x8000000A);
        /// <summary>
        /// S_FALSE is a success code. Helpers here that test hr &lt; 0 let it through, while those
        /// that test hr != 0 treat it like a failure.
        /// </summary>
        public const int S_FALSE = 0x00000001;
        public const int S_OK = 0x00000000;

        /// <summary>
        /// Verb kinds for IContextMenu.GetCommandString. GetCommandString below asks for the
        /// Unicode verb first and falls back to the ANSI one.
        /// </summary>
        internal const int GCS_VERBW = 0x00000004;
        internal const int GCS_VERBA = 0x00000000;

        /// <summary>
        /// Bind handler ids passed to BindToHandler to pick the handler object an item should
        /// return. BHID_EnumItems gives a child enumerator, BHID_SFUIObject the IExtractIconW used
        /// for icon locations, and BHID_DataObject the IDataObject built from an item array.
        /// </summary>
        internal static readonly Guid BHID_PropertyStore = new Guid("0384e1a4-1523-439c-a4c8-ab911052f586");
        internal static readonly Guid BHID_SFUIObject = new Guid("3981e225-f559-11d3-8e3a-00c04f6837d5");
        internal static readonly Guid BHID_EnumItems = new Guid("94f60519-2850-4924-aa5a-d15e84868039");
        internal static readonly Guid BHID_DataObject = new Guid("b8c0bd9f-ed24-455c-83e6-d5390c4fe8c4");
        internal static readonly Guid BHID_AssociationArray = new Guid("bea9ef17-82f1-4f60-9284-4f8db75c3be9");

        /// <summary>
        /// Class id OpenPropertySheet passes to SHOpenPropSheet when the caller gives no default
        /// CLSID.
        /// </summary>
        internal static readonly Guid CLSID_ShellFileDefExt = new Guid("21b22460-3aea-1069-a2dc-08002b30309d");

        public static Guid IID_IUnknown = new Guid("00000000-0000-0000-c000-000000000046");
        public static Guid IID_IDispatch = new Guid("00020400-0000-0000-c000-000000000046");
        public static Guid IID_IInspectable = new Guid("af86e2e0-b12d-4c6a-9c5a-d7aa65101e90");

        #endregion

        #region Ole32

        /// <summary>
        /// Returns the HRESULT instead of throwing; CreateInstance decides whether a negative code
        /// becomes an exception.
        /// </summary>
        [DllImport("ole32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern Int32 CoCreateInstance(
          [In][MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
          [In][MarshalAs(UnmanagedType.IUnknown)] Object pUnkOuter,
          [In] CLSCTX dwClsContext,
          [In][MarshalAs(UnmanagedType.LPStruct)] Guid riid,
          [Out][MarshalAs(UnmanagedType.IUnknown)] out Object obj
        );

        /// <summary>
        /// Reached through the public single-argument CoAllowSetForegroundWindow overload, which
        /// fills the reserved pointer with zero.
        /// </summary>
        [DllImport("ole32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern Int32 CoAllowSetForegroundWindow(
            [In][MarshalAs(UnmanagedType.IUnknown)] Object pUnk,
            [In] IntPtr lpvReserved
        );

        /// <summary>
        /// Reached through the parameterless OleInitialize overload, which passes zero for the
        /// reserved argument.
        /// </summary>
        [DllImport("ole32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern Int32 OleInitialize(
            IntPtr pvReserved
        );

        #endregion

        #region Shlwapi

        /// <summary>
        /// Plain case-insensitive comparison, used by ShellStringCompare when NoStrCmpLogical
        /// reports that logical sorting is turned off.
        /// </summary>
        [DllImport("shlwapi", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern Int32 StrCmpIW(
            String string1,
            String string2
        );

        /// <summary>
        /// Compares runs of digits by numeric value, so "file2" sorts before "file10".
        /// </summary>
        [DllImport("shlwapi", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern int StrCmpLogicalW(
            [MarshalAs(UnmanagedType.LPWStr)] String string1,
            [MarshalAs(UnmanagedType.LPWStr)] String string2
        );

        /// <summary>
        /// A nonzero result means the queried shell restriction is in force; NoStrCmpLogical relies
        /// on that.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern int SHRestricted(
            int handle
        );

        /// <summary>
        /// Frees icon handles, such as those returned by GetIconHandle,
        /// GetIconHandleFromSystemImageList and ExtractIcon, which hand ownership to their caller.
        /// </summary>
        [DllImport("user32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        public static extern bool DestroyIcon(IntPtr handle);

        #endregion

        #region Shell32

        /// <summary>
        /// The key array and its count must agree, so OpenPropertySheet passes null with a count of
        /// zero when there are no registry keys.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern Boolean SHOpenPropSheet(
            [MarshalAs(UnmanagedType.LPWStr)] String pszCaption,
            IntPtr[] ahkeys,
            Int32 ckeys,
            [In][MarshalAs(UnmanagedType.LPStruct)] Guid pclsidDefault,
            [MarshalAs(UnmanagedType.Interface)] IDataObject pdtobj,
            ShellN.IShellBrowser psb,
            [MarshalAs(UnmanagedType.LPWStr)] String pStartPage
        );

        #endregion

        #region Shlwapi

        /// <summary>
        /// ppszType is a raw pointer so one GetPerceivedType overload can pass zero to skip the
        /// type string and another can pass a cell that receives a pointer to it.
        /// </summary>
        [DllImport("shlwapi", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern Int32 AssocGetPerceivedType(
            [MarshalAs(UnmanagedType.LPWStr)] String pszExt,
            out PERCEIVED ptype,
            out PERCEIVEDFLAG pflag,
            IntPtr ppszType
        );

        #endregion

        #region Shell32

        /// <summary>
        /// Three marshalling shapes of one entry point: raw pointers, byte arrays holding whole ID
        /// lists, and Unicode path strings. Each ChangeNotify overload picks the shape that matches
        /// its arguments and the SHCNF type flag it sets.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern void SHChangeNotify(
            SHCNE wEventId,
            SHCNF uFlags,
            IntPtr dwItem1,
            IntPtr dwItem2
        );

        /// <summary>
        /// Duplicates a PIDL into newly allocated memory that the receiver must free.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        internal static extern IntPtr ILClone(
            IntPtr pidl
        );

        /// <summary>
        /// Used when the items come as ShellItemIdList.Data byte arrays; a null array reaches the
        /// native side as a null pointer.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern void SHChangeNotify(
            SHCNE wEventId,
            SHCNF uFlags,
            Byte[] dwItem1,
            Byte[] dwItem2
        );

        /// <summary>
        /// Matches the SHCNF_PATHW flag that the string ChangeNotify overloads add, so the shell
        /// reads these arguments as Unicode paths.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern void SHChangeNotify(
            SHCNE wEventId,
            SHCNF uFlags,
            [MarshalAs(UnmanagedType.LPWStr)] String dwItem1,
            [MarshalAs(UnmanagedType.LPWStr)] String dwItem2
        );

        #endregion

        #region Shlwapi

        /// <summary>
        /// The bag comes back through an out interface; callers here test either the bag for null
        /// or the HRESULT.
        /// </summary>
        [DllImport("shlwapi", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern ShellN.HRESULT SHGetViewStatePropertyBag(
            IntPtr pidl,
            [In][MarshalAs(UnmanagedType.LPWStr)] String pszBagName,
            SHGVSPB dwFlags,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            out ValviVan.Core.WindowsPropertySystem.PropertySystem.IPropertyBag bag
        );

        /// <summary>
        /// Bound by ordinal rather than by name, so the EntryPoint value must match the export in
        /// shlwapi.
        /// </summary>
        [DllImport("shlwapi", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false, EntryPoint = "#616")]
        private static extern ShellN.HRESULT SHClearViewStatePropertyBag(
        IntPtr pidl,
        [MarshalAs(UnmanagedType.LPWStr)] String pszBagName
        );

        #endregion

        #region Shlwapi

        /// <summary>
        /// The name is allocated with CoTaskMem; GetNameDangerous frees it after turning it into a
        /// string.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern ShellN.HRESULT SHGetNameFromIDList(
            IntPtr pidl,
            SIGDN sigdnName,
            out IntPtr ppszName
        );

        /// <summary>
        /// The optional bind context lets the shell parse a name that need not exist;
        /// GetImageForExtension and TryGetIconLocation pass contexts built by CreateBindCtx.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        internal static extern ShellN.HRESULT SHCreateItemFromParsingName(
          [In][MarshalAs(UnmanagedType.LPWStr)] String path,
          [In][MarshalAs(UnmanagedType.Interface)] IBindCtx pbc,
          [In][MarshalAs(UnmanagedType.LPStruct)] Guid riid,
          [Out][MarshalAs(UnmanagedType.Interface)] out IShellItem ppv
        );

        /// <summary>
        /// Two marshalling shapes: a native PIDL pointer, or a byte array from
        /// ShellItemIdList.Data.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        internal static extern ShellN.HRESULT SHCreateItemFromIDList(
          [In] IntPtr pidl,
          [In][MarshalAs(UnmanagedType.LPStruct)] Guid riid,
          [Out][MarshalAs(UnmanagedType.Interface)] out IShellItem ppv
        );

        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        internal static extern ShellN.HRESULT SHCreateItemFromIDList(
          [In] Byte[] pidl,
          [In][MarshalAs(UnmanagedType.LPStruct)] Guid riid,
          [Out][MarshalAs(UnmanagedType.Interface)] out IShellItem ppv
        );

        /// <summary>
        /// The buffer size is passed separately; LoadIndirectString passes the builder's capacity.
        /// </summary>
        [DllImport("shlwapi", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        internal static extern ShellN.HRESULT SHLoadIndirectString(
            [MarshalAs(UnmanagedType.LPWStr)] String pszSource,
            StringBuilder pszOutBuf,
            Int32 cchOutBuf,
            IntPtr ppvReserved
        );

        /// <summary>
        /// The returned PIDL is allocated for the caller, which is why GetIdList frees it once the
        /// managed list is built.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        internal static extern ShellN.HRESULT SHParseDisplayName(
            String pszName,
            IBindCtx pbc,
            out IntPtr ppidl,
            SFGAO sfgaoIn,
            out SFGAO psfgaoOut
        );

        /// <summary>
        /// The PIDL comes back in CoTaskMem; GetFolderLocation turns it into a ShellItemIdList and
        /// frees it.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern ShellN.HRESULT SHGetFolderLocation(
            IntPtr hwnd,
            CSIDL csidl,
            IntPtr hToken,
            Int32 dwReserved,
            out IntPtr ppidl
        );

        /// <summary>
        /// The array length is taken from cidl, the first argument, so cidl must equal the array's
        /// length.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        internal static extern ShellN.HRESULT SHCreateShellItemArrayFromIDLists(
            Int32 cidl,
            [In][MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt, SizeParamIndex = 0)] IntPtr[] rgpidl,
            out ShellN.IShellItemArray array
        );

        /// <summary>
        /// Writes a short size text into the buffer, with the unit chosen from the magnitude.
        /// </summary>
        [DllImport("shlwapi", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern Int64 StrFormatByteSizeW(
            Int64 qdw,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszBuf,
            Int32 cchBuf
        );

        #endregion

        #region User32

        /// <summary>
        /// Menus created here are destroyed with DestroyMenu in the finally blocks of the
        /// ExtractMenu and ExtractNewMenu methods.
        /// </summary>
        [DllImport("user32", SetLastError = true, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        internal static extern IntPtr CreateMenu();

        [DllImport("user32", SetLastError = true, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        internal static extern IntPtr CreatePopupMenu();

        [DllImport("user32", SetLastError = true, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        internal static extern Int32 TrackPopupMenu(
            IntPtr hMenu,
            TPM uFlags,
            Int32 x,
            Int32 y,
            Int32 nReserved,
            IntPtr hWnd,
            IntPtr prcRect
        );

        [DllImport("user32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        internal static extern bool DestroyMenu(
          IntPtr hMenu
        );

        /// <summary>
        /// Returns -1 on failure, in which case the extraction loops below run no iterations.
        /// </summary>
        [DllImport("user32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        internal static extern Int32 GetMenuItemCount(
            IntPtr hMenu
        );

        /// <summary>
        /// Returns zero when the item at that position opens no submenu.
        /// </summary>
        [DllImport("user32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        internal static extern IntPtr GetSubMenu(
            IntPtr hMenu,
            Int32 nPos
        );

        /// <summary>
        /// SetLastError is on so a failure can be reported through Marshal.GetLastWin32Error in a
        /// Win32Exception.
        /// </summary>
        [DllImport("user32", SetLastError = true, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        internal static extern Boolean GetMenuItemInfo(
            IntPtr hMenu,
            Int32 uItem,
            [MarshalAs(UnmanagedType.Bool)] Boolean fByPosition,
            ref ShellN.MENUITEMINFO pmii
        );

        #endregion

        #region Shlwapi

        /// <summary>
        /// Splits a "file,index" string in the buffer it is given and returns the index part; see
        /// ParseIconLocationPath.
        /// </summary>
        [DllImport("shlwapi", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern Int32 PathParseIconLocation(
            [MarshalAs(UnmanagedType.LPWStr)] String pszIconFile
        );

        #endregion

        #region Shell32

        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern Int32 AssocCreateForClasses(
            [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ASSOCIATIONELEMENT[] rgClasses,
            Int32 cClasses,
            [In][MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IQueryAssociations ppv
        );

        /// <summary>
        /// With SHGFI_USEFILEATTRIBUTES the path is judged by name only and the given attributes
        /// stand in for the file's own, so the file need not exist. A zero return marks failure for
        /// the icon requests made here.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        internal static extern IntPtr SHGetFileInfo(
            String pszPath,
            FileAttributes dwFileAttributes,
            ref ShellN.SHFILEINFO psfi,
            Int32 cbSizeFileInfo,
            ShellN.SHGFI uFlags
        );

        #endregion

        #region Ole32

        /// <summary>
        /// Gives the context object of the calling thread's apartment; GetApartmentState asks it
        /// for IComThreadingInfo.
        /// </summary>
        [DllImport("ole32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern Int32 CoGetObjectContext(
            [In][MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [Out][MarshalAs(UnmanagedType.IUnknown)] out Object unk
        );

        /// <summary>
        /// The first argument is reserved and must be zero.
        /// </summary>
        [DllImport("ole32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern ShellN.HRESULT CreateBindCtx(
            Int32 reserved,
            out IBindCtx ppbc
        );

        /// <summary>
        /// With no initial buffer and size zero it creates an empty memory stream, or returns null
        /// on failure, which CreateMemoryStream tests.
        /// </summary>
        [DllImport("shlwapi", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern System.Runtime.InteropServices.ComTypes.IStream SHCreateMemStream(
            IntPtr pInit,
            Int32 cbInit
        );

        #endregion

        #region Shell32

        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern Int32 ILGetSize(
            IntPtr pidl
        );

        /// <summary>
        /// Returns zero on failure, otherwise the registration id that ChangeNotifyDeregister
        /// takes.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern UInt32 SHChangeNotifyRegister(
            IntPtr hwnd,
            SHCNRF fSources,
            SHCNE fEvents,
            Int32 wMsg,
            Int32 cEntries,
            [In][MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] SHChangeNotifyEntry[] pshcne
        );

        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern Boolean SHChangeNotifyDeregister(
            UInt32 ulID
        );

        /// <summary>
        /// Used with SHCNRF_NewDelivery: the handle and process id from a posted message give the
        /// event and its two PIDLs, which stay valid until the lock is released.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern IntPtr SHChangeNotification_Lock(
            IntPtr hChange,
            Int32 dwProcId,
            out IntPtr pppidl,
            out SHCNE plEvent
        );

        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, BestFitMapping = false)]
        private static extern Boolean SHChangeNotification_Unlock(
            IntPtr hLock
        );

        /// <summary>
        /// Only the large icon is requested; the zero small-icon pointer tells the function to skip
        /// the small one.
        /// </summary>
        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern ShellN.HRESULT SHDefExtractIcon(
            [MarshalAs(UnmanagedType.LPWStr)] String pszIconFile,
            Int32 iIndex,
            GILIN uFlags,
            out IntPtr phiconLarge,
            IntPtr phiconSmall,
            Int32 nIconSize
        );

        [DllImport("shell32", SetLastError = false, ThrowOnUnmappableChar = false, CharSet = CharSet.Unicode, BestFitMapping = false)]
        private static extern IntPtr ExtractIcon(
            IntPtr handle,
            [MarshalAs(UnmanagedType.LPWStr)] String pszExeFileName,
            Int32 index
        );

        #endregion

        /// <summary>
        /// Per-extension cache of kind names from the KindMap registry key, compared
        /// case-insensitively so ".JPG" and ".jpg" share one entry. Once a list is stored for an
        /// extension, later calls return that list.
        /// </summary>
        private static readonly ConcurrentDictionary<String, List<String>> _kinds =
            new ConcurrentDictionary<String, List<String>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Asks COM for the interface whose IID is typeof(T).GUID, so T must be a COM interface
        /// type carrying a Guid attribute. With throwOnError false, a failed creation and a failed
        /// cast both end as default(T).
        /// </summary>
        public static T CreateInstance<T>(Guid clsid, CLSCTX context = CLSCTX.CLSCTX_ALL, Boolean throwOnError = true)
        {
            Object result = CreateInstance(clsid, typeof(T).GUID, context, throwOnError);

            if (result != null)
            {
                // When throwing is allowed, an InvalidCastException from the cast reaches the
                // caller.
                if (throwOnError)
                {
                    return (T)result;
                }

                try
                {
                    return (T)result;
                }
                catch
                {
                }
            }

            return default(T);
        }

        /// <summary>
        /// Returns null when creation fails and throwOnError is false, since the out object is then
        /// null.
        /// </summary>
        public static Object CreateInstance(Guid clsid, Guid iid, CLSCTX context = CLSCTX.CLSCTX_ALL, Boolean throwOnError = true)
        {
            Int32 hr = CoCreateInstance(clsid, null, context, iid, out Object result);

            // Only negative codes are failures here; S_FALSE and other success codes still return
            // the object.
            if (hr < 0 && throwOnError)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            return result;
        }

        /// <summary>
        /// Looks up the registry value named after the extension under HKLM KindMap and splits it
        /// on ';', so a value "a;b" gives the two entries "a" and "b". The first result per
        /// extension is cached.
        /// </summary>
        public static IList<String> GetKinds(String extension)
        {
            if (extension is null)
            {
                throw new ArgumentNullException(nameof(extension));
            }

            // The argument goes through IOUtilities.PathGetExtension before it is used as both the
            // cache key and the registry value name.
            extension = IOUtilities.PathGetExtension(extension);

            if (_kinds.TryGetValue(extension, out List<String> list) == false)
            {
                list = new List<String>();

                // A missing key leaves the empty list, which is still cached, so the registry is
                // not opened again for that extension.
                using (var rkf = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\KindMap", false))
                {
                    if (rkf != null)
                    {
                        list = Conversions.SplitToList<String>(rkf.GetValue(extension, null) as String, ';');
                    }
                }

                // The update delegate returns the old value, so if another thread stored a list
                // first, that stored list wins and concurrent callers all get the same instance.
                list = _kinds.AddOrUpdate(extension, list, (k, old) => old);
            }

            return list;
        }

        public static PERCEIVED GetPerceivedType(String extension) => GetPerceivedType(extension, out PERCEIVEDFLAG flags);

        /// <summary>
        /// Passing zero for the type-string pointer asks only for the perceived type and its flags.
        /// </summary>
        public static PERCEIVED GetPerceivedType(String extension, out PERCEIVEDFLAG flags)
        {
            AssocGetPerceivedType(extension, out PERCEIVED result, out flags, IntPtr.Zero);
            return result;
        }

        public static PERCEIVED GetPerceivedType(String extension, out String typeString) => GetPerceivedType(extension, out PERCEIVEDFLAG flags, out typeString);

        /// <summary>
        /// ComMemory supplies one pointer-sized cell that AssocGetPerceivedType fills with a
        /// pointer to its type string.
        /// </summary>
        public static PERCEIVED GetPerceivedType(String extension, out PERCEIVEDFLAG flags, out String typeString)
        {
            using (var mem = new ShellN.ComMemory(IntPtr.Size))
            {
                AssocGetPerceivedType(extension, out PERCEIVED result, out flags, mem.Pointer);

                // The cell holds a pointer, not text, so it is read first and then decoded; zero
                // means no type string was given and typeString becomes null.
                IntPtr ptr = Marshal.ReadIntPtr(mem.Pointer);
                typeString = (ptr != IntPtr.Zero) ? Marshal.PtrToStringUni(ptr) : null;

                return result;
            }
        }

        /// <summary>
        /// Parses without asking for any attributes and discards the attribute result.
        /// </summary>
        public static ShellItemIdList GetIdList(String path, IBindCtx bindContext = null, Boolean throwOnError = true)
        {
            SFGAO flags = SFGAO.SFGAO_NONE;
            return GetIdList(path, ref flags, bindContext, throwOnError);
        }

        /// <summary>
        /// flags is in and out: on entry the SFGAO bits to ask about, on return the bits the item
        /// has among them, or SFGAO_NONE when parsing fails with throwOnError false.
        /// </summary>
        public static ShellItemIdList GetIdList(String path, ref SFGAO flags, IBindCtx bindContext = null, Boolean throwOnError = true)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            SFGAO inFlags = flags;

            // A nonzero code here means the failure was tolerated, so null is returned rather than
            // a list.
            if (SHParseDisplayName(path, bindContext, out IntPtr result, inFlags, out SFGAO outFlags).ThrowOnError(throwOnError) != 0)
            {
                flags = SFGAO.SFGAO_NONE;
                return null;
            }

            flags = outFlags;

            try
            {
                // The native PIDL is freed in the finally once FromPointer has built the
                // ShellItemIdList from it.
                return ShellItemIdList.FromPointer(result, Int32.MaxValue, false);
            }
            finally
            {
                Marshal.FreeCoTaskMem(result);
            }
        }

        /// <summary>
        /// An iterator method, so nothing runs until the first MoveNext: the null check, the parse
        /// and any HRESULT exception all happen then, not at the call.
        /// </summary>
        public static IEnumerable<ShellItemIdList> EnumerateItems(String path, Boolean throwOnError = true)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (SHCreateItemFromParsingName(path, null, typeof(IShellItem).GUID, out IShellItem item).ThrowOnError(throwOnError) != 0)
            {
                yield break;
            }

            // Asks the item for its child enumerator; an item that cannot be enumerated ends the
            // sequence or throws, depending on throwOnError.
            if (item.BindToHandler(null, BHID_EnumItems, typeof(IEnumShellItems).GUID, out Object any).ThrowOnError(throwOnError) != 0)
            {
                yield break;
            }

            var items = (IEnumShellItems)any;

            while (true)
            {
                // Fetches one child at a time; a fetched count other than 1 marks the end of the
                // sequence.
                items.Next(1, out IShellItem result, out Int32 fetched);

                if (fetched != 1)
                {
                    break;
                }

                // Each child is turned into a managed ID list before being yielded, so the caller
                // gets no COM object.
                yield return GetIdList(result);

                // The child's runtime wrapper is released when the consumer asks for the next
                // item.
                Marshal.ReleaseComObject(result);
                result = null;
            }
        }

        /// <summary>
        /// Same lazy enumeration as the path overload, starting from an ID list; a terminator-only
        /// list is rejected with ArgumentException at the first MoveNext.
        /// </summary>
        public static IEnumerable<ShellItemIdList> EnumerateItems(ShellItemIdList idList, Boolean throwOnError = true)
        {
            if (idList is null)
            {
                throw new ArgumentNullException(nameof(idList));
            }

            if (idList.IsTerminator)
            {
                throw new ArgumentException(null, nameof(idList));
            }

            Int32 hr = SHCreateItemFromIDList(idList.Data, typeof(IShellItem).GUID, out IShellItem item).ThrowOnError(throwOnError);

            if (hr != 0)
            {
                yield break;
            }

            // Read without ThrowOnError so E_NOTFOUND can be singled out: that code ends the
            // sequence quietly, while any other failure throws a Win32Exception when throwOnError
            // is set.
            hr = item.BindToHandler(null, BHID_EnumItems, typeof(IEnumShellItems).GUID, out Object any).Value;

            if (hr != 0)
            {
                if (throwOnError && hr != E_NOTFOUND)
                {
                    throw new Win32Exception(hr);
                }

                yield break;
            }

            var items = (IEnumShellItems)any;

            while (true)
            {
                items.Next(1, out IShellItem result, out Int32 fetched);

                if (fetched != 1)
                {
                    break;
                }

                yield return GetIdList(result);

                Marshal.ReleaseComObject(result);
                result = null;
            }
        }

        /// <summary>
        /// Returns the desktop-absolute parsing name. When the list contains a known id or the COM
        /// apartment is not STA, the work runs through TaskUtilities.StartSTAThreadTask and Result
        /// blocks the caller until it ends; otherwise it runs inline.
        /// </summary>
        public static String GetPath(ShellItemIdList idList)
        {
            if (idList is null || idList.IsTerminator)
            {
                return null;
            }

            if (idList.ContainsKnownId || GetApartmentState() != ApartmentState.STA)
            {
                return TaskUtilities.StartSTAThreadTask(() => GetPathDangerous(idList)).Result;
            }

            return GetPathDangerous(idList);
        }

        /// <summary>
        /// Does no apartment check, which the public wrapper supplies. A failed item creation or a
        /// missing name gives null rather than an exception.
        /// </summary>
        internal static String GetPathDangerous(ShellItemIdList idList)
        {
            SHCreateItemFromIDList(idList.Data, typeof(IShellItem).GUID, out IShellItem item);

            if (item is null)
            {
                return null;
            }

            // SIGDN_DESKTOPABSOLUTEPARSING yields a parsing name for any item, including items
            // outside the file system.
            item.GetDisplayName(SIGDN.SIGDN_DESKTOPABSOLUTEPARSING, out IntPtr pidl);

            if (pidl == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return Marshal.PtrToStringUni(pidl);
            }
            finally
            {
                // The name buffer was allocated for this caller and is freed even if the
                // conversion throws.
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        /// <summary>
        /// Same thread routing as GetPath, but the result is null for items that lack
        /// SFGAO_FILESYSTEM, so virtual items give no path.
        /// </summary>
        public static String GetFileSystemPath(ShellItemIdList idList)
        {
            if (idList is null || idList.IsTerminator)
            {
                return null;
            }

            if (idList.ContainsKnownId || GetApartmentState() != ApartmentState.STA)
            {
                return TaskUtilities.StartSTAThreadTask(() => GetFileSystemPathDangerous(idList)).Result;
            }

            return GetFileSystemPathDangerous(idList);
        }

        internal static String GetFileSystemPathDangerous(ShellItemIdList idList)
        {
            SHCreateItemFromIDList(idList.Data, typeof(IShellItem).GUID, out IShellItem item);

            if (item is null)
            {
                return null;
            }

            // Only the file-system bit is asked for; an item without it has no SIGDN_FILESYSPATH
            // name.
            item.GetAttributes(SFGAO.SFGAO_FILESYSTEM, out SFGAO flags);

            if (flags.HasFlag(SFGAO.SFGAO_FILESYSTEM) == false)
            {
                return null;
            }

            item.GetDisplayName(SIGDN.SIGDN_FILESYSPATH, out IntPtr pidl);

            if (pidl == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return Marshal.PtrToStringUni(pidl);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        /// <summary>
        /// Same thread routing as GetPath, for whichever SIGDN form the caller picks.
        /// </summary>
        public static String GetName(ShellItemIdList idList, SIGDN designName)
        {
            if (idList is null || idList.IsTerminator)
            {
                return null;
            }

            if (idList.ContainsKnownId || GetApartmentState() != ApartmentState.STA)
            {
                return TaskUtilities.StartSTAThreadTask(() => GetNameDangerous(idList, designName)).Result;
            }

            return GetNameDangerous(idList, designName);
        }

        internal static String GetNameDangerous(ShellItemIdList idList, SIGDN designName)
        {
            // SHGetNameFromIDList needs a native pointer, so the list is copied into CoTaskMem and
            // freed in the outer finally.
            IntPtr pidl = idList.CopyToPointer(out Int32 size);

            try
            {
                Int32 hr;

                if ((hr = SHGetNameFromIDList(pidl, designName, out IntPtr ptr).Value) != 0)
                {
                    // On failure the name is built from the parent's name plus a marker holding
                    // the HRESULT in hex: a parent named C:\Temp and hr 0x80070002 give
                    // "C:\Temp\<hr:0x80070002>". The recursion goes through GetName, so it may
                    // switch threads again, and when the parent is the terminator GetName returns
                    // null and the text starts with the backslash.
                    return GetName(idList.Parent, designName) + "\\<hr:0x" + hr.ToString("X8") + ">";
                }

                try
                {
                    return Marshal.PtrToStringUni(ptr);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        /// <summary>
        /// Delegates to the default IPC server with no target and no options.
        /// </summary>
        public static void RefreshShellViews()
        {
            IpcServer.Default.RefreshShellViews(null, RefreshViewsOptions.None);
        }

        /// <summary>
        /// Waits for the reset to finish.
        /// </summary>
        public static void ResetThumbnails() => ResetThumbnails(true);

        public static void ResetThumbnails(Boolean waitForCompletion)
        {
            IpcServer.Default.ResetShellThumbnail(waitForCompletion, null);
        }

        /// <summary>
        /// Maps file attribute bits to their nearest SFGAO bits; bits with no match, such as
        /// Archive or Temporary, are dropped. Directory | Hidden gives SFGAO_FILESYSANCESTOR |
        /// SFGAO_FOLDER | SFGAO_HIDDEN.
        /// </summary>
        public static SFGAO FromAttributes(FileAttributes attributes)
        {
            SFGAO result = SFGAO.SFGAO_NONE;

            if (attributes.HasFlag(FileAttributes.Directory))
            {
                result |= SFGAO.SFGAO_FILESYSANCESTOR;
                result |= SFGAO.SFGAO_FOLDER;
            }

            if (attributes.HasFlag(FileAttributes.ReadOnly))
            {
                result |= SFGAO.SFGAO_READONLY;
            }

            if (attributes.HasFlag(FileAttributes.Hidden))
            {
                result |= SFGAO.SFGAO_HIDDEN;
            }

            if (attributes.HasFlag(FileAttributes.System))
            {
                result |= SFGAO.SFGAO_SYSTEM;
            }

            if (attributes.HasFlag(FileAttributes.Compressed))
            {
                result |= SFGAO.SFGAO_COMPRESSED;
            }

            if (attributes.HasFlag(FileAttributes.Encrypted))
            {
                result |= SFGAO.SFGAO_ENCRYPTED;
            }

            // Offline files are marked SFGAO_ISSLOW, the shell's hint that reaching them may be
            // slow.
            if (attributes.HasFlag(FileAttributes.Offline))
            {
                result |= SFGAO.SFGAO_ISSLOW;
            }

            return result;
        }

        /// <summary>
        /// The returned icon handle belongs to the caller and must be freed with DestroyIcon; zero
        /// comes back when no image list can be had for shil.
        /// </summary>
        public static IntPtr GetIconHandleFromSystemImageList(Int32 index, SHIL shil, ILD flags = ILD.ILD_NORMAL)
        {
            ShellN.IImageList imageList = ShellN.Extensions.GetImageList(shil);

            if (imageList is null)
            {
                return IntPtr.Zero;
            }

            imageList.GetIcon(index, flags, out IntPtr result);

            return result;
        }

        /// <summary>
        /// The IconMode value is cast straight to SHGFI flags, so its members must use SHGFI bit
        /// values. SHGFI_USEFILEATTRIBUTES with FileAttributes.Normal judges by name only, so
        /// "x.txt" gives the icon for .txt files whether or not the file exists.
        /// </summary>
        public static IntPtr GetIconHandle(String path, IconMode mode = IconMode.Default)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ShellN.SHGFI flags = (ShellN.SHGFI)mode;
            flags |= ShellN.SHGFI.SHGFI_ICON | ShellN.SHGFI.SHGFI_USEFILEATTRIBUTES;

            var shfi = new ShellN.SHFILEINFO();

            if (SHGetFileInfo(path, FileAttributes.Normal, ref shfi, Marshal.SizeOf<ShellN.SHFILEINFO>(), flags) == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            // hIcon is a new icon handle owned by the caller.
            return shfi.hIcon;
        }

        public static Boolean GetIconLocationFromExtension(String path, out String iconLocationPath, out Int32 index) => GetIconLocationFromExtension(path, IconMode.Default, out iconLocationPath, out index);

        /// <summary>
        /// Returns the icon file and index the shell would use for a file of that name, judged by
        /// name only; false when SHGetFileInfo fails.
        /// </summary>
        public static Boolean GetIconLocationFromExtension(String path, IconMode mode, out String iconLocationPath, out Int32 index)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            iconLocationPath = null;
            index = 0;

            ShellN.SHGFI flags = (ShellN.SHGFI)mode;
            flags |= ShellN.SHGFI.SHGFI_ICONLOCATION | ShellN.SHGFI.SHGFI_USEFILEATTRIBUTES;

            var shfi = new ShellN.SHFILEINFO();

            if (SHGetFileInfo(path, FileAttributes.Normal, ref shfi, Marshal.SizeOf<ShellN.SHFILEINFO>(), flags) == IntPtr.Zero)
            {
                return false;
            }

            // With SHGFI_SYSICONINDEX in mode, iIcon indexes the system image list rather than a
            // file, and an empty display name leaves no file either; both cases return "*" as the
            // location, the same marker TryGetIconLocation uses, with iIcon as the index.
            if (flags.HasFlag(ShellN.SHGFI.SHGFI_SYSICONINDEX) || String.IsNullOrWhiteSpace(shfi.szDisplayName))
            {
                iconLocationPath = "*";
                index = shfi.iIcon;
                return true;
            }

            iconLocationPath = shfi.szDisplayName;
            index = shfi.iIcon;

            return true;
        }

        /// <summary>
        /// Asks for the shell-use icon location with no bind context and drops the GILOUT flags.
        /// </summary>
        public static Boolean GetIconLocation(String path, out String iconLocationPath, out Int32 index) => GetIconLocation(path, null, GILIN.GIL_FORSHELL, out iconLocationPath, out index, out _);

        /// <summary>
        /// Shell failures give false rather than an exception, because TryGetIconLocation runs with
        /// throwOnError false and any nonzero code maps to false.
        /// </summary>
        public static Boolean GetIconLocation(String path, IBindCtx bindContext, GILIN inFlags, out String iconLocationPath, out Int32 index, out GILOUT outFlags)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            return TryGetIconLocation(path, bindContext, inFlags, false, out iconLocationPath, out index, out outFlags) == 0;
        }

        /// <summary>
        /// Resolves the location through the item's IExtractIconW handler: parse the path, bind
        /// with BHID_SFUIObject, then read the location into a 256-character buffer. Outputs are
        /// reset first, so a failure leaves null, 0 and GIL_NONE, and the failing HRESULT is
        /// returned.
        /// </summary>
        internal static Int32 TryGetIconLocation(String path, IBindCtx ctx, GILIN inFlags, Boolean throwOnError, out String location, out Int32 index, out GILOUT outFlags)
        {
            index = 0;
            outFlags = GILOUT.GIL_NONE;
            location = null;

            Int32 hr = SHCreateItemFromParsingName(path, ctx, typeof(IShellItem).GUID, out IShellItem item).ThrowOnError(throwOnError);

            if (hr != 0)
            {
                return hr;
            }

            hr = item.BindToHandler(null, BHID_SFUIObject, typeof(IExtractIconW).GUID, out Object any).ThrowOnError(throwOnError);

            if (hr != 0)
            {
                return hr;
            }

            var icon = (IExtractIconW)any;
            var builder = new StringBuilder(0x100);

            hr = icon.GetIconLocation(inFlags, builder, builder.Capacity, out index, out outFlags).ThrowOnError(throwOnError);

            if (hr != 0)
            {
                return hr;
            }

            String iconFile = builder.ToString();

            // Index 0 with no file name, or with a bind context that carries File System Bind
            // Data, is reported as "*" with index 0. Any other case keeps the returned file and
            // index, e.g. "C:\app.exe" with index 2.
            if (index == 0)
            {
                if (String.IsNullOrWhiteSpace(iconFile) || HasFileSysBindData(ctx))
                {
                    location = "*";
                    return 0;
                }
            }

            location = builder.ToString();
            return 0;
        }

        /// <summary>
        /// Builds a bind context holding File System Bind Data for the name, so the shell can parse
        /// an item that need not exist and return the image it would show for that name; a null
        /// extension is treated as empty.
        /// </summary>
        public static Bitmap GetImageForExtension(String extension, Size size, SIIGBF flags = SIIGBF.SIIGBF_RESIZETOFIT, Boolean throwOnError = true)
        {
            extension = extension ?? String.Empty;
            ShellItemIdList idList = GetIdList(extension, CreateBindCtx(extension, STGM.STGM_CREATE), throwOnError: throwOnError);

            return (idList != null) ? GetImage(idList, size, flags, throwOnError) : null;
        }

        /// <summary>
        /// The list is handed over as a native pointer through WithPointer, and the pointer
        /// overload does the work.
        /// </summary>
        public static Bitmap GetImage(IWithIdList idList, Size size, SIIGBF flags = SIIGBF.SIIGBF_RESIZETOFIT, Boolean throwOnError = true)
        {
            if (idList is null)
            {
                throw new ArgumentNullException(nameof(idList));
            }

            return idList.WithPointer((ptr) => GetImage(ptr, size, flags, throwOnError));
        }

        /// <summary>
        /// Converts the HBITMAP from GetImageHandle into a Bitmap; with throwOnError false a
        /// failing conversion gives null instead of an exception.
        /// </summary>
        public static Bitmap GetImage(IntPtr pidl, Size size, SIIGBF flags = SIIGBF.SIIGBF_RESIZETOFIT, Boolean throwOnError = true)
        {
            IntPtr image = GetImageHandle(pidl, size, flags, throwOnError);

            // The immediately invoked lambda places a try/catch inside the expression and is used
            // only when throwOnError is false.
            return (image != IntPtr.Zero) ? (throwOnError ? ImageUtilities.GetBitmap(image, true) : ((Func<Bitmap>)
                    (() =>
                    {
                        try
                        {
                            return ImageUtilities.GetBitmap(image, true);
                        }
                        catch
                        {
                            return null;
                        }
                    }))()) : null;
        }

        public static IntPtr GetImageHandle(IWithIdList idList, Size size, SIIGBF flags = SIIGBF.SIIGBF_RESIZETOFIT, Boolean throwOnError = true)
        {
            if (idList is null)
            {
                throw new ArgumentNullException(nameof(idList));
            }

            return idList.WithPointer((ptr) => GetImageHandle(ptr, size, flags, throwOnError));
        }

        /// <summary>
        /// Asks the item for IShellItemImageFactory and requests an image of the given size; the
        /// returned HBITMAP is the caller's to free. A zero pointer is rejected before any native
        /// call.
        /// </summary>
        public static IntPtr GetImageHandle(IntPtr pidl, Size size, SIIGBF flags = SIIGBF.SIIGBF_RESIZETOFIT, Boolean throwOnError = true)
        {
            if (pidl == IntPtr.Zero)
            {
                throw new ArgumentException(null, nameof(pidl));
            }

            ShellN.HRESULT hr = ShellN.Extensions.SHCreateItemFromIDList(pidl, typeof(ShellN.IShellItemImageFactory).GUID, out object any);
            hr.ThrowOnError(throwOnError);

            // With throwOnError false a failed item creation leaves any null and zero is returned.
            if (any is null)
            {
                return IntPtr.Zero;
            }

            var factory = (ShellN.IShellItemImageFactory)any;
            hr = factory.GetImage(new ShellN.tagSIZE() { cx = size.Width, cy = size.Height }, flags, out IntPtr result);
            // After a tolerated failure result may be zero, which GetImage turns into null.
            hr.ThrowOnError(throwOnError);

            return result;
        }

        /// <summary>
        /// A null idList is allowed and becomes a zero PIDL, while a null bagName is rejected
        /// before any pointer is made.
        /// </summary>
        public static Object GetViewStatePropertyBagValue(IWithIdList idList, String bagName, String valueName, SHGVSPB flags = SHGVSPB.SHGVSPB_NONE)
        {
            if (bagName is null)
            {
                throw new ArgumentNullException(nameof(bagName));
            }

            return (idList != null) ? idList.WithPointer((ptr) => GetViewStatePropertyBagValue(ptr, bagName, valueName, flags)) : GetViewStatePropertyBagValue(IntPtr.Zero, bagName, valueName, flags);
        }

        /// <summary>
        /// Failure is silent: when no bag comes back the result is null, and the HRESULT from Read
        /// is not examined.
        /// </summary>
        public static Object GetViewStatePropertyBagValue(IntPtr pidl, String bagName, String valueName, SHGVSPB flags = SHGVSPB.SHGVSPB_NONE)
        {
            if (bagName is null)
            {
                throw new ArgumentNullException(nameof(bagName));
            }

            if (valueName is null)
            {
                throw new ArgumentNullException(nameof(valueName));
            }

            SHGetViewStatePropertyBag(pidl, bagName, flags, typeof(ValviVan.Core.WindowsPropertySystem.PropertySystem.IPropertyBag).GUID, out ValviVan.Core.WindowsPropertySystem.PropertySystem.IPropertyBag bag);

            if (bag is null)
            {
                return null;
            }

            bag.Read(valueName, out Object result, IntPtr.Zero);
            return result;
        }

        /// <summary>
        /// Same null-idList handling as the getter; the argument checks run in the pointer
        /// overload.
        /// </summary>
        public static Int32 SetViewStatePropertyBagValue(IWithIdList idList, String bagName, String valueName, Object value, SHGVSPB flags = SHGVSPB.SHGVSPB_NONE, Boolean throwOnError = true) =>
            (idList != null) ? idList.WithPointer((ptr) => SetViewStatePropertyBagValue(ptr, bagName, valueName, value, flags, throwOnError)) : SetViewStatePropertyBagValue(IntPtr.Zero, bagName, valueName, value, flags, throwOnError);

        /// <summary>
        /// Checks the managed thread's apartment setting, unlike GetApartmentState, which asks COM.
        /// </summary>
        internal static void CheckSTAThread()
        {
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                throw new ValviVanException("SHB0037: This method is supported only if the current thread apartment state is STA.");
            }
        }

        /// <summary>
        /// The STA check runs only when throwOnError is set, so tolerant callers skip it and rely
        /// on the returned HRESULT. Returns 0 on success or the first failing code.
        /// </summary>
        public static Int32 SetViewStatePropertyBagValue(IntPtr pidl, String bagName, String valueName, Object value, SHGVSPB flags = SHGVSPB.SHGVSPB_NONE, Boolean throwOnError = true)
        {
            if (bagName is null)
            {
                throw new ArgumentNullException(nameof(bagName));
            }

            if (valueName is null)
            {
                throw new ArgumentNullException(nameof(valueName));
            }

            if (throwOnError)
            {
                CheckSTAThread();
            }

            Int32 hr = SHGetViewStatePropertyBag(pidl, bagName, flags, typeof(ValviVan.Core.WindowsPropertySystem.PropertySystem.IPropertyBag).GUID, out ValviVan.Core.WindowsPropertySystem.PropertySystem.IPropertyBag bag).ThrowOnError(throwOnError);

            if (hr != 0)
            {
                return hr;
            }

            // Write takes its value by reference, hence the local.
            Object any = value;
            return bag.Write(valueName, ref any).ThrowOnError(throwOnError);
        }

        public static Int32 ClearViewStatePropertyBag(IWithIdList idList, String bagName, Boolean throwOnError = true)
        {
            if (bagName is null)
            {
                throw new ArgumentNullException(nameof(bagName));
            }

            return (idList != null) ? idList.WithPointer((ptr) => ClearViewStatePropertyBag(ptr, bagName, throwOnError)) : ClearViewStatePropertyBag(IntPtr.Zero, bagName, throwOnError);
        }

        /// <summary>
        /// Removes the named bag for the folder, with the same STA check and error handling as
        /// SetViewStatePropertyBagValue.
        /// </summary>
        public static Int32 ClearViewStatePropertyBag(IntPtr pidl, String bagName, Boolean throwOnError = true)
        {
            if (bagName is null)
            {
                throw new ArgumentNullException(nameof(bagName));
            }

            if (throwOnError)
            {
                CheckSTAThread();
            }

            return SHClearViewStatePropertyBag(pidl, bagName).ThrowOnError(throwOnError);
        }

        /// <summary>
        /// Broadcasts every event kind with no items.
        /// </summary>
        public static void ChangeNotifyAllEvents()
        {
            SHChangeNotify(SHCNE.SHCNE_ALLEVENTS, SHCNF.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// SHCNE_ASSOCCHANGED with no items tells listeners that file associations changed.
        /// </summary>
        public static void ChangeNotifyAssocChanged()
        {
            SHChangeNotify(SHCNE.SHCNE_ASSOCCHANGED, SHCNF.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        public static void ChangeNotify(SHCNE id, SHCNF flags)
        {
            SHChangeNotify(id, flags, IntPtr.Zero, IntPtr.Zero);
        }

        public static void ChangeNotify(SHCNE id, SHCNF flags, ShellItemIdList item)
        {
            ChangeNotify(id, flags, item, null);
        }

        /// <summary>
        /// SHCNF_IDLIST is forced on so the byte arrays are read as ID lists; a null item goes out
        /// as a null pointer.
        /// </summary>
        public static void ChangeNotify(SHCNE id, SHCNF flags, ShellItemIdList item1, ShellItemIdList item2)
        {
            SHChangeNotify(id, flags | SHCNF.SHCNF_IDLIST, (item1 != null) ? item1.Data : null, (item2 != null) ? item2.Data : null);
        }

        /// <summary>
        /// SHCNF_PATHW is added so the string reaches the shell as a Unicode path, matching the
        /// string marshalling.
        /// </summary>
        public static void ChangeNotify(SHCNE id, SHCNF flags, String item)
        {
            SHChangeNotify(id, flags | SHCNF.SHCNF_PATHW, item, null);
        }

        public static void ChangeNotify(SHCNE id, SHCNF flags, String item1, String item2)
        {
            SHChangeNotify(id, flags | SHCNF.SHCNF_PATHW, item1, item2);
        }

        /// <summary>
        /// The pointer overloads pass flags unchanged, so the caller must set the SHCNF type that
        /// matches what the pointers hold.
        /// </summary>
        public static void ChangeNotify(SHCNE id, SHCNF flags, IntPtr item)
        {
            SHChangeNotify(id, flags, item, IntPtr.Zero);
        }

        public static void ChangeNotify(SHCNE id, SHCNF flags, IntPtr item1, IntPtr item2)
        {
            SHChangeNotify(id, flags, item1, item2);
        }

        /// <summary>
        /// SHCNF_DWORD makes the shell read the pointer arguments as numbers rather than addresses;
        /// new IntPtr carries each value.
        /// </summary>
        public static void ChangeNotify(SHCNE id, SHCNF flags, Int32 item)
        {
            SHChangeNotify(id, flags | SHCNF.SHCNF_DWORD, new IntPtr(item), IntPtr.Zero);
        }

        public static void ChangeNotify(SHCNE id, SHCNF flags, Int32 item1, Int32 item2)
        {
            SHChangeNotify(id, flags | SHCNF.SHCNF_DWORD, new IntPtr(item1), new IntPtr(item2));
        }

        /// <summary>
        /// Same pattern as GetIdList: build a ShellItemIdList from the native PIDL, then free it;
        /// null when the location is not found and throwOnError is false.
        /// </summary>
        public static ShellItemIdList GetFolderLocation(CSIDL csidl, Boolean throwOnError = true)
        {
            if (SHGetFolderLocation(IntPtr.Zero, csidl, IntPtr.Zero, 0, out IntPtr pidl).ThrowOnError(throwOnError) != 0)
            {
                return null;
            }

            try
            {
                return ShellItemIdList.FromPointer(pidl, Int32.MaxValue, false);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        /// <summary>
        /// Uses a 64-character buffer for the formatted text; 1536 bytes, for instance, come back
        /// expressed in kilobytes.
        /// </summary>
        public static String FormatByteSize(Int64 size)
        {
            var builder = new StringBuilder(0x40);
            StrFormatByteSizeW(size, builder, builder.Capacity);
            return builder.ToString();
        }

        /// <summary>
        /// The temporary folder serves as a real file-system folder to host the New menu.
        /// </summary>
        public static ShellMenuItemList ExtractNewMenu(Boolean includeNewMenuItem, Boolean includeBitmaps = false) => ExtractNewMenu(Path.GetTempPath(), includeNewMenuItem, includeBitmaps);

        /// <summary>
        /// Parses the path asking about SFGAO_FILESYSTEM; a folder without it gets an empty
        /// read-only list instead of a menu. The private overload then skips its own file-system
        /// check, since it was just done.
        /// </summary>
        public static ShellMenuItemList ExtractNewMenu(String path, Boolean includeNewMenuItem, Boolean includeBitmaps = false)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            SFGAO flags = SFGAO.SFGAO_FILESYSTEM;
            ShellItemIdList idList = GetIdList(path, ref flags);

            if (flags.HasFlag(SFGAO.SFGAO_FILESYSTEM) == false)
            {
                return new ShellMenuItemList { IsReadOnly = true };
            }

            return ExtractNewMenu(idList, includeNewMenuItem, includeBitmaps, false);
        }

        /// <summary>
        /// Always throws; the caught exception becomes the inner exception.
        /// </summary>
        internal static void ThrowNotSTA(Exception e)
        {
            throw new ValviVanException("SHB0022: Thread must be STA to be able to execute this code.", e);
        }

        public static ShellMenuItemList ExtractNewMenu(ShellItemIdList idList, Boolean includeNewMenuItem, Boolean includeBitmaps = false) =>
            ExtractNewMenu(idList, includeNewMenuItem, includeBitmaps, true);

        /// <summary>
        /// Builds the shell's New menu for a folder: create the NewMenu object, initialize it with
        /// the folder PIDL, let it fill a fresh menu with command ids 0 through 32767, hand the
        /// first submenu to HandleMenuMsg, then read the items back into a ShellMenuItemList.
        /// </summary>
        private static ShellMenuItemList ExtractNewMenu(ShellItemIdList idList, Boolean includeNewMenuItem, Boolean includeBitmaps, Boolean checkFileSystem)
        {
            if (idList is null)
            {
                throw new ArgumentNullException(nameof(idList));
            }

            if (idList.IsTerminator)
            {
                throw new ArgumentException(null, nameof(idList));
            }

            // Only the public ID-list overload checks here; if the item cannot be created the
            // check is skipped and extraction goes on.
            if (checkFileSystem)
            {
                IShellItem item;
                SHCreateItemFromIDList(idList.Data, typeof(IShellItem).GUID, out item);

                if (item != null)
                {
                    item.GetAttributes(SFGAO.SFGAO_FILESYSTEM, out SFGAO flags);
                    Marshal.ReleaseComObject(item);

                    if (flags.HasFlag(SFGAO.SFGAO_FILESYSTEM) == false)
                    {
                        return new ShellMenuItemList { IsReadOnly = true };
                    }
                }
            }

            ShellN.IShellExtInit shellExt = null;

            try
            {
                // An InvalidCastException from this cast is reported through ThrowNotSTA as an STA
                // requirement.
                shellExt = (ShellN.IShellExtInit)new NewMenu();
            }
            catch (InvalidCastException e)
            {
                ThrowNotSTA(e);
            }

            // The PIDL copy must outlive the menu work, so it is freed in the finally together
            // with the menu.
            IntPtr pidl = idList.CopyToPointer();
            shellExt.Initialize(pidl, null, IntPtr.Zero).ThrowOnError(true);

            IntPtr main = CreateMenu();

            try
            {
                var icm2 = (ShellN.IContextMenu2)shellExt;
                // Fills the menu from position 0 with command ids 0 through 32767 in CMF_NORMAL
                // mode.
                icm2.QueryContextMenu(main, 0, 0, 32767, CMF.CMF_NORMAL).ThrowOnError(true);
                IntPtr menuHandle = GetSubMenu(main, 0);
                // The first submenu is passed to HandleMenuMsg before anything is read, so the
                // read sees the menu after the extension has handled that message.
                icm2.HandleMenuMsg(279, menuHandle, IntPtr.Zero).ThrowOnError(true);

                // With includeNewMenuItem the top menu is read, giving its entry with the submenu
                // as children; otherwise only the submenu's items are returned.
                return ExtractMenu(includeNewMenuItem ? main : menuHandle, includeBitmaps, icm2);
            }
            finally
            {
                // DestroyMenu on the top menu also destroys its submenus, so only main is
                // destroyed here.
                DestroyMenu(main);
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        /// <summary>
        /// Collects a path's context menu as a tree: items without a parent go to the returned
        /// list, all others into their parent's Items.
        /// </summary>
        public static IReadOnlyList<ShellMenuItem> ExtractMenu(String path, Boolean throwOnError = true)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var list = new List<ShellMenuItem>();

            // A child reaches the callback before its parent, because submenus are walked before
            // the item that holds them is reported; the parent object already exists, so adding to
            // its Items still works.
            ExtractMenu(path,
                                 (parent, item) =>
                                 {
                                     if (parent is null)
                                     {
                                         list.Add(item);
                                         return;
                                     }

                                     parent.Items.Add(item);
                                 }, throwOnError);

            return list;
        }

        /// <summary>
        /// Public form that hides the IContextMenu2 from the callback. Returns 0, or a failing
        /// HRESULT when throwOnError is false.
        /// </summary>
        public static Int32 ExtractMenu(String path, Action<ShellMenuItem, ShellMenuItem> action, Boolean throwOnError = true)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (action is null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return ExtractMenu(path, (parent, item, cm) => action(parent, item), throwOnError);
        }

        /// <summary>
        /// Gets the parent folder and child PIDL through IParentAndItem, asks the folder for an
        /// IContextMenu on that one child, fills a new menu and walks it. The object is cast to
        /// IContextMenu2 so the same instance serves both the walk and InvokeCommand.
        /// </summary>
        private static Int32 ExtractMenu(String path,
                                                     Action<ShellMenuItem, ShellMenuItem, ShellN.IContextMenu2> action,
                                                     Boolean throwOnError)
        {
            Int32 hr = SHCreateItemFromParsingName(path, null, typeof(IShellItem).GUID, out IShellItem item).ThrowOnError(throwOnError);
            // Only negative codes stop here, unlike most helpers in this class, which stop on any
            // nonzero code.
            if (hr < 0) return hr;

            // The cast needs the shell item to implement IParentAndItem; both PIDLs it returns are
            // freed in the finally below.
            hr = ((IParentAndItem)item).GetParentAndItem(out IntPtr ppidlParent, out IShellFolder @internal, out IntPtr ppidlChild).ThrowOnError(throwOnError);
            if (hr < 0) return hr;

            hr = @internal.GetUIObjectOf(IntPtr.Zero, 1, new[] { ppidlChild },
            typeof(ShellN.IContextMenu).GUID, IntPtr.Zero, out Object any).ThrowOnError(throwOnError);

            if (hr < 0) return hr;

            IntPtr main = CreateMenu();

            try
            {
                var icm2 = (ShellN.IContextMenu2)any;
                // A failing QueryContextMenu always throws here, whatever throwOnError says.
                icm2.QueryContextMenu(main, 0, 0, 32767, CMF.CMF_NORMAL).ThrowOnError(true);
                ExtractMenu(path, icm2, main, null, action);

                return 0;
            }
            finally
            {
                DestroyMenu(main);
                Marshal.FreeCoTaskMem(ppidlParent);
                Marshal.FreeCoTaskMem(ppidlChild);
            }
        }

        /// <summary>
        /// Invokes with no owner window.
        /// </summary>
        public static void InvokeMenuItem(String path, Func<ShellMenuItem, Boolean> predicate)
        {
            InvokeMenuItem(path, IntPtr.Zero, predicate);
        }

        /// <summary>
        /// Walks the whole context menu and invokes every item the predicate accepts, not only the
        /// first, while the menu is still alive.
        /// </summary>
        public static void InvokeMenuItem(String path, IntPtr hwnd, Func<ShellMenuItem, Boolean> predicate, Boolean throwOnError = true)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            if (predicate is null)
            {
                throw new ArgumentNullException(nameof(predicate));
            }

            ExtractMenu(path, (parent, item, cm) =>
             {
                 if (predicate(item))
                 {
                     // lpVerb carries the normalized command id as a pointer value instead of a
                     // verb string, the integer form a command can be given in.
                     var info = new ShellN.CMINVOKECOMMANDINFOEX
                     {
                         cbSize = Marshal.SizeOf<ShellN.CMINVOKECOMMANDINFOEX>(),
                         hwnd = hwnd,
                         lpVerb = new IntPtr(ShellMenuItem.NormalizeId(item.Id))
                     };

                     cm.InvokeCommand(ref info).ThrowOnError(throwOnError);
                 }
             }, throwOnError);
        }

        /// <summary>
        /// Depth-first walk: each item is read by position, its verb looked up, its submenu walked
        /// with the item as parent, and only then is the item handed to the callback.
        /// </summary>
        private static void ExtractMenu(String path, ShellN.IContextMenu2 cm,
                                                    IntPtr menuHandle, ShellMenuItem parent, Action<ShellMenuItem, ShellMenuItem, ShellN.IContextMenu2> action)
        {
            Int32 menuItemCount = GetMenuItemCount(menuHandle);

            for (Int32 i = 0; i < menuItemCount; ++i)
            {
                var info = new ShellN.MENUITEMINFO();
                info.cbSize = Marshal.SizeOf(typeof(ShellN.MENUITEMINFO));
                // Asks for state, id, submenu, item data, text and type in one call.
                info.fMask = ShellN.MIIM.MIIM_STATE | ShellN.MIIM.MIIM_ID | ShellN.MIIM.MIIM_SUBMENU | ShellN.MIIM.MIIM_DATA | ShellN.MIIM.MIIM_STRING | ShellN.MIIM.MIIM_FTYPE;

                if (!GetMenuItemInfo(menuHandle, i, true, ref info))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                // The first call returns the text length in cch but no text; for a string item
                // (fType 0) a buffer is made and cch raised by one for the terminator before
                // asking again. A 5-character label gives cch 5, a 12-character buffer, then cch
                // 6.
                if (info.fType == 0)
                {
                    info.dwTypeData = new String('\0', (info.cch + 1) * 2);
                    ++info.cch;

                    if (!GetMenuItemInfo(menuHandle, i, true, ref info))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }

                var item = new ShellMenuItem(null)
                {
                    Text = info.dwTypeData,
                    Id = info.wID,
                    Type = info.fType,
                    State = info.fState,
                };

                // Separators get no verb and are not searched for submenus.
                if (!item.IsSeparator)
                {
                    item.Verb = GetCommandString(cm, item.Id);

                    if (info.hSubMenu != IntPtr.Zero)
                    {
                        ExtractMenu(path, cm, info.hSubMenu, item, action);
                    }
                }

                action(parent, item, cm);
            }
        }

        /// <summary>
        /// Ids outside 0 to 32767 give null, since QueryContextMenu was given that range. Tries the
        /// Unicode verb in a 256-character buffer first, then the ANSI verb in 256 bytes, and
        /// returns null when neither succeeds.
        /// </summary>
        internal static String GetCommandString(ShellN.IContextMenu2 cm, Int32 itemId)
        {
            if (cm is null || itemId > 32767 || itemId < 0)
            {
                return null;
            }

            // 256 UTF-16 characters need 512 bytes, while the count passed to GetCommandString is
            // in characters.
            IntPtr ptr = Marshal.AllocCoTaskMem(256 * 2);

            try
            {
                if (cm.GetCommandString(new IntPtr(ShellMenuItem.NormalizeId(itemId)), GCS_VERBW, IntPtr.Zero, ptr, 256).IsSuccess)
                {
                    return Marshal.PtrToStringUni(ptr);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }

            ptr = Marshal.AllocCoTaskMem(256);

            try
            {
                if (cm.GetCommandString(new IntPtr(ShellMenuItem.NormalizeId(itemId)), GCS_VERBA, IntPtr.Zero, ptr, 256).IsSuccess)
                {
                    return Marshal.PtrToStringAnsi(ptr);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }

            return null;
        }

        /// <summary>
        /// Reads any menu handle with no context menu attached, so every Verb stays null.
        /// </summary>
        public static ShellMenuItemList ExtractMenu(IntPtr menuHandle, Boolean includeBitmaps)
        {
            if (menuHandle == IntPtr.Zero)
            {
                throw new ArgumentException(null, nameof(menuHandle));
            }

            return ExtractMenu(menuHandle, includeBitmaps, null);
        }

        /// <summary>
        /// Builds a read-only ShellMenuItemList tree: submenus are read first and attached as
        /// children, each item records its position in Index, and real bitmaps are copied only when
        /// includeBitmaps is set.
        /// </summary>
        private static ShellMenuItemList ExtractMenu(IntPtr menuHandle, Boolean includeBitmaps, ShellN.IContextMenu2 cm)
        {
            var menu = new ShellMenuItemList();
            Int32 menuItemCount = GetMenuItemCount(menuHandle);

            for (Int32 i = 0; i < menuItemCount; ++i)
            {
                var info = new ShellN.MENUITEMINFO();
                info.cbSize = Marshal.SizeOf(typeof(ShellN.MENUITEMINFO));
                info.fMask = ShellN.MIIM.MIIM_STATE | ShellN.MIIM.MIIM_ID | ShellN.MIIM.MIIM_SUBMENU | ShellN.MIIM.MIIM_DATA | ShellN.MIIM.MIIM_STRING | ShellN.MIIM.MIIM_BITMAP | ShellN.MIIM.MIIM_FTYPE;

                if (!GetMenuItemInfo(menuHandle, i, true, ref info))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                if (info.fType == 0)
                {
                    info.dwTypeData = new String('\0', (info.cch + 1) * 2);
                    ++info.cch;

                    if (!GetMenuItemInfo(menuHandle, i, true, ref info))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                }

                // Reading the submenu first lets its list be attached while the item is built; sub
                // is null for items without a submenu.
                var sub = (info.hSubMenu != IntPtr.Zero) ? ExtractMenu(info.hSubMenu, includeBitmaps, cm) : null;

                var item = new ShellMenuItem(null);
                item.Items.AddRange(sub);
                item.Text = info.dwTypeData;
                item.Id = info.wID;
                item.Type = info.fType;
                item.State = info.fState;
                item.Index = menu.Count;

                // hbmpItem holds either a real bitmap or one of the predefined HBMMENU codes;
                // codes are kept in BitmapCode, and real bitmaps are copied only on request.
                if (ShellMenuItem.IsBitmap(info.hbmpItem))
                {
                    if (includeBitmaps)
                    {
                        item.Bitmap = ShellMenuItem.GetBitmap(info.hbmpItem);
                    }
                }
                else
                {
                    item.BitmapCode = (HBMMENU)info.hbmpItem.ToInt32();
                }

                if (!item.IsSeparator)
                {
                    // With no context menu, as from the public overload, the verb stays null.
                    item.Verb = GetCommandString(cm, ShellMenuItem.NormalizeId(item.Id));
                }

                // Each child list and the outer list are marked read-only once filled.
                item.Items.IsReadOnly = true;
                menu.Add(item);
            }

            menu.IsReadOnly = true;
            return menu;
        }

        public static Int32 ParseIconLocationPath(String location, out String path)
        {
            if (location is null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            // PathParseIconLocation writes into the buffer it is given, so a copy is passed to
            // keep the caller's string, possibly an interned literal, unchanged.
            path = String.Copy(location);

            Int32 result = PathParseIconLocation(path);
            // The managed length does not change, so the text is cut at the first NUL; for
            // "shell32.dll,-4" the result is "shell32.dll" and -4.
            Int32 index = path.IndexOf('\0');

            if (index >= 0)
            {
                path = path.Substring(0, index);
            }

            return result;
        }

        /// <summary>
        /// Gets the item's PIDL through IPersistIDList, builds a ShellItemIdList from it and frees
        /// the native copy; null when no PIDL comes back.
        /// </summary>
        internal static ShellItemIdList GetIdList(IShellItem item)
        {
            ((IPersistIDList)item).GetIDList(out IntPtr pidl);

            if (pidl == IntPtr.Zero)
            {
                return null;
            }

            ShellItemIdList result = ShellItemIdList.FromPointer(pidl, Int32.MaxValue, false);
            Marshal.FreeCoTaskMem(pidl);

            return result;
        }

        /// <summary>
        /// Gets a display name in the requested form and frees the native buffer; null when the
        /// item gives none.
        /// </summary>
        internal static String GetDisplayName(IShellItem item, SIGDN name)
        {
            item.GetDisplayName(name, out IntPtr pidl);

            if (pidl == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                return Marshal.PtrToStringUni(pidl);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        /// <summary>
        /// Lets the process that serves obj take the foreground; the reserved argument is zero.
        /// </summary>
        public static void CoAllowSetForegroundWindow(Object obj) => CoAllowSetForegroundWindow(obj, IntPtr.Zero);

        public static Int32 OleInitialize() => OleInitialize(IntPtr.Zero);

        /// <summary>
        /// Wraps the single list in an array and goes through the shared path.
        /// </summary>
        public static IDataObject CreateDataObject(ShellItemIdList idList, Boolean throwOnError = true)
        {
            if (idList is null)
            {
                throw new ArgumentNullException(nameof(idList));
            }

            return CreateDataObject(new[] { idList }, throwOnError);
        }

        public static IDataObject CreateDataObject(IEnumerable<ShellItemIdList> idLists, Boolean throwOnError = true)
        {
            if (idLists is null)
            {
                throw new ArgumentNullException(nameof(idLists));
            }

            // Select copies each list to a native PIDL when the private overload runs ToArray, and
            // freePidls true makes that overload free all of them afterwards.
            return CreateDataObject(idLists.Select((i) => i.CopyToPointer()), true, throwOnError);
        }

        public static IDataObject CreateDataObject(String path, Boolean throwOnError = true)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            return CreateDataObject(new[] { path }, throwOnError);
        }

        /// <summary>
        /// Paths that fail to parse with throwOnError false are skipped, so the data object may
        /// hold fewer items than paths, and if none parse the result is null.
        /// </summary>
        public static IDataObject CreateDataObject(IEnumerable<String> paths, Boolean throwOnError = true)
        {
            if (paths is null)
            {
                throw new ArgumentNullException(nameof(paths));
            }

            var list = new List<ShellItemIdList>();

            foreach (String path in paths)
            {
                ShellItemIdList idList = GetIdList(path, throwOnError: throwOnError);

                if (idList != null)
                {
                    list.Add(idList);
                }
            }

            return CreateDataObject(list.Select((i) => i.CopyToPointer()), true, throwOnError);
        }

        public static IDataObject CreateDataObject(IntPtr pidl, Boolean throwOnError = true)
        {
            if (pidl == IntPtr.Zero)
            {
                throw new ArgumentException(null, nameof(pidl));
            }

            return CreateDataObject(new[] { pidl }, throwOnError);
        }

        /// <summary>
        /// The PIDLs stay owned by the caller: freePidls is false, so they are not freed.
        /// </summary>
        public static IDataObject CreateDataObject(IEnumerable<IntPtr> pidls, Boolean throwOnError = true) => CreateDataObject(pidls, false, throwOnError);

        /// <summary>
        /// Materializes the PIDLs, builds a shell item array from them and asks it for an
        /// IDataObject; an empty set gives null without any native call. With freePidls set, every
        /// nonzero PIDL is freed in the finally, on failure too.
        /// </summary>
        private static IDataObject CreateDataObject(IEnumerable<IntPtr> pidls, Boolean freePidls, Boolean throwOnError)
        {
            if (pidls is null)
            {
                throw new ArgumentNullException(nameof(pidls));
            }

            IntPtr[] arr = pidls.ToArray();

            if (arr.Length == 0)
            {
                return null;
            }

            try
            {
                if (SHCreateShellItemArrayFromIDLists(arr.Length, arr, out ShellN.IShellItemArray array).ThrowOnError(throwOnError) != 0)
                {
                    return null;
                }

                if (array.BindToHandler(null, BHID_DataObject, typeof(IDataObject).GUID, out Object any).ThrowOnError(throwOnError) != 0)
                {
                    return null;
                }

                return (IDataObject)any;
            }
            finally
            {
                if (freePidls)
                {
                    foreach (IntPtr pidl in arr)
                    {
                        if (pidl != IntPtr.Zero)
                        {
                            Marshal.FreeCoTaskMem(pidl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the property sheet through a data object built from the path; false when no data
        /// object could be built.
        /// </summary>
        public static Boolean OpenPropertySheet(String path, String caption = null, Boolean throwOnError = true)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            return OpenPropertySheet(new[] { path }, caption, throwOnError);
        }

        public static Boolean OpenPropertySheet(IEnumerable<String> paths, String caption = null, Boolean throwOnError = true)
        {
            if (paths is null)
            {
                throw new ArgumentNullException(nameof(paths));
            }

            IDataObject dataObject = CreateDataObject(paths, throwOnError);

            if (dataObject is null)
            {
                return false;
            }

            // throwOnError affects only the data object; the sheet call reports through its own
            // Boolean.
            return OpenPropertySheet(dataObject, caption);
        }

        public static Boolean OpenPropertySheet(ShellItemIdList idList, String caption = null, Boolean throwOnError = true)
        {
            if (idList is null)
            {
                throw new ArgumentNullException(nameof(idList));
            }

            return OpenPropertySheet(new[] { idList }, caption, throwOnError);
        }

        public static Boolean OpenPropertySheet(IEnumerable<ShellItemIdList> idLists, String caption = null, Boolean throwOnError = true)
        {
            if (idLists is null)
            {
                throw new ArgumentNullException(nameof(idLists));
            }

            IDataObject dataObject = CreateDataObject(idLists, throwOnError);

            if (dataObject is null)
            {
                return false;
            }

            return OpenPropertySheet(dataObject, caption);
        }

        public static Boolean OpenPropertySheet(IntPtr pidl, String caption = null, Boolean throwOnError = true)
        {
            if (pidl == IntPtr.Zero)
            {
                throw new ArgumentException(null, nameof(pidl));
            }

            return OpenPropertySheet(new[] { pidl }, caption, throwOnError);
        }

        public static Boolean OpenPropertySheet(IEnumerable<IntPtr> pidls, String caption = null, Boolean throwOnError = true)
        {
            if (pidls is null)
            {
                throw new ArgumentNullException(nameof(pidls));
            }

            IDataObject dataObject = CreateDataObject(pidls, throwOnError);

            if (dataObject is null)
            {
                return false;
            }

            return OpenPropertySheet(dataObject, caption);
        }

        /// <summary>
        /// An empty key list goes out as null with count 0, so the native call sees no keys;
        /// without a default CLSID the shell file class id is used.
        /// </summary>
        public static Boolean OpenPropertySheet(IDataObject dataObject, String caption = null, IEnumerable<IntPtr> registryKeysHandles = null, Guid? defaultClsid = null, String startPage = null)
        {
            if (dataObject is null)
            {
                throw new ArgumentNullException(nameof(dataObject));
            }

            IntPtr[] arr = null;

            if (registryKeysHandles != null)
            {
                arr = registryKeysHandles.ToArray();

                if (arr.Length == 0)
                {
                    arr = null;
                }
            }

            if (defaultClsid.HasValue)
            {
                return SHOpenPropSheet(caption, arr, arr?.Length ?? 0, defaultClsid.Value, dataObject, null, startPage);
            }

            return SHOpenPropSheet(caption, arr, arr?.Length ?? 0, CLSID_ShellFileDefExt, dataObject, null, startPage);
        }

        public static String LoadIndirectString(String source, Int32 bufferSize = 1024)
        {
            if (String.IsNullOrEmpty(source) || source[0] != '@')
            {
                return source;
            }

            var builder = new StringBuilder(bufferSize);
            SHLoadIndirectString(source, builder, builder.Capacity, IntPtr.Zero);
            return builder.ToString();
        }

        /// <summary>
        /// Nulls sort first: null against null is 0, null against text -1, text against null 1;
        /// otherwise digit runs compare as numbers, so "a2" comes before "a10".
        /// </summary>
        public static Int32 StringCompareLogical(String string1, String string2)
        {
            if (string1 is null)
            {
                return (string2 is null) ? 0 : -1;
            }

            if (string2 is null)
            {
                return 1;
            }

            return StrCmpLogicalW(string1, string2);
        }

        /// <summary>
        /// Same null order, then follows shell policy: when NoStrCmpLogical is true the comparison
        /// is plain and case-insensitive, so "a10" comes before "a2".
        /// </summary>
        public static Int32 ShellStringCompare(String string1, String string2)
        {
            if (string1 is null)
            {
                return (string2 is null) ? 0 : -1;
            }

            if (string2 is null)
            {
                return 1;
            }

            return (NoStrCmpLogical()) ? StrCmpIW(string1, string2) : StrCmpLogicalW(string1, string2);
        }

        /// <summary>
        /// Reads one shell restriction through SHRestricted; a nonzero result turns logical sorting
        /// off in ShellStringCompare.
        /// </summary>
        public static Boolean NoStrCmpLogical()
        {
            return SHRestricted(0x4000007E) != 0;
        }

        /// <summary>
        /// Asks COM for the calling thread's apartment type rather than the managed setting,
        /// mapping STA and main STA to STA, MTA to MTA, and anything else, including a failed
        /// query, to Unknown.
        /// </summary>
        public static ApartmentState GetApartmentState()
        {
            lock (new Object())
            {
                // When the call fails obj stays null and the result is Unknown.
                CoGetObjectContext(typeof(IComThreadingInfo).GUID, out Object obj);

                if (obj is null)
                {
                    return ApartmentState.Unknown;
                }

                var info = obj as IComThreadingInfo;

                if (info is null)
                {
                    return ApartmentState.Unknown;
                }

                if (info.GetCurrentApartmentType(out APTTYPE type) < 0)
                {
                    return ApartmentState.Unknown;
                }

                switch (type)
                {
                    case APTTYPE.APTTYPE_STA:
                    case APTTYPE.APTTYPE_MAINSTA:
                        return ApartmentState.STA;
                    case APTTYPE.APTTYPE_MTA:
                        return ApartmentState.MTA;
                    default:
                        return ApartmentState.Unknown;
                }
            }
        }

        /// <summary>
        /// Maps .NET file mode, access and share values to STGM flags; modes that create or change
        /// content raise Read to ReadWrite. Create, Read and None give STGM_DIRECT | STGM_CREATE |
        /// STGM_READWRITE | STGM_SHARE_EXCLUSIVE.
        /// </summary>
        public static STGM GetStorageMode(FileMode mode, FileAccess access, FileShare share)
        {
            if (access == FileAccess.Read && (mode == FileMode.Append || mode == FileMode.Create || mode == FileMode.CreateNew || mode == FileMode.OpenOrCreate || mode == FileMode.Truncate))
            {
                access = FileAccess.ReadWrite;
            }

            STGM result = STGM.STGM_DIRECT;

            // Only Create replaces an existing file. OpenOrCreate keeps its content, and CreateNew
            // takes STGM_FAILIFTHERE, which is zero.
            if (mode == FileMode.Create)
            {
                result |= STGM.STGM_CREATE;
            }

            // Plain Read adds nothing, because STGM read access is zero.
            if (access == FileAccess.Write)
            {
                result |= STGM.STGM_WRITE;
            }
            else if (access == FileAccess.ReadWrite)
            {
                result |= STGM.STGM_READWRITE;
            }

            // None maps to exclusive; otherwise each share right that is missing is denied, so
            // FileShare.Read alone gives STGM_SHARE_DENY_WRITE.
            if (share == FileShare.None)
            {
                result |= STGM.STGM_SHARE_EXCLUSIVE;
            }
            else
            {
                if (share.HasFlag(FileShare.Write) == false)
                {
                    result |= STGM.STGM_SHARE_DENY_WRITE;
                }

                if (share.HasFlag(FileShare.Read) == false)
                {
                    result |= STGM.STGM_SHARE_DENY_READ;
                }
            }

            return result;
        }

        /// <summary>
        /// Describes a file that need not exist: fills a WIN32_FIND_DATA from the arguments and
        /// registers it as File System Bind Data on a new bind context. Only the file-name part of
        /// name is stored.
        /// </summary>
        public static IBindCtx CreateBindCtx(String name,
                                                         STGM? mode = null,
                                                         Int64? length = null,
                                                         FileAttributes? attributes = null,
                                                         DateTime? lastWriteTime = null,
                                                         DateTime? creationTime = null,
                                                         DateTime? lastAccessTime = null,
                                                         Boolean throwOnError = true)
        {
            if (name is null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            var data = new WIN32_FIND_DATA();
            data.cFileName = Path.GetFileName(name);

            if (length != null)
            {
                // The 64-bit size is split into two 32-bit halves; 4294967312 gives high 1 and low
                // 16.
                data.fileSizeHigh = (UInt32)(length.Value >> 32);
                data.fileSizeLow = (UInt32)(length.Value & 0xFFFFFFFF);
            }

            if (attributes != null)
            {
                data.fileAttributes = attributes.Value;
            }

            if (lastWriteTime != null)
            {
                // Times go through ToPositiveFileTime and are split into halves the same way as
                // the size.
                Int64 value = Conversions.ToPositiveFileTime(lastWriteTime.Value);
                data.ftLastWriteTimeHigh = (UInt32)(value >> 32);
                data.ftLastWriteTimeLow = (UInt32)(value & 0xFFFFFFFF);
            }

            if (creationTime != null)
            {
                Int64 value = Conversions.ToPositiveFileTime(creationTime.Value);
                data.ftCreationTimeHigh = (UInt32)(value >> 32);
                data.ftCreationTimeLow = (UInt32)(value & 0xFFFFFFFF);
            }

            if (lastAccessTime != null)
            {
                Int64 value = Conversions.ToPositiveFileTime(lastAccessTime.Value);
                data.ftLastAccessTimeHigh = (UInt32)(value >> 32);
                data.ftLastAccessTimeLow = (UInt32)(value & 0xFFFFFFFF);
            }

            return CreateBindCtx(ref data, mode, throwOnError);
        }

        /// <summary>
        /// GetObjectParam throws when no object is registered under the key, so any exception is
        /// read as no bind data.
        /// </summary>
        private static Boolean HasFileSysBindData(IBindCtx ctx)
        {
            if (ctx is null)
            {
                return false;
            }

            try
            {
                ctx.GetObjectParam("File System Bind Data", out Object result);
                return result != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The bind data object comes from the IPC server; it gets the find data before it is
        /// registered under the "File System Bind Data" key the shell reads.
        /// </summary>
        private static IBindCtx CreateBindCtx(ref WIN32_FIND_DATA data, STGM? mode = null, Boolean throwOnError = true)
        {
            ShellN.IFileSystemBindData2 fileData = IpcServer.Default.CreateFileSystemBindData2();
            fileData.SetFindData(ref data);

            IBindCtx result = CreateBindCtx(mode, throwOnError);

            if (result != null)
            {
                // With throwOnError false a failed registration is ignored and the context is
                // still returned, without the bind data.
                if (throwOnError)
                {
                    result.RegisterObjectParam("File System Bind Data", fileData);
                }
                else
                {
                    try
                    {
                        result.RegisterObjectParam("File System Bind Data", fileData);
                    }
                    catch
                    {
                    }
                }
            }

            return result;
        }

        public static IBindCtx CreateBindCtx(FileMode mode, FileAccess access, FileShare share, Boolean throwOnError = true) => CreateBindCtx(GetStorageMode(mode, access, share), throwOnError);

        /// <summary>
        /// Creates an empty bind context and, when mode is given, sets its grfMode through
        /// BIND_OPTS; with throwOnError false a failing SetBindOptions is ignored.
        /// </summary>
        public static IBindCtx CreateBindCtx(STGM? mode = null, Boolean throwOnError = true)
        {
            if (CreateBindCtx(0, out IBindCtx ctx).ThrowOnError(throwOnError) != 0)
            {
                return null;
            }

            if (mode != null)
            {
                var options = new System.Runtime.InteropServices.ComTypes.BIND_OPTS();
                options.cbStruct = Marshal.SizeOf<System.Runtime.InteropServices.ComTypes.BIND_OPTS>();
                options.grfMode = (Int32)mode.Value;

                if (throwOnError)
                {
                    ctx.SetBindOptions(ref options);
                }
                else
                {
                    try
                    {
                        ctx.SetBindOptions(ref options);
                    }
                    catch
                    {
                    }
                }
            }

            return ctx;
        }

        /// <summary>
        /// Wraps an empty native memory stream in a .NET Stream; a null native stream means
        /// allocation failed and becomes OutOfMemoryException or null.
        /// </summary>
        public static Stream CreateMemoryStream(Boolean throwOnError = true)
        {
            System.Runtime.InteropServices.ComTypes.IStream unmanaged = CreateNativeMemoryStream();

            if (unmanaged is null)
            {
                if (throwOnError)
                {
                    throw new OutOfMemoryException();
                }

                return null;
            }

            return new StreamOnIStream(unmanaged);
        }

        public static System.Runtime.InteropServices.ComTypes.IStream CreateNativeMemoryStream() => SHCreateMemStream(IntPtr.Zero, 0);

        /// <summary>
        /// Gives sited a site for the duration of action and clears it afterwards, even when action
        /// throws. If either object is null, or sited does not implement IObjectWithSite, action
        /// simply runs.
        /// </summary>
        public static void WithSite(Object sited, Object site, Action action, Boolean throwOnError = true)
        {
            if (action is null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            if (site is null || sited is null)
            {
                action();
                return;
            }

            var so = sited as ShellN.IObjectWithSite;

            if (so != null)
            {
                // A failing SetSite with throwOnError set throws before action runs, so nothing
                // needs undoing.
                so.SetSite(site).ThrowOnError(throwOnError);
            }

            try
            {
                action();
            }
            finally
            {
                if (so != null)
                {
                    // Setting the site to null releases the reference the object took on it.
                    so.SetSite(null).ThrowOnError(throwOnError);
                }
            }
        }

        /// <summary>
        /// Same as the Action form, returning the function's result.
        /// </summary>
        public static T WithSite<T>(Object sited, Object site, Func<T> func, Boolean throwOnError = true)
        {
            if (func is null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            if (site is null || sited is null)
            {
                return func();
            }

            var so = sited as ShellN.IObjectWithSite;

            if (so != null)
            {
                so.SetSite(site).ThrowOnError(throwOnError);
            }

            try
            {
                return func();
            }
            finally
            {
                if (so != null)
                {
                    so.SetSite(null).ThrowOnError(throwOnError);
                }
            }
        }

        /// <summary>
        /// Index -1 makes ExtractIcon return the number of icons in the file instead of a handle.
        /// </summary>
        public static Int32 ExtractIconsCount(String iconFilePath)
        {
            if (iconFilePath is null)
            {
                throw new ArgumentNullException(nameof(iconFilePath));
            }

            return ExtractIcon(IntPtr.Zero, iconFilePath, -1).ToInt32();
        }

        /// <summary>
        /// Only the large icon is requested, at the given size; the handle belongs to the caller,
        /// and zero comes back on a tolerated failure.
        /// </summary>
        public static IntPtr ExtractIcon(String iconFilePath, Int32 index, Int32 size = 0, GILIN flags = GILIN.GIL_NONE, Boolean throwOnError = true)
        {
            if (iconFilePath is null)
            {
                throw new ArgumentNullException(nameof(iconFilePath));
            }

            if (SHDefExtractIcon(iconFilePath, index, flags, out IntPtr large, IntPtr.Zero, size).ThrowOnError(throwOnError) != 0)
            {
                return IntPtr.Zero;
            }

            return large;
        }

        /// <summary>
        /// Opens a notification delivered under SHCNRF_NewDelivery: the lock gives the event and a
        /// pointer to two PIDLs, which are read into ShellItemIdList values while locked. The
        /// returned handle must go to ChangeNotificationUnlock; zero means the lock failed and the
        /// outputs are cleared.
        /// </summary>
        public static IntPtr ChangeNotificationLock(IntPtr changeHandle, Int32 processId, out ShellItemIdList idList1, out ShellItemIdList idList2, out SHCNE @event)
        {
            idList1 = null;
            idList2 = null;

            IntPtr lockHandle = SHChangeNotification_Lock(changeHandle, processId, out IntPtr ppidl, out @event);

            if (lockHandle == IntPtr.Zero)
            {
                @event = 0;
                return IntPtr.Zero;
            }
            if (ppidl != IntPtr.Zero)
            {
                idList1 = ShellItemIdList.FromPointer(Marshal.ReadIntPtr(ppidl), Int32.MaxValue, false);
                // The second PIDL pointer sits one pointer width after the first.
                idList2 = ShellItemIdList.FromPointer(Marshal.ReadIntPtr(ppidl + IntPtr.Size), Int32.MaxValue, false);
            }

            return lockHandle;
        }

        public static Boolean ChangeNotificationUnlock(IntPtr @lock) => SHChangeNotification_Unlock(@lock);

        public static Boolean ChangeNotifyDeregister(UInt32 id) => SHChangeNotifyDeregister(id);

        /// <summary>
        /// Always adds SHCNRF_NewDelivery, so messages must be read through ChangeNotificationLock.
        /// Each entry's ID list is copied to native memory for the call and freed afterwards.
        /// </summary>
        public static UInt32 ChangeNotifyRegister(IntPtr hwnd, SHCNE events, Int32 message, IEnumerable<ChangeNotifyEntry> entries, SHCNRF flags = SHCNRF.SHCNRF_InterruptLevel | SHCNRF.SHCNRF_ShellLevel)
        {
            flags |= SHCNRF.SHCNRF_NewDelivery;

            var arr = new List<SHChangeNotifyEntry>();

            if (entries != null)
            {
                foreach (ChangeNotifyEntry entry in entries)
                {
                    var item = new SHChangeNotifyEntry();
                    item.fRecursive = entry.IsRecursive;

                    if (entry.IdList != null)
                    {
                        item.pidl = entry.IdList.CopyToPointer();
                    }

                    arr.Add(item);
                }
            }

            try
            {
                // With no entries a single zeroed entry is passed, holding a null PIDL and no
                // recursion.
                return (arr.Count == 0) ? SHChangeNotifyRegister(hwnd, flags, events, message, 1, new SHChangeNotifyEntry[1]) : SHChangeNotifyRegister(hwnd, flags, events, message, arr.Count, arr.ToArray());
            }
            finally
            {
                foreach (SHChangeNotifyEntry item in arr)
                {
                    // Entries without a list hold zero, which FreeCoTaskMem accepts.
                    Marshal.FreeCoTaskMem(item.pidl);
                }
            }
        }

        /// <summary>
        /// Goes through IBindCtxRaw with a raw pointer so the larger BIND_OPTS3 and BIND_OPTS2
        /// layouts can be passed, which the managed IBindCtx signature with BIND_OPTS does not
        /// allow. cbStruct is not set here, so the caller must fill it.
        /// </summary>
        public static Int32 SetBindOptions(this IBindCtx bindContext, BIND_OPTS3 options, Boolean throwOnError = true)
        {
            if (bindContext is null)
            {
                throw new ArgumentNullException(nameof(bindContext));
            }

            var raw = (IBindCtxRaw)bindContext;

            using (var mem = new ShellN.ComMemory((Object)options))
            {
                ShellN.HRESULT hr = raw.SetBindOptions(mem.Pointer);
                return hr.ThrowOnError(throwOnError);
            }
        }

        /// <summary>
        /// Same as above for the BIND_OPTS2 layout.
        /// </summary>
        public static Int32 SetBindOptions(this IBindCtx bindContext, BIND_OPTS2 options, Boolean throwOnError = true)
        {
            if (bindContext is null)
            {
                throw new ArgumentNullException(nameof(bindContext));
            }

            var raw = (IBindCtxRaw)bindContext;

            using (var mem = new ShellN.ComMemory((Object)options))
            {
                ShellN.HRESULT hr = raw.SetBindOptions(mem.Pointer);
                return hr.ThrowOnError(throwOnError);
            }
        }

        /// <summary>
        /// cbStruct is set before the call so the context knows which layout to fill; on success
        /// the memory is read back, otherwise options keeps the zeroed value with cbStruct set.
        /// </summary>
        public static Int32 GetBindOptions(this IBindCtx bindContext, out BIND_OPTS2 options, Boolean throwOnError = true)
        {
            options = new BIND_OPTS2();

            if (bindContext is null)
            {
                throw new ArgumentNullException(nameof(bindContext));
            }

            var raw = (IBindCtxRaw)bindContext;
            options.cbStruct = Marshal.SizeOf<BIND_OPTS2>();

            using (var mem = new ShellN.ComMemory((Object)options))
            {
                ShellN.HRESULT hr = raw.GetBindOptions(mem.Pointer);

                if (hr.IsSuccess)
                {
                    options = mem.ToStructure<BIND_OPTS2>();
                }

                return hr.ThrowOnError(throwOnError);
            }
        }

        /// <summary>
        /// Same as above for the BIND_OPTS3 layout.
        /// </summary>
        public static Int32 GetBindOptions(this IBindCtx bindContext, out BIND_OPTS3 options, Boolean throwOnError = true)
        {
            options = new BIND_OPTS3();

            if (bindContext is null)
            {
                throw new ArgumentNullException(nameof(bindContext));
            }

            var raw = (IBindCtxRaw)bindContext;
            options.cbStruct = Marshal.SizeOf<BIND_OPTS3>();

            using (var mem = new ShellN.ComMemory((Object)options))
            {
                ShellN.HRESULT hr = raw.GetBindOptions(mem.Pointer);

                if (hr.IsSuccess)
                {
                    options = mem.ToStructure<BIND_OPTS3>();
                }

                return hr.ThrowOnError(throwOnError);
            }
        }

        public static Int32 EnsureBindCtxPropertyBag(this IBindCtx bindContext, Boolean throwOnError = true) => EnsureBindCtxPropertyBag(bindContext, out Object store, throwOnError);

        /// <summary>
        /// Returns the object already registered under "SHBindCtxPropertyBag", or creates a memory
        /// property store and registers it there. A failing lookup counts as absent.
        /// </summary>
        public static Int32 EnsureBindCtxPropertyBag(this IBindCtx bindContext, out Object store, Boolean throwOnError = true)
        {
            if (bindContext is null)
            {
                throw new ArgumentNullException(nameof(bindContext));
            }

            store = null;
            Object existing = null;

            try
            {
                bindContext.GetObjectParam("SHBindCtxPropertyBag", out existing);
            }
            catch
            {
            }

            if (existing != null)
            {
                store = existing;
                return 0;
            }

            // The store is created as IPropertyStore, yet AddToBindCtx casts it to IPropertyBag,
            // so the memory store must support both interfaces.
            Int32 hr = MemoryPropertyStore.PSCreateMemoryPropertyStore(typeof(ShellN.IPropertyStore).GUID, out ShellN.IPropertyStore propertyStore).ThrowOnError(throwOnError);

            if (hr != 0)
            {
                return hr;
            }

            store = propertyStore;

            if (throwOnError)
            {
                bindContext.RegisterObjectParam("SHBindCtxPropertyBag", store);
            }
            else
            {
                try
                {
                    bindContext.RegisterObjectParam("SHBindCtxPropertyBag", store);
                }
                catch
                {
                    // With throwOnError false a failed registration returns E_FAIL.
                    return E_FAIL;
                }
            }

            return 0;
        }

        /// <summary>
        /// Writes name = value into the bind context's property bag, creating the bag first if
        /// needed; returns the first failing code.
        /// </summary>
        public static Int32 AddToBindCtx(this IBindCtx bindContext, String name, Object value, Boolean throwOnError = true)
        {
            if (bindContext is null)
            {
                throw new ArgumentNullException(nameof(bindContext));
            }

            if (name is null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            Int32 hr = EnsureBindCtxPropertyBag(bindContext, out Object store, throwOnError);

            if (hr != 0)
            {
                return hr;
            }

            var bag = (ValviVan.Core.WindowsPropertySystem.PropertySystem.IPropertyBag)store;
            Object any = value;
            return bag.Write(name, ref any).ThrowOnError(throwOnError);
        }

        /// <summary>
        /// Objects without IAccessibleObject give E_NOINTERFACE without throwing, whatever
        /// throwOnError says.
        /// </summary>
        public static Int32 SetAccessibleName(this Object obj, String name, Boolean throwOnError = true)
        {
            var accessible = obj as ShellN.IAccessibleObject;

            if (accessible is null)
            {
                return E_NOINTERFACE;
            }

            return accessible.SetAccessibleName(name).ThrowOnError(throwOnError);
        }

        /// <summary>
        /// Native layout of one entry for SHChangeNotifyRegister; the Boolean field marshals as a
        /// 4-byte BOOL.
        /// </summary>
        private struct SHChangeNotifyEntry
        {
            public IntPtr pidl;
            public Boolean fRecursive;
        }

        internal enum SIATTRIBFLAGS
        {
            SIATTRIBFLAGS_AND = 1,
            SIATTRIBFLAGS_OR = 2,
            SIATTRIBFLAGS_APPCOMPAT = 3,
            SIATTRIBFLAGS_MASK = 3,
            SIATTRIBFLAGS_ALLITEMS = 16384,
        }

        /// <summary>
        /// Apartment kinds returned by IComThreadingInfo.GetCurrentApartmentType.
        /// </summary>
        private enum APTTYPE
        {
            APTTYPE_CURRENT = -1,
            APTTYPE_STA = 0,
            APTTYPE_MTA = 1,
            APTTYPE_NA = 2,
            APTTYPE_MAINSTA = 3,
        }

        /// <summary>
        /// A flags enum because its values combine; two names share the value 2.
        /// </summary>
        [Flags]
        internal enum ASSOCF
        {
            ASSOCF_NONE = 0,
            ASSOCF_INIT_NOREMAPCLSID = 1,
            ASSOCF_INIT_BYEXENAME = 2,
            ASSOCF_OPEN_BYEXENAME = 2,
            ASSOCF_INIT_DEFAULTTOSTAR = 4,
            ASSOCF_INIT_DEFAULTTOFOLDER = 8,
            ASSOCF_NOUSERSETTINGS = 16,
            ASSOCF_NOTRUNCATE = 32,
            ASSOCF_VERIFY = 64,
            ASSOCF_REMAPRUNDLL = 128,
            ASSOCF_NOFIXUPS = 256,
            ASSOCF_IGNOREBASECLASS = 512,
            ASSOCF_INIT_IGNOREUNKNOWN = 1024,
            ASSOCF_INIT_FIXED_PROGID = 2048,
            ASSOCF_IS_PROTOCOL = 4096,
            ASSOCF_INIT_FOR_FILE = 8192,
            ASSOCF_IS_FULL_URI = 16384,
            ASSOCF_PER_MACHINE_ONLY = 32768,
        }

        internal enum ASSOCSTR
        {
            ASSOCSTR_COMMAND = 1,
            ASSOCSTR_EXECUTABLE,
            ASSOCSTR_FRIENDLYDOCNAME,
            ASSOCSTR_FRIENDLYAPPNAME,
            ASSOCSTR_NOOPEN,
            ASSOCSTR_SHELLNEWVALUE,
            ASSOCSTR_DDECOMMAND,
            ASSOCSTR_DDEIFEXEC,
            ASSOCSTR_DDEAPPLICATION,
            ASSOCSTR_DDETOPIC,
            ASSOCSTR_INFOTIP,
            ASSOCSTR_QUICKTIP,
            ASSOCSTR_TILEINFO,
            ASSOCSTR_CONTENTTYPE,
            ASSOCSTR_DEFAULTICON,
            ASSOCSTR_SHELLEXTENSION,
            ASSOCSTR_DROPTARGET,
            ASSOCSTR_DELEGATEEXECUTE,
            ASSOCSTR_SUPPORTED_URI_PROTOCOLS,
            ASSOCSTR_PROGID,
            ASSOCSTR_APPID,
            ASSOCSTR_APPPUBLISHER,
            ASSOCSTR_APPICONREFERENCE,
            ASSOCSTR_MAX,
        }

        internal enum ASSOCKEY
        {
            ASSOCKEY_SHELLEXECCLASS = 1,
            ASSOCKEY_APP,
            ASSOCKEY_CLASS,
            ASSOCKEY_BASECLASS,
            ASSOCKEY_MAX
        }

        internal enum ASSOCDATA
        {
            ASSOCDATA_MSIDESCRIPTOR = 1,
            ASSOCDATA_NOACTIVATEHANDLER,
            ASSOCDATA_UNUSED1,
            ASSOCDATA_HASPERUSERASSOC,
            ASSOCDATA_EDITFLAGS,
            ASSOCDATA_VALUE,
            ASSOCDATA_MAX
        }

        internal enum ASSOCENUM
        {
            ASSOCENUM_NONE
        }

        /// <summary>
        /// Native layout for AssocCreateForClasses; pszClass is a raw pointer, so whoever fills it
        /// controls the string memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ASSOCIATIONELEMENT
        {
            public ASSOCCLASS ac;
            public IntPtr hkClass;
            public IntPtr pszClass;
        }

        /// <summary>
        /// Declares IBindCtx only up to GetBindOptions; the vtable order must match, so the first
        /// three methods are listed even though only the last two are called, and PreserveSig keeps
        /// their HRESULTs.
        /// </summary>
        [ComImport, Guid("0000000E-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IBindCtxRaw
        {
            void RegisterObjectBound(Object punk);
            void RevokeObjectBound(Object punk);
            void ReleaseBoundObjects();
            [PreserveSig()]
            ShellN.HRESULT SetBindOptions(IntPtr pbindopts);
            [PreserveSig()]
            ShellN.HRESULT GetBindOptions(IntPtr pbindopts);
        }

        /// <summary>
        /// PreserveSig keeps HRESULTs as return values, so GetApartmentState can test them without
        /// exceptions.
        /// </summary>
        [ComImport, Guid("000001CE-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IComThreadingInfo
        {
            [PreserveSig()]
            Int32 GetCurrentApartmentType(out APTTYPE pAptType);
            [PreserveSig()]
            Int32 GetCurrentThreadType(out UInt32 pThreadType);
            [PreserveSig()]
            Int32 GetCurrentLogicalThreadId(out Guid pguidLogicalThreadId);
            [PreserveSig()]
            Int32 SetCurrentLogicalThreadId([In][MarshalAs(UnmanagedType.LPStruct)] Guid rguid);
        }

        /// <summary>
        /// Next is declared for a single item, the way the EnumerateItems loops call it.
        /// </summary>
        [ComImport, Guid("70629033-E363-4A28-A567-0DB78006E6D7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IEnumShellItems
        {
            [PreserveSig()]
            ShellN.HRESULT Next(Int32 celt, out IShellItem rgelt, out Int32 pceltFetched);
            [PreserveSig()]
            ShellN.HRESULT Skip(Int32 celt);
            [PreserveSig()]
            ShellN.HRESULT Reset();
            [PreserveSig()]
            ShellN.HRESULT Clone(out IEnumShellItems ppenum);
        }

        /// <summary>
        /// The buffer length is in characters; TryGetIconLocation passes the builder's capacity.
        /// </summary>
        [ComImport, Guid("000214FA-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IExtractIconW
        {
            [PreserveSig()]
            ShellN.HRESULT GetIconLocation(GILIN uFlags,
                                        StringBuilder pszIconFile,
                                        Int32 cchMax,
                                        out Int32 piIndex,
                                        out GILOUT pwFlags);
            [PreserveSig()]
            ShellN.HRESULT Extract(String pszFile,
                                        Int32 nIconIndex,
                                        out IntPtr phiconLarge,
                                        out IntPtr phiconSmall,
                                        Int32 nIconSize);
        }

        /// <summary>
        /// SetParentAndItem has no parameters and only holds the vtable slot before
        /// GetParentAndItem; it must not be called.
        /// </summary>
        [ComImport, Guid("B3A4B685-B685-4805-99D9-5DEAD2873236"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IParentAndItem
        {
            void SetParentAndItem();
            [PreserveSig()]
            ShellN.HRESULT GetParentAndItem(out IntPtr ppidlParent, out IShellFolder ppsf, out IntPtr ppidlChild);
        }

        [ComImport, Guid("0000010C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IPersist
        {
            [PreserveSig()]
            ShellN.HRESULT GetClassID(out Guid pClassID);
        }

        /// <summary>
        /// GetClassID is redeclared with new because a ComImport interface does not take base
        /// members into its vtable; the base method must come first.
        /// </summary>
        [ComImport, Guid("1079ACFC-29BD-11D3-8E0D-00C04F6837D5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IPersistIDList : ShellUtilities.IPersist
        {
            [PreserveSig()]
            new ShellN.HRESULT GetClassID(out Guid pClassID);
            [PreserveSig()]
            ShellN.HRESULT SetIDList([In] Byte[] pidl);
            [PreserveSig()]
            ShellN.HRESULT GetIDList(out IntPtr ppidl);
        }

        /// <summary>
        /// Every method keeps its HRESULT as the Int32 return.
        /// </summary>
        [ComImport, Guid("C46CA590-3C3F-11D2-BEE6-0000F805CA57"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IQueryAssociations
        {
            [PreserveSig()]
            Int32 Init(
                    ASSOCF flags,
                    [In, MarshalAs(UnmanagedType.LPWStr)] String pszAssoc,
                    IntPtr hkProgid,
                    IntPtr hwnd);
            [PreserveSig()]
            Int32 GetString(
                    ASSOCF flags,
                    ASSOCSTR str,
                    [In, MarshalAs(UnmanagedType.LPWStr)] String pszExtra,
                    IntPtr pszOut,
                    ref Int32 pcchOut);
            [PreserveSig()]
            Int32 GetKey(
                    ASSOCF flags,
                    ASSOCKEY key,
                    [In, MarshalAs(UnmanagedType.LPWStr)] String pszExtra,
                    out IntPtr phkeyOut);
            [PreserveSig()]
            Int32 GetData(
                    ASSOCF flags,
                    ASSOCDATA data,
                    [In, MarshalAs(UnmanagedType.LPWStr)] String pszExtra,
                    IntPtr pvOut,
                    ref Int32 pcbOut);
            [PreserveSig()]
            Int32 GetEnum(
                    ASSOCF flags,
                    ASSOCENUM assocenum,
                    [In, MarshalAs(UnmanagedType.LPWStr)] String pszExtra,
                    [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid,
                    [Out, MarshalAs(UnmanagedType.IUnknown)] out Object ppvOut);
        }

        /// <summary>
        /// The methods before GetUIObjectOf are declared without parameters only to fill vtable
        /// slots and must not be called.
        /// </summary>
        [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellFolder
        {
            void ParseDisplayName();
            void EnumObjects();
            void BindToObject();
            void BindToStorage();
            void CompareIDs();
            void CreateViewObject();
            void GetAttributesOf();
            [PreserveSig()]
            ShellN.HRESULT GetUIObjectOf(IntPtr hwndOwner,
                                      Int32 cidl,
                                      [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl,
                                      [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid,
                                      IntPtr rgfReserved,
                                      [Out, MarshalAs(UnmanagedType.IUnknown)] out Object ppv);
        }

        /// <summary>
        /// Declared in vtable order up to Compare; every method returns its HRESULT, so failures
        /// come back as codes instead of exceptions.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IShellItem
        {
            [PreserveSig()]
            ShellN.HRESULT BindToHandler([In, Optional, MarshalAs(UnmanagedType.Interface)] IBindCtx pbc,
                                      [In, MarshalAs(UnmanagedType.LPStruct)] Guid bhid,
                                      [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid,
                                      [Out, MarshalAs(UnmanagedType.IUnknown)] out Object ppv);
            [PreserveSig()]
            ShellN.HRESULT GetParent(out IShellItem ppsi);
            [PreserveSig()]
            ShellN.HRESULT GetDisplayName(SIGDN sigdn, out IntPtr ppszName);
            [PreserveSig()]
            ShellN.HRESULT GetAttributes(SFGAO sfgaoMask, out SFGAO psfgaoAttribs);
            [PreserveSig()]
            ShellN.HRESULT Compare(IShellItem psi, SICHINTF hint, out Int32 piOrder);
        }
    }
}
