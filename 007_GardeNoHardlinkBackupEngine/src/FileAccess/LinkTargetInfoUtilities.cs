/*
 * Finds the target path of a reparse point from its AlphaFS LinkTargetInfo. It gives null for
 * entries that are not reparse points, for links without a usable name, and whenever an exception
 * occurs.
 */
using System;

using Alphaleonis.Win32.Filesystem;
using File = Alphaleonis.Win32.Filesystem.File;

using GardeNo.Utilities;
using GardeNo.HardlinkBackup.Engine.IO;

namespace GardeNo.HardlinkBackup.Engine.FileAccess
{
    internal static class LinkTargetInfoUtilities
    {
        public static String CreateTargetPath(String longFullPath, FileSystemEntryInfo entry)
        {
            try
            {
                LinkTargetInfo target = entry.IsReparsePoint
                    ? File.GetLinkTargetInfo(longFullPath, PathFormat.LongFullPath)
                    : null;

                if (target == null)
                    return null;

                String name = target.CreateTargetPath();

                if (name == null)
                    return null;

                // A relative symbolic link is combined with the short form of the link's parent
                // directory and then normalized.
                if (target is SymbolicLinkTargetInfo && ((SymbolicLinkTargetInfo)target).LinkType ==
                    SymbolicLinkType.Relative)
                    return PathUtilities.NormalizePath(PathUtilities.CombinePaths(
                        PathUtilities.GetParentPath(longFullPath, false).GetShortPath(), name));

                return target.CreateTargetPath();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers PrintName and otherwise uses SubstituteName with a leading \??\ cut off, so
        /// \??\C:\data becomes C:\data. Names that are blank or whitespace count as missing.
        /// </summary>
        private static String CreateTargetPath(this LinkTargetInfo linkTargetInfo)
        {
            if (!String.IsNullOrWhiteSpace(linkTargetInfo.PrintName))
                return linkTargetInfo.PrintName.GetShortPath();

            if (!String.IsNullOrWhiteSpace(linkTargetInfo.SubstituteName))
            {
                String s = linkTargetInfo.SubstituteName;

                if (s.StartsWith(@"\??\"))
                    s = s.Substring(4);

                return s.GetShortPath();
            }

            return null;
        }
    }
}
