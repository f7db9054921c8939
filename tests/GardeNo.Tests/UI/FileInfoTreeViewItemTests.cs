/*
 * Checks that adding files to a checked folder of the file browser tree leaves the folder checked
 * and gives each new child the checked state too.
 */
using System;
using System.IO;
using GardeNo.IO.FileInfo;
using GardeNo.UI.Dialogs.FileInfoBrowser;
using Xunit;

namespace GardeNo.Tests.UI
{
    /// <summary>The file browser tree: checked state of folders and the children loaded into them.</summary>
    public class FileInfoTreeViewItemTests
    {
        /// <summary>
        /// Builds a file entry under the temp folder with size 10 and the current time, so no file
        /// has to exist on disk.
        /// </summary>
        private static IFileInfo File(string name) =>
            FileInfoFactory.CreateFileInfo(FileType.File, Path.Combine(Path.GetTempPath(), name), DateTime.Now, 10L);

        [Fact]
        public void ChildrenLoadedIntoCheckedFolderKeepItChecked()
        {
            FileInfoTreeViewItem root = new FileInfoTreeViewItem("root");
            root.IsChecked = true;
            FileInfoTreeViewItem a = root.Add(File("a.txt"));
            FileInfoTreeViewItem b = root.Add(File("b.txt"));
            Assert.Equal(true, root.IsChecked);
            Assert.Equal(true, a.IsChecked);
            Assert.Equal(true, b.IsChecked);
        }
    }
}
