/*
 * Builds a small tree with hard links inside and outside it, a file symlink and a directory
 * symlink. It then runs the RemoveDir and DirInfo tools, the engine's directory deletion and the
 * file iterator on that tree. The constructor installs the AlphaFileSystemAccess factory before
 * any FileSystem.Instance call and creates all the links, so every test starts with a fresh tree
 * under its own temp folder. Dispose deletes that whole folder through FileSystem.Instance. The
 * expected counts and sizes follow from the byte lengths written in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Alpha;
using GardeNo.HardlinkBackup.RemoveDir;
using GardeNo.Progress;
using Xunit;

namespace GardeNo.Tests.Tools
{
    /// <summary>
    /// RemoveDir and DirInfo on a temp tree: base/{a.txt 100 B, b.txt 200 B, hl_out 400 B (also named outside/hl_out),
    /// link_to_a -> a.txt, link_dir -> outside, sub/{c.txt 300 B, hl_in1 = a.txt, deep/d.txt 50 B}}.
    /// </summary>
    public class ToolsTests : IDisposable
    {
        private readonly string temp = Path.Combine(Path.GetTempPath(), "tools-" + Guid.NewGuid().ToString("N"));
        private readonly string tree, outside;

        public ToolsTests()
        {
            // This must come first, because the link calls below go through FileSystem.Instance.
            FileSystem.InstallFileSystemAccess(AlphaFileSystemAccess.Factory);
            tree = Path.Combine(temp, "base");
            outside = Path.Combine(temp, "outside");
            Directory.CreateDirectory(Path.Combine(tree, "sub", "deep"));
            Directory.CreateDirectory(outside);
            // The last entry climbs out of base into outside, giving a file reachable only through
            // the directory link, so any tool that followed the link would show it.
            foreach (var file in new[] { ("a.txt", 100), ("b.txt", 200), ("hl_out", 400), ("sub/c.txt", 300), ("sub/deep/d.txt", 50), ("../outside/keep.txt", 1) })
                File.WriteAllBytes(Path.Combine(tree, file.Item1), new byte[file.Item2]);
            // sub/hl_in1 shares a.txt's data inside the tree, while hl_out gets its second name
            // outside the tree.
            FileSystem.Instance.CreateHardlink(Path.Combine(tree, "a.txt"), Path.Combine(tree, "sub", "hl_in1"));
            FileSystem.Instance.CreateHardlink(Path.Combine(tree, "hl_out"), Path.Combine(outside, "hl_out"));
            // A relative target is resolved from the link's own folder. The last argument marks
            // the directory link.
            FileSystem.Instance.CreateSymbolicLink("a.txt", Path.Combine(tree, "link_to_a"), false);
            FileSystem.Instance.CreateSymbolicLink(outside, Path.Combine(tree, "link_dir"), true);
        }

        public void Dispose()
        {
            FileSystem.Instance.DeleteDirectory(temp, true);
        }

        [Fact]
        public void RemoveDirDeletesQuietlyAndReportsMissingDirectories()
        {
            // Through the program's Main, which reads the process's command line.
            string exe = new Uri(typeof(RemoveDir).Assembly.CodeBase).LocalPath;
            // On Mono the assembly is handed to the mono launcher rather than started directly.
            bool mono = Type.GetType("Mono.Runtime") != null;
            // -q with the relative name base, which is resolved from the working directory temp.
            var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "-q base")
                { WorkingDirectory = temp, UseShellExecute = false, RedirectStandardOutput = true };
            string output;
            using (var process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child
                // process.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            Assert.Contains("Removing directory 'base' ...", output);
            Assert.Contains("(took ", output);
            Assert.EndsWith("DONE" + Environment.NewLine, output);
            Assert.False(Directory.Exists(tree));
            // The file reachable only through link_dir and the 400-byte outer name of hl_out
            // survive, so only names inside base were removed.
            Assert.True(File.Exists(Path.Combine(outside, "keep.txt")), "the directory link was followed");
            Assert.Equal(400, new FileInfo(Path.Combine(outside, "hl_out")).Length);

            // A relative name: on Linux an absolute path would be read as an option.
            var arguments = new RemoveDirCmdLineArguments("-q missing-" + Guid.NewGuid().ToString("N"));
            // The named directory does not exist, so the arguments are invalid.
            Assert.False(arguments.Valid);
            var resources = new ResourceManager("GardeNo.HardlinkBackup.RemoveDir.Resources", typeof(RemoveDir).Assembly);
            Assert.Contains("does not exist", arguments.GetValidationMessages(resources, "\n"));
        }

        [Fact]
        public void DirInfoPrintsCountsAndSizes()
        {
            // Main is non-public, so it is found by reflection and called with the tree path as
            // its only argument. Console output is captured in a StringWriter and restored in
            // finally.
            var main = Type.GetType("GardeNo.HardlinkBackup.DirInfo.DirInfo, GardeNo.HardlinkBackup.DirInfo", true).GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                main.Invoke(null, new object[] { new[] { tree } });
            }
            finally
            {
                Console.SetOut(console);
            }

            // Splitting on newline and trimming removes any carriage returns before lines are
            // compared.
            var lines = output.ToString().Split('\n').Select(l => l.Trim()).ToArray();
            Assert.Contains("Directories: 3, junctions: 0, directory links: 1", lines);
            // The seven files are a.txt, b.txt, hl_out, link_to_a, c.txt, hl_in1 and d.txt.
            Assert.Contains("Files: 7, file links: 1, hard links: 3", lines);
            Assert.Contains("Files linked inside: 2 (other names in " + tree + ")", lines);
            Assert.Contains("Files linked outside: 1 (other names outside " + tree + ")", lines);
            // 100 + 200 + 300 + 50 = 650. hl_in1 shares a.txt's data, and hl_out also has a name
            // outside the tree.
            Assert.Contains("Size owned by it alone: 650 B (650 B)", lines);    // a.txt once, hl_out not
        }

        [Fact]
        public void DirInfoCountsAnInnerLinkGroupOnceAndOuterLinksNot()
        {
            // CountRealDiskSpace is called by reflection. Its third slot is filled in by the call,
            // so args[2] holds the statistics afterwards.
            var count = Type.GetType("GardeNo.HardlinkBackup.DirInfo.DirInfo, GardeNo.HardlinkBackup.DirInfo", true).GetMethod("CountRealDiskSpace");
            var args = new object[] { tree, null, null, null };
            Assert.Equal(650L, count.Invoke(null, args));
            var statistics = (IFileStatistics)args[2];
            Assert.Equal(1UL, statistics.GetFileCount(FileCountRange.All, FileCompareState.DirectoryInternalHardlink));
            Assert.Equal(1UL, statistics.GetFileCount(FileCountRange.All, FileCompareState.DirectoryInternalHardlinkOrSymlinkTarget));
            Assert.Equal(100UL, statistics.GetFileSize(FileCountRange.All, FileCompareState.DirectoryInternalHardlink));
            // 1150 = 650 + 100 for hl_in1 + 400 for hl_out, because the total counts every name.
            Assert.Equal(1150UL, statistics.TotalFilesSize);

            // The kept scan of the file system is refreshed when names change: b.txt gets an outer name, hl_out loses its.
            FileSystem.Instance.CreateHardlink(Path.Combine(tree, "b.txt"), Path.Combine(outside, "b.txt"));
            // b.txt's 200 bytes now also have a name outside: 650 − 200 = 450.
            Assert.Equal(450L, count.Invoke(null, new object[] { tree, null, null, null }));
            File.Delete(Path.Combine(outside, "hl_out"));
            // hl_out no longer has an outer name, so its 400 bytes count: 450 + 400 = 850.
            Assert.Equal(850L, count.Invoke(null, new object[] { tree, null, null, null }));
        }

        [Fact]
        public void DeleteDirectoryRecursesReportsEachDirectoryAndRemovesLinksOnly()
        {
            var paths = new List<string>();
            // Collects each distinct path the deletion reports, in first-seen order.
            var monitor = new DefaultProgressMonitor((progress, task, pm) =>
            {
                if (task?["path"] is string path && !paths.Contains(path))
                    paths.Add(path);
            }, null);

            FileSystem.Instance.DeleteDirectory(tree, true, monitor);

            // Only real folders are reported, each parent before its children. The contents of
            // link_dir are not reported.
            Assert.Equal(new[] { tree, Path.Combine(tree, "sub"), Path.Combine(tree, "sub", "deep") }, paths);
            Assert.False(Directory.Exists(tree));
            Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
            // Both files in outside survive, so the deletion removed only the links themselves.
            Assert.True(File.Exists(Path.Combine(outside, "hl_out")));
        }

        [Fact]
        public void FileIteratorEntersAndLeavesDirectoriesInNameOrder()
        {
            var iterator = new FileIterator(tree, "base", FileSystem.Instance);
            var walk = new List<string>();
            while (iterator.MoveNext())
            {
                var entry = iterator.Current;
                walk.Add((entry.IsFile ? "  " : entry.IsEntering ? "> " : "< ") + entry.Name.Replace('\\', '/'));
                // Skipping deep right after entering it still yields its leave entry, but not
                // d.txt.
                if (entry.IsEntering && entry.Name.EndsWith("deep"))
                    Assert.True(iterator.SkipCurrentDirectory());
            }

            // At each level, directories come before files and each group is in name order.
            // link_dir is entered and left with no contents listed, and link_to_a appears as a
            // file.
            Assert.Equal(new[]
            {
                "> base", "> base/link_dir", "< base/link_dir",
                "> base/sub", "> base/sub/deep", "< base/sub/deep", "  base/sub/c.txt", "  base/sub/hl_in1", "< base/sub",
                "  base/a.txt", "  base/b.txt", "  base/hl_out", "  base/link_to_a", "< base"
            }, walk);
            // After the full walk, the last completed directory is the root's name.
            Assert.Equal("base", iterator.LastCompletedDirectory);
        }
    }
}
