/*
 * Declares the COM interfaces and shell functions behind a folder picker that has two routes,
 * chosen with IsVistaFolderDialogSupported. The newer route drives the common item dialog through
 * IFileDialog and reads results as IShellItem paths. The older route fills BROWSEINFO for
 * SHBrowseForFolder, talks to the dialog through BFFM messages, and turns the returned ID list
 * into a path with SHGetPathFromIDList before freeing it through IMalloc.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using GardeNo.UI.Dialogs.Interop;

namespace GardeNo.UI.Dialogs.Interop
{
    /// <summary>The shell's common file dialog (Vista and later); slots the folder dialog does not use take plain pointers.</summary>
    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFileDialog
    {
        /// <summary>
        /// Methods follow the native vtable order after the IUnknown slots, with Show from the
        /// native base interface first; moving, removing or inserting one would call the wrong
        /// native function. PreserveSig makes a cancel come back as a non-zero HRESULT instead of a
        /// thrown COMException.
        /// </summary>
        [PreserveSig] int Show(IntPtr parent);
        void SetFileTypes(uint cFileTypes, IntPtr rgFilterSpec);
        void SetFileTypeIndex(uint iFileType);
        void GetFileTypeIndex(out uint piFileType);
        void Advise(IntPtr pfde, out uint pdwCookie);
        void Unadvise(uint dwCookie);
        /// <summary>
        /// SetOptions replaces the whole flag set, so keeping the dialog's defaults means OR-ing
        /// the FOS_ flags into the value GetOptions returns.
        /// </summary>
        void SetOptions(uint fos);
        void GetOptions(out uint pfos);
        void SetDefaultFolder(IShellItem psi);
        void SetFolder(IShellItem psi);
        void GetFolder(out IShellItem ppsi);
        void GetCurrentSelection(out IShellItem ppsi);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string pszName);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string pszTitle);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string pszText);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
        void GetResult(out IShellItem ppsi);
        void AddPlace(IShellItem psi, int fdap);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string pszDefaultExtension);
        void Close([MarshalAs(UnmanagedType.Error)] int hr);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(IntPtr pFilter);
    }

    /// <summary>Adds controls to a common file dialog; only AddText is used, the slots before it keep the order.</summary>
    [ComImport, Guid("e6fdd21a-163f-4975-9c8c-a69f1ba37034"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFileDialogCustomize
    {
        void EnableOpenDropDown(int dwIDCtl);
        void AddMenu(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
        void AddPushButton(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
        void AddComboBox(int dwIDCtl);
        void AddRadioButtonList(int dwIDCtl);
        void AddCheckButton(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel, bool bChecked);
        void AddEditBox(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszText);
        void AddSeparator(int dwIDCtl);
        void AddText(int dwIDCtl, [MarshalAs(UnmanagedType.LPWStr)] string pszText);
    }

    /// <summary>
    /// GetDisplayName with SIGDN_FILESYSPATH fails for an item without a file system path, and
    /// without PreserveSig that failure is thrown as a COMException.
    /// </summary>
    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem
    {
        void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem ppsi);
        /// <summary>
        /// The marshaler copies the returned name and frees the native string with CoTaskMemFree,
        /// the release the shell expects.
        /// </summary>
        void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
        void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
        void Compare(IShellItem psi, uint hint, out int piOrder);
    }

    /// <summary>
    /// The COM task allocator; Free releases ID lists such as those from SHBrowseForFolder and
    /// SHGetSpecialFolderLocation.
    /// </summary>
    [ComImport, Guid("00000002-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMalloc
    {
        [PreserveSig] IntPtr Alloc(int cb);
        [PreserveSig] IntPtr Realloc(IntPtr pv, int cb);
        [PreserveSig] void Free(IntPtr pv);
        [PreserveSig] int GetSize(IntPtr pv);
        [PreserveSig] int DidAlloc(IntPtr pv);
        [PreserveSig] void HeapMinimize();
    }

    /// <summary>The shell's file open dialog object.</summary>
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
    internal class NativeFileOpenDialog
    {
    }
}

namespace GardeNo.UI.Dialogs
{
    /// <summary>Shell functions and constants of the folder dialog (Windows only).</summary>
    internal static class Win32
    {
        /// <summary>
        /// Capacity for the StringBuilder given to SHGetPathFromIDList, which writes up to MAX_PATH
        /// characters including the terminator.
        /// </summary>
        public const int MAX_PATH = 260;
        /// <summary>
        /// BIF_ flags go into BROWSEINFO.ulFlags of the older dialog, FOS_ flags into
        /// IFileDialog.SetOptions.
        /// </summary>
        public const uint BIF_RETURNONLYFSDIRS = 0x0001, BIF_NEWDIALOGSTYLE = 0x0040, BIF_NONEWFOLDERBUTTON = 0x0200;
        public const uint FOS_PICKFOLDERS = 0x0020, FOS_FORCEFILESYSTEM = 0x0040, FOS_FILEMUSTEXIST = 0x1000;
        /// <summary>
        /// The value is above int.MaxValue, so it stays uint to match the unsigned parameter of
        /// GetDisplayName.
        /// </summary>
        public const uint SIGDN_FILESYSPATH = 0x80058000;

        /// <summary>
        /// The first two arrive as notifications in the browse callback; the other two are sent to
        /// the dialog window with SendMessage.
        /// </summary>
        public enum BffmValues : uint
        {
            BFFM_INITIALIZED = 1,
            BFFM_SELCHANGED = 2,
            BFFM_ENABLEOK = 0x0465,
            BFFM_SETSELECTION = 0x0467
        }

        /// <summary>
        /// A delegate stored in BROWSEINFO.lpfn must stay referenced until SHBrowseForFolder
        /// returns, or the garbage collector may collect it while the dialog still calls back.
        /// </summary>
        public delegate int BrowseCallbackProc(IntPtr hwnd, BffmValues msg, IntPtr lParam, IntPtr lpData);

        /// <summary>
        /// Field order and types must match the native BROWSEINFO exactly; CharSet.Unicode makes
        /// the string fields wide, matching the wide SHBrowseForFolder the Unicode import binds to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BROWSEINFO
        {
            public IntPtr hwndOwner;
            /// <summary>
            /// IntPtr.Zero roots the tree at the desktop; otherwise this holds an ID list, e.g. one
            /// from SHGetSpecialFolderLocation.
            /// </summary>
            public IntPtr pidlRoot;
            public string displayName;
            public string lpszTitle;
            public uint ulFlags;
            public BrowseCallbackProc lpfn;
            /// <summary>
            /// Handed back unchanged as lpData in every callback call.
            /// </summary>
            public IntPtr lParam;
            public int iImage;
        }

        /// <summary>True on Windows Vista and later, where the common item dialog picks folders.</summary>
        public static bool IsVistaFolderDialogSupported()
        {
            // Later Windows releases report 6 or more and pass too; any non-NT platform gives
            // false.
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
        }

        public static IShellItem GetShellItemForPath(string path)
        {
            // typeof(IShellItem).GUID reads the Guid attribute, so the object comes back as
            // IShellItem; with PreserveSig false a failing HRESULT, e.g. for a path that does not
            // exist, is thrown instead of returning null.
            Guid iid = typeof(IShellItem).GUID;
            return SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid);
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetActiveWindow();

        /// <summary>
        /// This overload carries a path string in lParam, as BFFM_SETSELECTION does with a non-zero
        /// wParam; the IntPtr overload serves numeric or ID-list lParams such as BFFM_ENABLEOK.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, BffmValues msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, BffmValues msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Environment.SpecialFolder values equal the shell's folder ids, so they pass straight
        /// through; a failure comes back as the returned HRESULT, and the list must be freed
        /// through IMalloc.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, Environment.SpecialFolder nFolder, ref IntPtr ppidl);

        /// <summary>
        /// Returns IntPtr.Zero when the user cancels; otherwise the caller owns the returned ID
        /// list.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHBrowseForFolder(ref BROWSEINFO lpbi);

        /// <summary>
        /// Returns false for an item with no file system path; pszPath needs a capacity of
        /// MAX_PATH.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath);

        /// <summary>
        /// With PreserveSig false the HRESULT becomes an exception and the out pointer becomes the
        /// return value.
        /// </summary>
        [DllImport("shell32.dll", PreserveSig = false)]
        public static extern IMalloc SHGetMalloc();

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.Interface)]
        private static extern IShellItem SHCreateItemFromParsingName(string pszPath, IntPtr pbc, ref Guid riid);
    }

    /// <summary>Texts of the folder dialog (no resource file exists; each text is its name).</summary>
    internal static class Res
    {
        public const string DialogOldFailedToGetRootLocation = "DialogOldFailedToGetRootLocation";
    }
}
