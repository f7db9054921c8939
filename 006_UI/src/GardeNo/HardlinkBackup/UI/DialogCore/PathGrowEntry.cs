using System;
using System.Collections;
using GardeNo.UI.Controls;

namespace GardeNo.HardlinkBackup.UI.DialogCore
{
    /// <summary>
    /// One include or exclude pattern of a source directory's filter list; the list grows a new empty entry
    /// when the last one is filled in.
    /// </summary>
    public sealed class PathGrowEntry : GrowEntry
    {
        private readonly IList owningList;
        private readonly Func<string, string> choosePath;
        private string path;
        private bool include;

        public PathGrowEntry(IList owningList, Func<string, string> choosePath, string path = null, bool include = false)
            : base(owningList, () => new PathGrowEntry(owningList, choosePath))
        {
            this.owningList = owningList;
            this.choosePath = choosePath;
            this.path = path;
            this.include = include;
        }

        public string Path
        {
            get { return path; }
            set { path = value; FirePropertyChanged(nameof(Path)); }
        }

        public bool Include
        {
            get { return include; }
            set { include = value; FirePropertyChanged(nameof(Include)); }
        }

        /// <summary>Removes the entry from its list; the last (empty) entry stays.</summary>
        public void Remove()
        {
            if (owningList.IndexOf(this) < owningList.Count - 1)
            {
                owningList.Remove(this);
            }
            else
            {
                Path = null;
            }
        }

        /// <summary>Lets the user pick the path.</summary>
        public void ChoosePath()
        {
            string chosen = choosePath?.Invoke(Path);
            if (chosen != null)
            {
                Path = chosen;
            }
        }
    }
}
