/*
 * Shows a lazily loaded folder tree beside a list of the selected folder's files, each entry with
 * a checkbox whose state comes from the optional filter. Expanding a node lists its direct entries
 * through FileAccess the first time, and selecting a folder node also rebuilds Files with just its
 * files. A failed listing marks the node invalid, so a later expansion tries again. Changing the
 * filter re-derives the checked state of loaded nodes and listed files. User clicks are copied
 * into the item and reported through CheckedChanged. FileAccess must be set before SetRoot or any
 * expansion, because every listing dereferences it.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using GardeNo.IO.FileAccess;
using GardeNo.IO.FileInfo;
using GardeNo.IO.FileInfoFilter;
using System.Windows;
using System.Windows.Controls.Primitives;
using GardeNo.Utilities;

namespace GardeNo.UI.Dialogs.FileInfoBrowser
{
    /// <summary>
    /// Interaction logic for FileInfoBrowserPanel.xaml
    /// </summary>
    public partial class FileInfoBrowserPanel : UserControl
    {
        /// <summary>
        /// DisplayFiles defaults to true; the XAML binds the visibility of the splitter and of the
        /// file list to it, so false leaves only the tree visible.
        /// </summary>
        public static readonly DependencyProperty DisplayFilesProperty = DependencyProperty.Register("DisplayFiles", typeof(Boolean), typeof(FileInfoBrowserPanel), new PropertyMetadata(true));
        /// <summary>
        /// Invisible parent of the top-level nodes; its Children collection is the tree's
        /// ItemsSource through RootTreeViewItems, so adding to it is what puts root nodes on
        /// screen.
        /// </summary>
        private readonly FileInfoTreeViewItem virtualRoot;
        private readonly ObservableCollection<FileInfoItem> fileInfos;
        /// <summary>
        /// Backing delegate for CheckedChanged; the checkbox handler invokes it directly instead of
        /// going through the event.
        /// </summary>
        private Action<IFileInfo, Boolean?>? checkedChanged;
        private IFileAccessInfoRead? fileAccess;
        private IFileInfoFilter? fileInfoFilter;

        /// <summary>
        /// Initialisiert eine neue Instanz der Klasse
        /// </summary>
        public FileInfoBrowserPanel()
        {
            virtualRoot = new FileInfoTreeViewItem("");
            fileInfos = new ObservableCollection<FileInfoItem>();
            InitializeComponent();
        }

        /// <summary>
        /// Tritt ein, wenn der Status der Auswahl einer Datei oder eines Verzeichnisses geändert wurde
        /// </summary>
        public event Action<IFileInfo, Boolean?>? CheckedChanged
        {
            add
            {
                checkedChanged += value;
            }
            remove
            {
                if (checkedChanged is not null)
                { 
                    checkedChanged -= value;
                }
            }
        }

        /// <summary>
        /// Ruft die Möglichkeiten auf das lokale Dateisystem ab oder legt diese fest
        /// </summary>
        public IFileAccessInfoRead? FileAccess
        {
            get
            {
                return fileAccess;
            }
            set
            {
                fileAccess = value;
            }
        }

        /// <summary>
        /// Ruft den zum Filtern von Dateinamen verwendeten <see cref="IFileInfoFilter"/> ab oder legt diesen fest
        /// </summary>
        public IFileInfoFilter? FileInfoFilter
        {
            get
            {
                return fileInfoFilter;
            }
            set
            {
                // Only a different filter instance triggers re-evaluation, and assigning the same
                // object again changes nothing, so call UpdateCheckedFromFilter after changing a
                // filter in place.
                if (!ReferenceEquals(fileInfoFilter, value))
                {
                    fileInfoFilter = value;

                    ApplyCheckedFromFilter();
                    // Overwrites the checked state of every root node, every loaded descendant and
                    // every listed file with what the new filter yields.
                    ApplyCheckedFromViewType();
                }
            }
        }

        /// <summary>
        /// Wendet den aktuell eingestellten Dateifilter auf die angezeigten Verzeichnisknoten an
        /// </summary>
        public void UpdateCheckedFromFilter()
        {
            ApplyCheckedFromFilter();
            ApplyCheckedFromViewType();
        }

        /// <summary>
        /// Ruft den virtuellen Rootknoten ab
        /// </summary>
        public FileInfoTreeViewItem VirtualRoot
        {
            get
            {
                return virtualRoot;
            }
        }

        /// <summary>
        /// Ruft eine Liste mit aktuell angezeigten <see cref="FileInfoItem"/>-Objekten ab
        /// </summary>
        public ObservableCollection<FileInfoItem> Files
        {
            get
            {
                return fileInfos;
            }
        }

        /// <summary>
        /// Ruft eine Liste der obersten Verzeichnis- und/oder Dateiknoten ab
        /// </summary>
        public ObservableCollection<FileInfoTreeViewItem> RootTreeViewItems
        {
            get
            {
                return virtualRoot.Children;
            }
        }

        /// <summary>
        /// Ruft einen Wert ab der angibt, ob anstatt der Verzeichnisknoten nur Dateiknoten angezeigt werden sollen
        /// </summary>
        public Boolean DisplayFiles
        {
            get
            {
                return (Boolean)GetValue(DisplayFilesProperty);
            }
            set
            {
                SetValue(DisplayFilesProperty, value);
            }
        }

        /// <summary>
        /// Setzt das erste anzuzeigende Wurzelelement
        /// </summary>
        /// <param name="name">Der Anzeigename des Knotens</param>
        /// <param name="path">Der Pfad des Knotens</param>
        public void SetRoot(String name, String path)
        {
            // Clear(true) empties the virtual root and, because it is a directory item, adds a
            // loading placeholder; the first Add below removes that placeholder and marks the root
            // loaded.
            virtualRoot.Clear(true);

            IFileInfo fileInfo;
            try
            {
                // Any exception from the lookup, including one caused by an unset FileAccess, goes
                // to the catch below.
                fileInfo = FileInfoFileAccessFactory.CreateFileInfo(FileAccess!.GetFileSystemEntryInfo(path, false), FileAccess);
                virtualRoot.Add(fileInfo, name, Filter(fileInfo));
            }
            catch
            {
                // The fallback entry has directory type, the minimum date and size zero, and is
                // marked invalid, so the node still shows under its name and expanding it later
                // retries the lookup.
                fileInfo = FileInfoFactory.CreateFileInfo(FileType.FileOrDirectory, path, DateTime.MinValue, 0);
                virtualRoot.Add(fileInfo, name, Filter(fileInfo)).MakeInvalid();
            }

            ApplyCheckedFromFilter();
        }

        /// <summary>
        /// TreeViewItem.Expanded bubbles up from nested items, so the original source, not the
        /// sender, is the item that was actually expanded.
        /// </summary>
        private void HandleExpanded(Object sender, RoutedEventArgs e)
        {
            FileInfoTreeViewItem? childNode = ((TreeViewItem)e.OriginalSource).DataContext as FileInfoTreeViewItem;
            HandleExpanded(childNode);
        }

        private void HandleExpanded(FileInfoTreeViewItem? childNode)
        {
            if (childNode is null)
            {
                return;
            }
            
            // An earlier failure is retried here: a successful lookup calls MakeValid, which
            // resets the children to a single loading placeholder so that the load below runs
            // again.
            if (!childNode.IsValid)
            {
                // revalidate
                try
                {
                    IFileInfo fileInfo = FileInfoFileAccessFactory.CreateFileInfo(FileAccess!.GetFileSystemEntryInfo(childNode.Path!, false), FileAccess);
                    childNode.MakeValid(fileInfo);
                }
                catch
                {
                    // bleibt invalid.
                }
            }

            // Loading happens once per valid folder; loading placeholders and files never get past
            // this check.
            if (childNode.IsValid
                    && !childNode.IsLoaded
                    && childNode.FileType == FileType.FileOrDirectory)
            {
                // load current children (only first hierarchy, not deeper types)
                try
                {
                    // Clear(false) removes the placeholder and marks the node loaded, so the Add
                    // calls below append instead of clearing again; each child starts with its own
                    // filter result as its checked state.
                    childNode.Clear(false);
                    foreach (IFileInfo child in FileAccess!.ListFileSystemEntries(childNode.Path!, true, false, true, null, false)
                            .Select(x => FileInfoFileAccessFactory.CreateFileInfo(x, FileAccess)))
                    {
                        childNode.Add(child, null, Filter(child));
                    }
                }
                catch
                {
                    // invalid
                    childNode.MakeInvalid();
                }
            }
        }

        
        /// <summary>
        /// Yields true when no filter is set and otherwise whether the filter returns a non-null
        /// result for the entry; it never yields null, so filtered items start fully checked or
        /// unchecked, never indeterminate.
        /// </summary>
        private Boolean? Filter(IFileInfo fileInfo)
        {
            if (fileInfoFilter is not null)
            {
                return fileInfoFilter.Filter(fileInfo, null, null) is not null;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// A selected folder is first loaded like an expansion, then Files is always emptied, so an
        /// invalid folder shows an empty list.
        /// </summary>
        private void HandleSelected(Object sender, RoutedEventArgs e)
        {
            FileInfoTreeViewItem? targetNode = ((TreeViewItem)e.OriginalSource).DataContext as FileInfoTreeViewItem;
            if (targetNode is not null 
                    && targetNode.FileType == FileType.FileOrDirectory)
            {
                HandleExpanded(targetNode);
                Files.Clear();
                if (targetNode.IsValid)
                {
                    try
                    {
                        foreach (IFileInfo fileInfo in FileAccess!.ListFileSystemEntries(targetNode.Path!, true, true, true, null, false)
                                .Select(x => FileInfoFileAccessFactory.CreateFileInfo(x, FileAccess)))
                        {
                            // Directories in the listing are skipped, so the list shows only
                            // files, each checked according to the filter.
                            if (fileInfo.FileType.IsFile())
                            {
                                Files.Add(new FileInfoItem(fileInfo) { IsChecked = Filter(fileInfo) });
                            }
                        }
                    }
                    catch
                    {
                        // If the listing fails, Files holds whatever was added before the failure
                        // and the node is marked invalid.
                        targetNode.MakeInvalid();
                    }
                }
            }
        }

        /// <summary>
        /// Re-derives checked states from the top down. Setting a tree node pushes its value to its
        /// children, which then get their own filter result, and each child change makes the parent
        /// recompute. A folder therefore ends up indeterminate when its loaded children disagree.
        /// </summary>
        private void ApplyCheckedFromViewType()
        {
            foreach (FileInfoTreeViewItem node in virtualRoot.Children)
            {
                ApplyCheckedFromFilter(node);
            }
            foreach (FileInfoItem file in fileInfos)
            {
                file.IsChecked = Filter(file.FileInfo);
            }
        }


        /// <summary>
        /// Applies the filter to every root node and its loaded descendants.
        /// </summary>
        private void ApplyCheckedFromFilter()
        {
            foreach (FileInfoTreeViewItem node in virtualRoot.Children)
            {
                ApplyCheckedFromFilter(node);
            }
        }

        /// <summary>
        /// Only loaded nodes are walked into; an unloaded folder holds just the loading
        /// placeholder, which has no entry to filter.
        /// </summary>
        private void ApplyCheckedFromFilter(FileInfoTreeViewItem node)
        {
            node.IsChecked = Filter(node.FileInfo);

            if (node.IsLoaded)
            {
                foreach (FileInfoTreeViewItem child in node.Children)
                {
                    ApplyCheckedFromFilter(child);
                }
            }
        }

        /// <summary>
        /// The checkboxes are bound OneWay, so a click changes only the control, and this handler
        /// copies the new state into the bound item; for tree items that assignment also cascades
        /// to children and parents. When code changes an item and the binding updates the control,
        /// the item already holds the same value, so nothing is copied or reported and changes do
        /// not loop.
        /// </summary>
        private void _Checkbox_CheckChanged(Object sender, RoutedEventArgs e)
        {
            ToggleButton element = (ToggleButton)sender;

            FileInfoItem? fileInfoItem = element.DataContext as FileInfoItem;
            if (fileInfoItem is not null && fileInfoItem.IsChecked != element.IsChecked)
            {
                if (checkedChanged is not null)
                {
                    // The state is stored before listeners run, so a handler that reads the item
                    // sees the new value.
                    fileInfoItem.IsChecked = element.IsChecked;
                    checkedChanged(fileInfoItem.FileInfo!, element.IsChecked);
                }
                else
                {
                    fileInfoItem.IsChecked = element.IsChecked;
                }
            }
        }
    }
}
