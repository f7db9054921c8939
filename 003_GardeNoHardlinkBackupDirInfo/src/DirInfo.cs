/*
 * Reports how much disk space a directory tree takes once hard links are considered. Main checks
 * the single path argument, then CountRealDiskSpace walks the tree with a FileIterator and keeps a
 * stack of per-directory statistics, where each finished directory is merged into its parent so
 * the bottom entry ends up with the totals for the whole tree. Each file is classified by where
 * its hard links lie, and its length is added to the real size only when neither of the two link
 * conditions applies. Main then prints counts and sizes from the root statistics and the returned
 * byte count.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GardeNo.IO.FileInfo;
using GardeNo.HardlinkBackup.Engine.FileIterator;
using GardeNo.HardlinkBackup.Engine.FileVariant;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Alpha;
using GardeNo.HardlinkBackup.Engine.IO.Common;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.DirInfo
{
  class DirInfo
  {
    static void Main(string[] args)
    {
      try
      {
        Console.WriteLine(Resources.MSG_APP_VERSION, AssemblyHelper.AssemblyTitle, AssemblyHelper.AssemblyVersionAsString);

        FileSystem.InstallFileSystemAccess(AlphaFileSystemAccess.Factory);

        // Any argument count other than one prints usage and ends without scanning.
        if (args.Length != 1)
        {
          Console.WriteLine(Resources.MSG_APP_USAGE_1, AssemblyHelper.AssemblyTitle);
          Console.WriteLine(Resources.MSG_APP_USAGE_2);
        }
        else
        {
          string directory = args[0];

          Console.Write(Resources.MSG_STEP_ACQUIRE, directory);

          if (!FileSystem.Instance.DirectoryExists(directory))
          {
            throw new DirectoryNotFoundException(directory);
          }

          // A missing hard-link capability only produces a warning and the scan continues. The
          // blank lines break the progress line, so the acquire message is written again.
          if (!FileSystem.Instance.GetFileSystemCapabilities(directory, false).IsSupported(GardeNo.IO.FileAccess.FileSystemCapability.SupportsHardLinkRead))
          {
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine(Resources.WRN_HARDLINK_READ1);
            Console.WriteLine(Resources.WRN_HARDLINK_READ2);
            Console.WriteLine();
            Console.Write(Resources.MSG_STEP_ACQUIRE, directory);
          }

          Stopwatch sw = new Stopwatch();
          sw.Start();
          // Remembering the column lets every progress update, and later the timing text,
          // overwrite the same spot.
          int countLeft = Console.CursorLeft;
          IFileStatistics directoryStatistics;
          int errorCount;
          long size = CountRealDiskSpace(directory, (fs) =>
          {
            Console.CursorLeft = countLeft;
            Console.Write(Resources.MSG_PROGRESS_FILE_COUNT, fs.TotalSubDirsCount, fs.TotalFilesCount);
          }, out directoryStatistics, out errorCount);
          sw.Stop();

          long totalSize = (long)directoryStatistics.TotalFilesSize;
          // This is the size left after removing files classified as DirectoryInternalHardlink.
          long externalSize = totalSize - (long)directoryStatistics.GetFileSize(FileCountRange.VisibleFiles, FileCompareState.DirectoryInternalHardlink);

          Console.CursorLeft = countLeft;
          // The padding to the remaining window width overwrites leftover progress digits.
          Console.WriteLine("(took {0})".FillUpRight(Console.WindowWidth - countLeft - 1), sw.Elapsed.ToNiceString(true));

          Console.WriteLine(Resources.MSG_RESULT_1, directory);
          WriteResultLine(Resources.MSG_RESULT_2, directoryStatistics.TotalSubDirsCount, directoryStatistics.GetFileCount(FileCountRange.VisibleFiles, FileType.DirectoryJunction), directoryStatistics.GetFileCount(FileCountRange.VisibleFiles, FileType.DirectorySymbolicLink));
          WriteResultLine(Resources.MSG_RESULT_3, directoryStatistics.TotalFilesCount, directoryStatistics.GetFileCount(FileCountRange.VisibleFiles, FileType.FileSymbolicLink), directoryStatistics.GetFileCount(FileCountRange.VisibleFiles, FileType.FileHardlink));
          if (errorCount > 0)
          {
            WriteResultLine(Resources.MSG_RESULT_4, errorCount);
          }
          WriteResultLine(Resources.MSG_RESULT_5, directoryStatistics.GetFileCount(FileCountRange.VisibleFiles, FileCompareState.DirectoryInternalHardlink, FileCompareState.DirectoryInternalHardlinkOrSymlinkTarget), directory);
          // Hard-link files outside both internal states, meaning all FileHardlink entries minus
          // the internally classified ones.
          WriteResultLine(Resources.MSG_RESULT_6, directoryStatistics.GetFileCount(FileCountRange.VisibleFiles, FileType.FileHardlink) - directoryStatistics.GetFileCount(FileCountRange.VisibleFiles, FileCompareState.DirectoryInternalHardlink, FileCompareState.DirectoryInternalHardlinkOrSymlinkTarget), directory);
          WriteResultLine(Resources.MSG_RESULT_7, ByteUnitConverter.ConvertByteToByteUnitString(totalSize), ByteUnitConverter.ConvertByteToByteUnitString(totalSize, ByteUnit.Byte));
          WriteResultLine(Resources.MSG_RESULT_8, ByteUnitConverter.ConvertByteToByteUnitString(externalSize), ByteUnitConverter.ConvertByteToByteUnitString(externalSize, ByteUnit.Byte));
          WriteResultLine(Resources.MSG_RESULT_9, ByteUnitConverter.ConvertByteToByteUnitString(size), ByteUnitConverter.ConvertByteToByteUnitString(size, ByteUnit.Byte));
        }
      }
      catch (AggregateException aex)
      {
        // An AggregateException is unpacked so that every inner error gets its own line.
        foreach (Exception ex in aex.InnerExceptions)
        {
          Console.WriteLine(Resources.MSG_ERROR_OCCURRED, ex.Message);
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(Resources.MSG_ERROR_OCCURRED, ex.Message);
      }
    }

    private static void WriteResultLine(string text, params object[] args)
    {
      Console.WriteLine(string.Format(text, args).FillUpLeft(40, ' ', ':'));
    }

    public static long CountRealDiskSpace(string dir, Action<IFileStatistics> callback, out IFileStatistics directoryStatistics, out int errorCount)
    {
      // The full path is needed so that IsParentOrEqual compares paths in the same form as the
      // enumerated link targets.
      dir = FileSystem.Instance.GetFullPath(dir);
      FileIterator fileIterator = new FileIterator(dir, null, FileSystem.Instance);
      long size = 0;
      int i = 0;
      int err = 0;
      var dirStats = new System.Collections.Generic.Stack<Engine.FileVariant.FileStatistics>();
      FileStatistics rootStatistics = null;
      // Directory events go through RunSync and files through RunAsync. File work may therefore
      // run on other threads, which is why dirStats and size are touched only under the lock.
      using (var executionContext = new Threading.AsyncExecutionScope(4))
      {
        executionContext.ParallelOptions.MaxDegreeOfParallelism = 4;

        while (fileIterator.MoveNext())
        {
          IFileInfo fileInfo = fileIterator.Current.FileInfo;

          if (fileIterator.Current.IsDirectory)
          {
            executionContext.RunSync(() =>
            {
              if (fileIterator.Current.IsEntering)
              {
                lock (dirStats)
                {
                  // On the first push the stack holds only this entry, so First() returns it as
                  // the root.
                  dirStats.Push(new FileStatistics());
                  if (rootStatistics == null)
                  {
                    rootStatistics = dirStats.First();
                  }
                }
              }
              else
              {
                lock (dirStats)
                {
                  // The bottom entry is never popped, so it survives as the result read after the
                  // loop.
                  if (dirStats.Count > 1)
                  {
                    var fs = dirStats.Pop();

                    dirStats.Peek().AddSubDirectory(fileInfo.FileType, fs);
                  }
                }
              }
            });
          }
          else
          {
            executionContext.RunAsync(() =>
            {
              // For types other than File and FileHardlink, all three flags keep these defaults,
              // so the entry is recorded as External and its full length is added.
              bool innerLink = false;
              bool outerLink = false;
              bool singleLink = true;

              if (fileInfo.FileType == FileType.File || fileInfo.FileType == FileType.FileHardlink)
              {
                try
                {
                  // Any stops at the first target that returns true. Later targets are not
                  // visited, so outerLink stays false if an outside link would only have come
                  // after that target.
                  singleLink = FileSystem.Instance.EnumerateHardlinks(fileInfo.FilePath).Any(target =>
                    {
                      if (PathUtilities.IsParentOrEqual(dir, target))
                      {
                        innerLink = true;
                        return FileNameComparer.CompareFileNames(fileInfo.FilePath, false, true, target, false, true) >= 0;
                      }
                      else
                      {
                        outerLink = true;
                        return false;
                      }
                    });
                }
                catch
                {
                  // On failure the error is counted and the flags keep whatever was set before the
                  // exception, with singleLink still true.
                  System.Threading.Interlocked.Increment(ref err);
                }
              }

              lock (dirStats)
              {
                // Mapping: an inner link with singleLink gives DirectoryInternalHardlink, an inner
                // link without it gives DirectoryInternalHardlinkOrSymlinkTarget, and anything
                // else gives External.
                dirStats.Peek().AddFile(fileInfo.FileType, innerLink ? singleLink ? FileCompareState.DirectoryInternalHardlink : FileCompareState.DirectoryInternalHardlinkOrSymlinkTarget : FileCompareState.External, (ulong)fileInfo.Length);
                // Example: a 10-byte file with only one outside link sets outerLink and adds 0.
                // With one inner link whose comparison returns below zero, innerLink is true and
                // singleLink false, so all 10 bytes are added.
                size += (innerLink && singleLink) || outerLink ? 0L : fileInfo.Length;
              }
            });
          }

          i++;

          // Progress fires on every 101st entry once the root exists, and the identity cache is
          // cleared at the same time.
          if (callback != null && rootStatistics != null && i > 100)
          {
            callback(rootStatistics);
            IdentityCache.CleanUp();

            i = 0;
          }
        }
      }

      // If no directory was ever entered the stack is empty, so Peek throws and Main's catch
      // reports the error.
      directoryStatistics = dirStats.Peek();
      errorCount = err;

      return size;
    }
  }
}
