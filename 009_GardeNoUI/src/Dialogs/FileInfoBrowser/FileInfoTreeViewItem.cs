/*
 * Extends the row into a tree node with a parent link, a child collection and lazy loading. A
 * folder starts with one loading placeholder child so the tree offers an expander; the first Add
 * replaces it and marks the node loaded, and Clear can put it back. Checked state flows both ways:
 * a definite value set on a node is pushed to all its descendants, and each change makes the
 * parent recompute from its children, becoming null when they disagree. Expanding a node also
 * expands all its ancestors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GardeNo.IO.FileInfo;
using GardeNo.UI.Resources;
using GardeNo.Utilities;

namespace GardeNo.UI.Dialogs.FileInfoBrowser
{
    public class FileInfoTreeViewItem : FileInfoItem
    {
        /// <summary>
        /// Shared by every file node and every placeholder; nothing here ever adds to it or clears
        /// it, so it stays empty.
        /// </summary>
        private static readonly ObservableCollection<FileInfoTreeViewItem> emptyObservableCollection = new ObservableCollection<FileInfoTreeViewItem>();
        private readonly FileInfoTreeViewItem? parent;
        private readonly ObservableCollection<FileInfoTreeViewItem> childs;
        private Boolean isExpanded;
        private Boolean childsLoaded;

        /// <summary>
        /// Used for the virtual root and for loading placeholders: SubLoading gets the shared empty
        /// collection, anything else gets its own empty collection without a placeholder. These
        /// nodes have no parent and start expanded.
        /// </summary>
        public FileInfoTreeViewItem(String name, FileType fileType = FileType.FileOrDirectory)
                : base(null, name)
        {
            isExpanded = true;
            childs = fileType == FileType.SubLoading ? emptyObservableCollection : new ObservableCollection<FileInfoTreeViewItem>();
        }

        private FileInfoTreeViewItem(FileInfoTreeViewItem parent, IFileInfo value, String? name = null)
                : base(value, name)
        {
            ArgumentChecker.CheckNotNull(parent, nameof(parent));

            this.parent = parent;
            // Folders get a placeholder child so the expander shows before anything is listed;
            // other types share the empty collection.
            if (value.FileType == FileType.FileOrDirectory)
            {
                this.childs = new ObservableCollection<FileInfoTreeViewItem>();
                this.childs.Add(new FileInfoTreeViewItem(CommonResources.Msg_Loading, FileType.SubLoading));
            }
            else
            {
                this.childs = emptyObservableCollection;
            }
        }

        public override FileType FileType
        {
            get
            {
                // Without an entry the type is inferred: a node holding the shared empty
                // collection is a placeholder, and any other such node, such as the virtual root,
                // is a directory.
                return FileInfo is null ? (ReferenceEquals(childs, emptyObservableCollection) ? FileType.SubLoading : FileType.FileOrDirectory) : FileInfo.FileType;
            }
        }

        public ObservableCollection<FileInfoTreeViewItem> Children
        {
            get
            {
                return childs;
            }
        }
        public Boolean IsLoaded
        {
            get
            {
                return childsLoaded;
            }
        }

        public Boolean IsInitiallySelected
        {
            get
            {
                return parent is null;
            }
        }
        public Boolean IsFolderOpen
        {
            get
            {
                return this.FileType.IsDirectory() && this.isExpanded && IsValid;
            }
        }
        public Boolean IsFolderClosed
        {
            get
            {
                return this.FileType.IsDirectory() && !this.isExpanded && IsValid;
            }
        }
        public Boolean IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                if (value != this.isExpanded)
                {
                    this.isExpanded = value;
                    FirePropertyChanged(nameof(IsExpanded));
                    FirePropertyChanged(nameof(IsFolderOpen));
                    FirePropertyChanged(nameof(IsFolderClosed));
                }

                // This runs even when the value did not change, so setting true on a deep node
                // expands the whole chain of ancestors; the XAML binds it two-way to the
                // container's IsExpanded.
                if (isExpanded && parent is not null)
                {
                    parent.IsExpanded = true;
                }
            }
        }

        protected override void OnValidateChanged(Boolean valid)
        {
            base.OnValidateChanged(valid);

            // Becoming valid restores the placeholder and the unloaded state, so the next
            // expansion lists the folder again; becoming invalid drops all children without adding
            // a placeholder.
            if (valid)
            {
                Clear(true);
            }
            else
            {
                Clear(false);
                // Clear(false) marks the node loaded, so the flag has to be reset afterwards.
                childsLoaded = false;
            }
            FirePropertyChanged(nameof(IsFolderOpen));
            FirePropertyChanged(nameof(IsFolderClosed));
        }

        public void AddAll(IEnumerable<IFileInfo> childs)
        {
            ArgumentChecker.CheckNotNull(childs, nameof(childs));
            ArgumentChecker.CheckTrue(FileType == FileType.FileOrDirectory, "Add on non-directory item.");

            // Replaces all children and marks the node loaded first so the Add calls below do not
            // clear again; each child inherits this node's checked state.
            this.childs.Clear();
            this.childsLoaded = true;
            foreach (IFileInfo child in childs)
            {
                this.Add(child);
            }
        }

        public FileInfoTreeViewItem Add(IFileInfo child, String? name = null, Boolean? isChecked = null)
        {
            ArgumentChecker.CheckNotNull(child, nameof(child));
            ArgumentChecker.CheckTrue(FileType == FileType.FileOrDirectory, "Add on non-directory item.");

            // The first Add after construction or after Clear(true) removes the placeholder.
            if (!childsLoaded)
            {
                this.childs.Clear();
                this.childsLoaded = true;
            }

            // The node is put in childs before its state is set, so the parent recomputation it
            // triggers sees it together with the siblings added earlier. Without an explicit value
            // the child copies this node's state, which may be null.
            FileInfoTreeViewItem result = new FileInfoTreeViewItem(this, child, name);

            this.childs.Add(result);
            result.IsChecked = isChecked.HasValue ? isChecked : this.IsChecked;
            return result;            
        }

        public void Clear(Boolean resetLoaded)
        {
            if (!ReferenceEquals(childs, emptyObservableCollection))
            {
                childs.Clear();
            }
            // Example: Clear(true) on a folder leaves one placeholder and IsLoaded false, while
            // Clear(false) leaves no children and IsLoaded true.
            childsLoaded = !resetLoaded;
            if (resetLoaded && this.FileType == FileType.FileOrDirectory)
            {
                childs.Add(new FileInfoTreeViewItem(CommonResources.Msg_Loading, FileType.SubLoading));
            }
            FirePropertyChanged(nameof(IsLoaded));
        }

        /// <inheritdoc/>
        protected override Boolean SetIsChecked(Boolean? value)
        {
            // Returns false so the base IsChecked setter fires no second notification; the private
            // overload raises its own.
            SetIsChecked(value, true, true);
            return false;
        }

        private Boolean SetIsChecked(Boolean? value, Boolean applyTochildsRecursive, Boolean applyToParentRecursive)
        {
            if (base.SetIsChecked(value))
            {
                // Null is not pushed down, so a parent that turns indeterminate keeps its
                // children's states. Children are told not to recompute this node, which avoids
                // one parent pass per child.
                if (applyTochildsRecursive && value.HasValue && childs is not null)
                {
                    foreach (FileInfoTreeViewItem child in childs)
                    {
                        child.SetIsChecked(value, true, false);
                    }
                }

                if (applyToParentRecursive && parent is not null)
                {
                    // This walks upward, because the parent's own change recomputes its parent in
                    // turn.
                    parent.CheckIsThreeStateFromChilds();
                }
                FirePropertyChanged(nameof(IsChecked));
                return false;
            }
            return false;
        }

        private void CheckIsThreeStateFromChilds()
        {
            // Example: children true, true, false give null; true, true give true; no children at
            // all leave null.
            Boolean? others = null;
            if (childs is not null)
            {
                for (Int32 x = 0; x < childs.Count; x++)
                {
                    Boolean? isChecked = childs[x].IsChecked;
                    if (x == 0)
                    {
                        others = isChecked;
                    }
                    else
                    {
                        if (others != isChecked)
                        {
                            others = null;
                            break;
                        }
                    }
                }
                // Children are not touched, so the computed summary does not overwrite them, and
                // propagation continues upward.
                SetIsChecked(others, false, true);
            }
        }
    }
}
