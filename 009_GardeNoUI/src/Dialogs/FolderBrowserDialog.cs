/*
 * Folder picker that runs the newer COM file dialog in folder mode when Win32 reports it is
 * available, and the classic SHBrowseForFolder otherwise. Both paths read Description and
 * SelectedPath as the starting state and, on success, write the chosen file-system path back to
 * SelectedPath. RootFolder and ShowNewFolderButton affect only the classic dialog, and
 * UseDescriptionForTitle only the newer one. Native resources are released in finally blocks on
 * both paths.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using GardeNo.UI.Dialogs.Interop;
using System.Windows;
using System.Windows.Interop;
using GardeNo.UI.Utilities;

namespace GardeNo.UI.Dialogs
{
    /// <summary>
    /// These attributes only supply information to design-time tools and property grids; they do
    /// not change how the dialog runs.
    /// </summary>
    [Designer("System.Windows.Forms.Design.FolderBrowserDialogDesigner, System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [Description("Prompts the user to select a folder.")]
    [DefaultProperty("SelectedPath")]
    [DefaultEvent("HelpRequest")]
    public sealed class FolderBrowserDialog
    {
        private String description;
        private String selectedPath;
        private Environment.SpecialFolder rootFolder;
        private Boolean showNewFolderButton;
        private Boolean useDescriptionForTitle;

        /// <summary>
        /// Initialisiert eine neue Instanz der Klasse
        /// </summary>
        public FolderBrowserDialog()
        {
            Reset();
        }

        [Browsable(false)]
        public static Boolean IsVistaFolderDialogSupported
        {
            get
            {
                return Win32.IsVistaFolderDialogSupported();
            }
        }

        [Localizable(true)]
        [Browsable(true)]
        [DefaultValue("")]
        [Category("Folder Browsing")]
        [Description("The descriptive text displayed above the tree view control in the dialog box, or below the list view control in the Vista style dialog.")]
        public String Description
        {
            get
            {
                // The getter maps null to empty; OnBeforeVistaDialog reads the field directly and
                // checks for null or empty itself.
                return description ?? String.Empty;
            }
            set
            {
                description = value;
            }
        }

        [Browsable(true)]
        [Localizable(false)]
        [Category("Folder Browsing")]
        [Description("The root folder where the browsing starts from. This property has no effect if the Vista style dialog is used.")]
        public Environment.SpecialFolder RootFolder
        {
            get
            {
                return rootFolder;
            }
            set
            {
                rootFolder = value;
            }
        }

        [Localizable(true)]
        [Browsable(true)]
        [DefaultValue("")]
        [Category("Folder Browsing")]
        [Description("The path selected by the user.")]
        [Editor("System.Windows.Forms.Design.SelectedPathEditor, System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(System.Drawing.Design.UITypeEditor))]
        public String SelectedPath
        {
            get
            {
                // Serves as both the initial selection and the result; a dialog run that returns
                // false leaves it unchanged.
                return selectedPath ?? String.Empty;
            }
            set
            {
                selectedPath = value;
            }
        }

        [Browsable(true)]
        [DefaultValue(true)]
        [Localizable(false)]
        [Category("Folder Browsing")]
        [Description("A value indicating whether the New Folder button appears in the folder browser dialog box. This property has no effect if the Vista style dialog is used; in that case, the New Folder button is always shown.")]
        public Boolean ShowNewFolderButton
        {
            get
            {
                return showNewFolderButton;
            }
            set
            {
                showNewFolderButton = value;
            }
        }

        [DefaultValue(false)]
        [Category("Folder Browsing")]
        [Description("A value that indicates whether to use the value of the Description property as the dialog title for Vista style dialogs. This property has no effect on old style dialogs.")]
        public Boolean UseDescriptionForTitle
        {
            get
            {
                return useDescriptionForTitle;
            }
            set
            {
                useDescriptionForTitle = value;
            }
        }

        /// <summary>
        /// Defaults: no description, an empty selection, Desktop as the classic root, the
        /// new-folder button shown, and the description not used as the title.
        /// </summary>
        public void Reset()
        {
            this.description = String.Empty;
            this.UseDescriptionForTitle = false;

            this.selectedPath = String.Empty;
            this.RootFolder = Environment.SpecialFolder.Desktop;
            this.ShowNewFolderButton = true;
        }


        public Boolean? ShowDialog()
        {
            return this.ShowDialog(null);
        }

        public Boolean? ShowDialog(Window? owner)
        {
            // A WPF owner is turned into its native handle through WindowInteropHelper; without an
            // owner, the handle comes from Win32.GetActiveWindow.
            IntPtr hWndOwner = owner == null ? Win32.GetActiveWindow() : new WindowInteropHelper(owner).Handle;

            // Both branches return a definite bool, so the nullable result is never null here.
            return IsVistaFolderDialogSupported
                    ? this.RunDialogVista(hWndOwner)
                    : this.RunDialogOld(hWndOwner);
        }


        private Boolean RunDialogVista(IntPtr hWndOwner)
        {
            IFileDialog? dialog = null;

            try
            {
                // The COM dialog object is released in finally, even when showing the dialog or
                // reading the result throws.
                dialog = (IFileDialog)new NativeFileOpenDialog();

                this.OnBeforeVistaDialog(dialog);

                int hr = dialog.Show(hWndOwner);
                // A negative HRESULT means failure. This one specific code makes the method return
                // false, and every other code becomes an exception from Marshal.GetExceptionForHR.
                if (hr < 0)
                {
                    if ((UInt32)hr == 0x800704C7)
                    {
                        return false;
                    }
                    else
                    {
                        throw Marshal.GetExceptionForHR(hr);
                    }
                }

                this.OnAfterVistaDialog(dialog);
                return true;
            }
            finally
            {
                if (dialog != null)
                {
                    // FinalReleaseComObject drops all runtime references at once, so the object
                    // must not be used afterwards.
                    Marshal.FinalReleaseComObject(dialog);
                }
            }
        }


        private Boolean RunDialogOld(IntPtr hWndOwner)
        {
            IntPtr pidlRoot = IntPtr.Zero;
            IntPtr pidlSelected = IntPtr.Zero;

            // SHGetSpecialFolderLocation returns zero on success. When the configured root cannot
            // be resolved the Desktop is tried instead, and the method throws only if both fail.
            if (Win32.SHGetSpecialFolderLocation(hWndOwner, this.RootFolder, ref pidlRoot) != 0
                    && Win32.SHGetSpecialFolderLocation(hWndOwner, Environment.SpecialFolder.Desktop, ref pidlRoot) != 0)
            {
                throw new InvalidOperationException(Res.DialogOldFailedToGetRootLocation);
            }
            try
            {
                Win32.BROWSEINFO bi = new Win32.BROWSEINFO();
                bi.hwndOwner = hWndOwner;
                // The callback preselects SelectedPath and enables OK only for file-system
                // folders.
                bi.lpfn = new Win32.BrowseCallbackProc(this.BrowseCallbackProc);
                bi.lpszTitle = this.Description;
                bi.pidlRoot = pidlRoot;
                // A buffer of MAX_PATH null characters for the dialog to write the display name
                // into.
                bi.displayName = new String('\0', Win32.MAX_PATH);
                // Limits the choice to file-system folders and uses the new dialog style; the
                // new-folder button is removed only when ShowNewFolderButton is false.
                bi.ulFlags = Win32.BIF_RETURNONLYFSDIRS | Win32.BIF_NEWDIALOGSTYLE;
                if (!this.ShowNewFolderButton)
                {
                    bi.ulFlags |= Win32.BIF_NONEWFOLDERBUTTON;
                }

                // Returns an item ID list for the chosen folder, or zero when nothing was chosen.
                pidlSelected = Win32.SHBrowseForFolder(ref bi);
                if (pidlSelected != IntPtr.Zero)
                {
                    StringBuilder sb = new StringBuilder(Win32.MAX_PATH);
                    // Converts the ID list into a path of at most MAX_PATH characters.
                    Win32.SHGetPathFromIDList(pidlSelected, sb);
                    this.SelectedPath = sb.ToString();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                // The root ID list is freed through the shell allocator and the selected one with
                // FreeCoTaskMem, which does nothing for a zero pointer, so both exits are covered.
                IMalloc pMalloc = Win32.SHGetMalloc();
                pMalloc.Free(pidlRoot);
                Marshal.ReleaseComObject(pMalloc);
                Marshal.FreeCoTaskMem(pidlSelected);
            }
        }

        private void OnBeforeVistaDialog(IFileDialog dialog)
        {
            // A description becomes either the window title or a text control added through
            // IFileDialogCustomize with control id 0.
            if (!String.IsNullOrEmpty(this.description))
            {
                if (this.UseDescriptionForTitle)
                {
                    dialog.SetTitle(this.description);
                }
                else
                {
                    IFileDialogCustomize customize = (IFileDialogCustomize)dialog;
                    customize.AddText(0, this.description);
                }
            }

            // Sets folder-picking mode, limited to file-system items that exist.
            dialog.SetOptions(Win32.FOS_PICKFOLDERS | Win32.FOS_FORCEFILESYSTEM | Win32.FOS_FILEMUSTEXIST);

            // Example: for C:\Data\Reports, where C:\Data exists, the dialog opens in C:\Data with
            // Reports as the name. If the parent is missing or the path has no parent, the whole
            // path goes into the name box.
            if (!String.IsNullOrEmpty(this.selectedPath))
            {
                String? directoryName = Path.GetDirectoryName(this.selectedPath);
                if (directoryName is null || !Directory.Exists(directoryName))
                {
                    dialog.SetFileName(this.selectedPath);
                }
                else
                {
                    String fileName = Path.GetFileName(this.selectedPath);
                    dialog.SetFolder(Win32.GetShellItemForPath(directoryName));
                    dialog.SetFileName(fileName);
                }
            }
        }

        private void OnAfterVistaDialog(IFileDialog dialog)
        {
            // in pick folders mode, the returned shell item will be a folder itself
            // no need to check FOS_PICKFOLDERS the way the WinAPICodePack does that.
            IShellItem result;
            dialog.GetResult(out result);
            // The chosen path is written straight into the field, bypassing the property setter.
            result.GetDisplayName(Win32.SIGDN_FILESYSPATH, out this.selectedPath);
        }


        private Int32 BrowseCallbackProc(IntPtr hWnd, Win32.BffmValues msg, IntPtr lParam, IntPtr lpData)
        {
            switch (msg)
            {
                // Sent once the dialog exists; wParam 1 tells the dialog that lParam is a path
                // string rather than an ID list.
                case Win32.BffmValues.BFFM_INITIALIZED:
                    if (this.SelectedPath.Length != 0)
                    {
                        Win32.SendMessage(hWnd, Win32.BffmValues.BFFM_SETSELECTION, new IntPtr(1), this.SelectedPath);
                    }
                    break;
                // lParam carries the ID list of the new selection; OK is enabled only when that
                // selection maps to a file-system path.
                case Win32.BffmValues.BFFM_SELCHANGED:
                    if (lParam != IntPtr.Zero)
                    {
                        StringBuilder sb = new StringBuilder(Win32.MAX_PATH);
                        Boolean validPath = Win32.SHGetPathFromIDList(lParam, sb);
                        Win32.SendMessage(hWnd, Win32.BffmValues.BFFM_ENABLEOK, IntPtr.Zero, validPath ? new IntPtr(1) : IntPtr.Zero);
                    }
                    break;
            }
            return 0; // always returns 0;
        }

    }
}
