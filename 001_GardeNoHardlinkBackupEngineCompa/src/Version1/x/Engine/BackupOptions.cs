/*
 * Holds the per-run settings of a backup: whether a file index is used, rebuilt or created, which
 * link mode is applied, where errored files go, how the run is started and what happens after it
 * finishes. Each setting is a plain field behind a property, so a new instance carries the field
 * defaults shown here. The two index properties translate the run and finish enums to and from
 * zero-based positions. Equals compares all seven fields.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.Compatibility.Version1.x.Engine {

    [Serializable()]
    public class BackupOptions {

        public const string FIXED_ERROR_FILES_DIR = "__Backup Errors";

        /// <summary>
        /// Created once when the type loads, with all defaults. Its properties have public setters,
        /// so any change made through this reference is seen by every holder of it.
        /// </summary>
        public static readonly BackupOptions DEFAULT_BACKUP_OPTIONS = new BackupOptions();

        [Serializable()]
        public enum FinishOptionEnum {
            Nothing, Close, Shutdown, Hibernate, Standby
        };

        /// <summary>
        /// Neither enum field has an initializer, so runOption starts as Manual, its first member,
        /// and finishOption starts as Nothing.
        /// </summary>
        private RunOptionEnum runOption;
        private FinishOptionEnum finishOption;

        private bool useFileIndex = true;
        private bool rebuildFileIndex = true;
        private LinkModeEnum linkMode = LinkModeEnum.HardLink;
        private bool createFileIndex = true;
        private string erroredFilesDirectory = FIXED_ERROR_FILES_DIR;

        public BackupOptions() {
        }

        public bool UseFileIndex {
            get {
                return useFileIndex;
            }
            set {
                useFileIndex = value;
            }
        }

        public bool RebuildFileIndex {
            get {
                return rebuildFileIndex;
            }
            set {
                rebuildFileIndex = value;
            }
        }

        public RunOptionEnum RunOption {
            get {
                return runOption;
            }
            set {
                runOption = value;
            }
        }

        public LinkModeEnum LinkMode {
            get {
                return linkMode;
            }
            set {
                linkMode = value;
            }
        }

        public bool CreateFileIndex {
            get {
                return createFileIndex;
            }
            set {
                createFileIndex = value;
            }
        }

        public string ErroredFilesDirectory {
            get {
                return erroredFilesDirectory;
            }
            set {
                erroredFilesDirectory = value;
            }
        }

        public FinishOptionEnum FinishOption {
            get {
                return finishOption;
            }
            set {
                finishOption = value;
            }
        }

        /// <summary>
        /// Maps RunOption to 0 for Manual, 1 for AutoBackup and 2 for Auto. The getter's default
        /// branch returns 0 for Manual and for any undefined enum value. The setter ignores numbers
        /// outside 0 to 2, so assigning 7 keeps the previous RunOption.
        /// </summary>
        public int RunOptionIndex {
            get {
                switch (RunOption) {
                    default: return 0;
                    case RunOptionEnum.AutoBackup: return 1;
                    case RunOptionEnum.Auto: return 2;
                }
            }
            set {
                switch (value) {
                    case 1: RunOption = RunOptionEnum.AutoBackup; break;
                    case 2: RunOption = RunOptionEnum.Auto; break;
                    case 0: RunOption = RunOptionEnum.Manual; break;
                }
            }
        }

        /// <summary>
        /// Same scheme for FinishOption in enum order, from Nothing at 0 to Standby at 4. Assigning
        /// -1 or 5 leaves FinishOption unchanged, and an undefined enum value reads back as 0.
        /// </summary>
        public int FinishOptionIndex {
            get {
                switch (FinishOption) {
                    default: return 0;
                    case FinishOptionEnum.Close: return 1;
                    case FinishOptionEnum.Shutdown: return 2;
                    case FinishOptionEnum.Hibernate: return 3;
                    case FinishOptionEnum.Standby: return 4;
                }
            }
            set {
                switch (value) {
                    case 1: FinishOption = FinishOptionEnum.Close; break;
                    case 2: FinishOption = FinishOptionEnum.Shutdown; break;
                    case 3: FinishOption = FinishOptionEnum.Hibernate; break;
                    case 4: FinishOption = FinishOptionEnum.Standby; break;
                    case 0: FinishOption = FinishOptionEnum.Nothing; break;
                }
            }
        }

        /// <summary>
        /// Value equality over all seven fields, with the directory string compared ordinally, so
        /// two default instances are equal. For anything that is not a BackupOptions, including
        /// null, it falls back to reference equality and returns false.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is BackupOptions opt) {
                return (true
                    && (this.useFileIndex == opt.useFileIndex)
                    && (this.rebuildFileIndex == opt.rebuildFileIndex)
                    && (this.runOption == opt.runOption)
                    && (this.linkMode == opt.linkMode)
                    && (this.createFileIndex == opt.createFileIndex)
                    && (this.erroredFilesDirectory == opt.erroredFilesDirectory)
                    && (this.finishOption == opt.finishOption)
                );
            }
            return base.Equals(obj);
        }

        [Serializable()]
        public enum RunOptionEnum {
            Manual, AutoBackup, Auto
        };

        [Serializable()]
        public enum LinkModeEnum {
            /// <summary>
            /// The explicit values fix each mode's underlying integer regardless of member order.
            /// </summary>
            NoLink = 0, HardLink = 1, LinkScript = 2
        }
    }
}
