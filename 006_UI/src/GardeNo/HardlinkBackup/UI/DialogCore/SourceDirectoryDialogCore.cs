/*
 * Edits a source directory on a clone, so the caller's object changes only when Save runs. Open
 * copies the source and remembers the caller's callback and whether the entry is new. It also
 * turns the four pattern arrays into two editable lists of PathGrowEntry objects, each ending with
 * one entry that has no pattern. Save reads the lists back into the clone, copies the clone into
 * the original and hands the original to the callback. Open must run before Save, because Save
 * writes to the original field that Open sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.UI.Base;

namespace GardeNo.HardlinkBackup.UI.DialogCore
{
    /// <summary>
    /// Edits one source directory (path, name and filters) on a working copy; Save writes it back and calls
    /// the caller's action.
    /// </summary>
    public class SourceDirectoryDialogCore : AbstractFeature
    {
        /// <summary>
        /// Directory include and exclude patterns share this one list, told apart by each entry's
        /// Include flag; Save splits them again.
        /// </summary>
        private readonly ObservableCollection<PathGrowEntry> directoryFilters = new ObservableCollection<PathGrowEntry>();
        private readonly ObservableCollection<PathGrowEntry> fileFilters = new ObservableCollection<PathGrowEntry>();
        private SourceDirectoryTO original;
        /// <summary>
        /// The working copy the view binds to; Open replaces it with a clone of the given source.
        /// </summary>
        private SourceDirectoryTO sourceDirectory = new SourceDirectoryTO();
        private bool isNewDirectory;
        private bool allowSingleRoot;
        private bool isSingleRootDirectory;
        private Action<SourceDirectoryTO, bool> sourceUpdatedAction;

        public Func<string, string> ChooseFolderFunction { get; set; }

        public Func<string, string, string> ChooseFileFunction { get; set; }

        public ObservableCollection<PathGrowEntry> DirectoryFilters => directoryFilters;

        public ObservableCollection<PathGrowEntry> FileFilters => fileFilters;

        public SourceDirectoryTO SourceDirectory => sourceDirectory;

        /// <summary>The names the source may take (restore: the folders of the backup set), or null for any.</summary>
        public IList<string> ValidNames { get; private set; }

        public bool ShowOnlyValidNames => ValidNames != null;

        /// <summary>A single mirror source is copied to the target root itself and so has no name.</summary>
        public bool IsSingleRootDirectory
        {
            get { return isSingleRootDirectory; }
            // The flag sticks only while Open allowed single roots: with allowSingleRoot false,
            // setting true still leaves it false.
            set { isSingleRootDirectory = value && allowSingleRoot; FirePropertyChanged(nameof(IsSingleRootDirectory)); }
        }

        public bool AllowSingleRoot => allowSingleRoot;

        public void Open(SourceDirectoryTO source, bool newDir, bool allowSingleRoot, Action<SourceDirectoryTO, bool> sourceUpdatedAction, IEnumerable<string> validNames)
        {
            original = source;
            isNewDirectory = newDir;
            // Stored before IsSingleRootDirectory is set below, because that setter reads this
            // field.
            this.allowSingleRoot = allowSingleRoot;
            this.sourceUpdatedAction = sourceUpdatedAction;
            ValidNames = validNames?.ToList();
            sourceDirectory = (SourceDirectoryTO)source.Clone();
            // Only an existing source whose name is null or empty starts as single root; a new one
            // never does.
            IsSingleRootDirectory = allowSingleRoot && !newDir && string.IsNullOrEmpty(source.Name);

            // The chooser lambdas read the sourceDirectory field when they are called, so they
            // start from the clone's current path; with no chooser function set they return null.
            Fill(directoryFilters, sourceDirectory.Filter.DirectoryIncludePatterns, sourceDirectory.Filter.DirectoryExcludePatterns,
                path => ChooseFolderFunction?.Invoke(path ?? sourceDirectory.EffectivePath));
            Fill(fileFilters, sourceDirectory.Filter.FileIncludePatterns, sourceDirectory.Filter.FileExcludePatterns,
                path => ChooseFileFunction?.Invoke(sourceDirectory.EffectivePath, path));

            FirePropertyChanged(nameof(SourceDirectory));
            FirePropertyChanged(nameof(ShowOnlyValidNames));
            FirePropertyChanged(nameof(ValidNames));
            FirePropertyChanged(nameof(AllowSingleRoot));
        }

        private static void Fill(ObservableCollection<PathGrowEntry> list, string[] includes, string[] excludes, Func<string, string> choose)
        {
            list.Clear();
            foreach (string pattern in includes)
                list.Add(new PathGrowEntry(list, choose, pattern, true));
            foreach (string pattern in excludes)
                list.Add(new PathGrowEntry(list, choose, pattern, false));
            // Includes come first, then excludes, then one entry with no pattern.
            list.Add(new PathGrowEntry(list, choose));
        }

        /// <summary>
        /// Blank entries, such as the trailing empty one, are dropped and the rest are trimmed:
        /// entries " *.tmp " and "" with Include true give { "*.tmp" }.
        /// </summary>
        private static string[] Patterns(IEnumerable<PathGrowEntry> list, bool include) =>
            list.Where(e => e.Include == include && !string.IsNullOrWhiteSpace(e.Path)).Select(e => e.Path.Trim()).ToArray();

        /// <summary>Takes the edited values over into the source directory and reports it to the opener.</summary>
        public void Save()
        {
            if (IsSingleRootDirectory)
            {
                // A single-root source has no name, so a name typed before choosing single root is
                // cleared here.
                sourceDirectory.Name = null;
            }
            sourceDirectory.Filter.DirectoryIncludePatterns = Patterns(directoryFilters, true);
            sourceDirectory.Filter.DirectoryExcludePatterns = Patterns(directoryFilters, false);
            sourceDirectory.Filter.FileIncludePatterns = Patterns(fileFilters, true);
            sourceDirectory.Filter.FileExcludePatterns = Patterns(fileFilters, false);
            // Copies into the object the caller passed to Open, so the callback receives the
            // caller's own instance together with the new-entry flag from Open.
            original.CopyFrom(sourceDirectory);
            sourceUpdatedAction?.Invoke(original, isNewDirectory);
        }
    }
}
