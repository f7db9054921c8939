/*
 * Builds localized notification text about one finished backup job. It does this by replacing
 * brace-delimited variables in a template with values taken from the job's definition, its target
 * backup sets and its summary statistics. Each variable is a BackupMessageCommand, and
 * constructing one registers it in a shared static table, which the static fields below and the
 * static constructor fill when the type is first used. GenerateMessage hands the template to a
 * TextVariableReplacer, which calls back into GetBackupMessageVariableValue for each name; that
 * method looks the name up and evaluates the command against this instance. Static helpers parse
 * and look up single commands in text, and nested types format error entries and describe
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Globalization;
using GardeNo.Worker.Error;
using GardeNo.Utilities;
using GardeNo.HardlinkBackup.Engine.Workers.Backup;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Utilities.Extensions;
using GardeNo.HardlinkBackup.Engine.Workers.Scan;
using System.Resources;
using GardeNo.UI.Utilities;
using GardeNo.HardlinkBackup.Engine.Resources;
using System.IO;
using AlphaFS = Alphaleonis.Win32.Filesystem;
using BackupOperation = GardeNo.HardlinkBackup.Engine.Workers.Backup.BackupOperation;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
    /// <summary>
    /// Helper-Class for generating messages concerning a certain backup job.
    /// </summary>
    public class BackupMessageHelper
    {
        /// <summary>
        /// This Array contains the name of all commands that are currently used by the HardLinkBackup programm.
        /// </summary>
        public static readonly string[] USED_TVR_FUNCTIONS = new string[] { "TVR", "Function1", "Function2", "Function3", "Function4", "Function5", "Function6", "Function7", "Function8", "Function9",
                                                                  "Function10", "Function11", "Function12", "Function13", "Function14", "Function15", "Function16",
                                                                  "Function17", "Function18" };

        /// <summary>
        /// Shared localizer over the service error and service resource tables. The code here only
        /// ever takes a Copy bound to the helper's Culture before localizing, so this base
        /// instance's culture is not used for error text.
        /// </summary>
        private static readonly ObjectLocalizer serviceMessageLocalizer = new ObjectLocalizer(new ResourceManager[] { 
                                                                                                                        ServiceErrorMessageResources.ResourceManager,
                                                                                                                        HardLinkBackupServiceResource.ResourceManager });
        /// <summary>
        /// Registry of every command, keyed by the name exactly as passed to the constructor; the
        /// default comparer makes lookups case-sensitive. Both dictionaries must be declared before
        /// the command fields: static initializers run in textual order and each
        /// BackupMessageCommand constructor adds itself here, so a later declaration would leave
        /// the dictionary null at that point.
        /// </summary>
        private static readonly Dictionary<string, BackupMessageCommand> commands = new Dictionary<string, BackupMessageCommand>();
        /// <summary>
        /// Maps upper-cased aliases to the registered command name. GetCommandAt consults it but
        /// GetBackupMessageVariableValue does not, so aliases resolve only when parsing commands,
        /// not during message generation.
        /// </summary>
        private static readonly Dictionary<string, string> commandsAlias = new Dictionary<string, string>();

        /// <summary>
        /// Read-only view over the same dictionary, so commands registered later, including custom
        /// ones, are visible through Commands.
        /// </summary>
        private static readonly DictionaryIndexedTypeReadOnlyProperty<string, BackupMessageCommand> commandsProperty = new DictionaryIndexedTypeReadOnlyProperty<string, BackupMessageCommand>(commands);

        /// <summary>
        /// Definition file name passed through PathUtilities.GetFileName with false, or an empty
        /// string when the definition has no file name.
        /// </summary>
        public static readonly BackupMessageCommand HBD = new BackupMessageCommand("HBD", delegate(BackupMessageHelper e)
        {
            if (e.BackupDefinition.FileName != null)
                return PathUtilities.GetFileName(e.BackupDefinition.FileName, false);
            else
                return string.Empty;
        });

        public static readonly BackupMessageCommand HBD_FULL = new BackupMessageCommand("HBDFull", delegate(BackupMessageHelper e) 
        {
            if(e.BackupDefinition.FileName != null)
                return e.BackupDefinition.FileName;
            else
                return string.Empty;
        });

        /// <summary>
        /// Renders the sources with SourceDirectoriesToString using resource patterns;
        /// Environment.NewLine is the directory separator, so each source ends up on its own line.
        /// </summary>
        public static readonly BackupMessageCommand SOURCES = new BackupMessageCommand("Source", delegate(BackupMessageHelper e) 
        {
            return e.SourceDirectoriesToString(BackupResources.MSG_SOURCE_PATTERN, BackupResources.MSG_SOURCE_FILTERSETDEF_PATTERN, Environment.NewLine, BackupResources.MSG_SOURCE_FILTERSETDEF_SEPRATOR);
        });

        /// <summary>
        /// Returns the source directories as an array instead of formatted text.
        /// </summary>
        public static readonly BackupMessageCommand SOURCE_LIST = new BackupMessageCommand("SourceList", delegate(BackupMessageHelper e)
        {
            return e.BackupDefinition.SourceDirectories.ToArray();
        });

        public static readonly BackupMessageCommand TARGET = new BackupMessageCommand("Target", delegate(BackupMessageHelper e) 
        {
            return e.BackupDefinition.TargetDirectory;
        });

        public static readonly BackupMessageCommand TARGET2 = new BackupMessageCommand("Target2", delegate(BackupMessageHelper e)
        {
            return e.BackupDefinition.TargetDirectory2;
        });

        /// <summary>
        /// Both this and the next command format the summary's end time, not the current clock,
        /// using Culture's "d" short date and "t" short time patterns.
        /// </summary>
        public static readonly BackupMessageCommand ENDDATE = new BackupMessageCommand("SystemDate", delegate(BackupMessageHelper e) 
        {
            return e.BackupSummary.EndTime.ToString("d", e.Culture);
        });

        public static readonly BackupMessageCommand ENDTIME = new BackupMessageCommand("SystemTime", delegate(BackupMessageHelper e) 
        {
            return e.BackupSummary.EndTime.ToString("t", e.Culture);
        });

        /// <summary>
        /// Elapsed time is EndTime minus StartTime. The trailing resource string lands in the
        /// params aliases array, so it registers an upper-cased alias for this command; the two
        /// duration commands below do the same.
        /// </summary>
        public static readonly BackupMessageCommand BACKUPDURATION = new BackupMessageCommand("BackupDuration", delegate(BackupMessageHelper e)
        {
            return e.BackupSummary.EndTime.Subtract(e.BackupSummary.StartTime).ToNiceString(true, e.Culture);
        },
        BackupResources.MSG_BACKUP_DURATION);

        public static readonly BackupMessageCommand SCANDURATION = new BackupMessageCommand("ScanDuration", delegate(BackupMessageHelper e) 
        {
            // Duration as summed by the statistics over every scan operation kind.
            return e.BackupSummary.OperationStatistics.GetDuration<ScanOperation>(ScanOperationExtension.ALL_SCAN_OPERATIONS).ToNiceString(true, e.Culture);
        },
        BackupResources.MSG_SCAN_DURATION);

        public static readonly BackupMessageCommand COPYLINKDURATION = new BackupMessageCommand("CopylinkDuration", delegate(BackupMessageHelper e) 
        {
            // Covers both file-creating and directory-creating operations, joined with AddAll
            // before GetDuration.
            return e.BackupSummary.OperationStatistics.GetDuration<BackupOperation>(BackupOperationExtension.ALL_FILE_CREATING_OPERATIONS.AddAll(BackupOperationExtension.ALL_DIRECTORY_CREATING_OPERATIONS)).ToNiceString(true, e.Culture);
        },
        BackupResources.MSG_COPYLINK_DURATION);

        /// <summary>
        /// Commands built with a resource-string name and the prefix "TVR" return a bool instead of
        /// text. Their Command form is "{TVR:NAME}", and GetCommandAt finds them when a TVR
        /// variable names them in its first argument.
        /// </summary>
        public static readonly BackupMessageCommand BACKUPMODEMIRROR = new BackupMessageCommand(BackupResources.MSG_BACKUP_MODE_MIRROR, "TVR", delegate(BackupMessageHelper e)
        {
            return e.BackupDefinition.BackupMode == BackupMode.Mirror;
        });

        /// <summary>
        /// Copied and shredded files are counted together. "#,##0" adds Culture's group separators
        /// and drops decimals, so 1234567 becomes "1,234,567" under an English culture.
        /// </summary>
        public static readonly BackupMessageCommand COPYCOUNT = new BackupMessageCommand("CopyCount", delegate(BackupMessageHelper e)
        {
            return (e.BackupSummary.OperationStatistics.GetCopiedFileCount() + e.BackupSummary.OperationStatistics.GetShreddedFileCount()).ToString("#,##0", e.Culture);
        });

        public static readonly BackupMessageCommand COPYSIZE = new BackupMessageCommand("CopySize", delegate(BackupMessageHelper e)
        {
            // Copied and shredded byte totals are summed, cast to long, and converted to a unit
            // string in Culture.
            return ByteUnitConverter.ConvertByteToByteUnitString((long)(e.BackupSummary.OperationStatistics.GetCopiedFileSize() + e.BackupSummary.OperationStatistics.GetShreddedFileSize()), true, e.Culture);
        });

        public static readonly BackupMessageCommand LINKCOUNT = new BackupMessageCommand("LinkCount", delegate(BackupMessageHelper e) 
        {
            return e.BackupSummary.OperationStatistics.GetLinkedFileCount().ToString("#,##0", e.Culture);
        });

        public static readonly BackupMessageCommand LINKSIZE = new BackupMessageCommand("LinkSize", delegate(BackupMessageHelper e) 
        {
            return ByteUnitConverter.ConvertByteToByteUnitString((long)e.BackupSummary.OperationStatistics.GetLinkedFileSize(), true, e.Culture);
        });

        public static readonly BackupMessageCommand MOVECOUNT = new BackupMessageCommand("MoveCount", delegate(BackupMessageHelper e)
        {
            return e.BackupSummary.OperationStatistics.GetMovedFileCount().ToString("#,##0", e.Culture);
        });

        public static readonly BackupMessageCommand MOVESIZE = new BackupMessageCommand("MoveSize", delegate(BackupMessageHelper e)
        {
            return ByteUnitConverter.ConvertByteToByteUnitString((long)e.BackupSummary.OperationStatistics.GetMovedFileSize(), true, e.Culture);
        });

        public static readonly BackupMessageCommand DELETECOUNT = new BackupMessageCommand("DeleteCount", delegate(BackupMessageHelper e)
        {
            return e.BackupSummary.OperationStatistics.GetDeletedFileCount().ToString("#,##0", e.Culture);
        });

        public static readonly BackupMessageCommand DELETESIZE = new BackupMessageCommand("DeleteSize", delegate(BackupMessageHelper e)
        {
            return ByteUnitConverter.ConvertByteToByteUnitString((long)e.BackupSummary.OperationStatistics.GetDeletedFileSize(), true, e.Culture);
        });

        public static readonly BackupMessageCommand TOTALFILES = new BackupMessageCommand("TotalFiles", delegate(BackupMessageHelper e)
        {
            return e.BackupSummary.OperationStatistics.GetProcessedFileCount().ToString("#,##0", e.Culture);
        });

        public static readonly BackupMessageCommand TOTALDIRECTORIES = new BackupMessageCommand("TotalDirectories", delegate(BackupMessageHelper e)
        {
            return e.BackupSummary.OperationStatistics.GetProcessedDirectoryCount().ToString("#,##0", e.Culture);
        });

        public static readonly BackupMessageCommand TOTALSIZE = new BackupMessageCommand("TotalSize", delegate(BackupMessageHelper e)
        {
            return ByteUnitConverter.ConvertByteToByteUnitString((long)e.BackupSummary.OperationStatistics.GetProcessedFileSize(), true, e.Culture);
        });

        /// <summary>
        /// The three counters come straight from the summary, formatted with the same grouping
        /// pattern as the file counts.
        /// </summary>
        public static readonly BackupMessageCommand FATALERRORCOUNT = new BackupMessageCommand("FatalErrorCount", delegate(BackupMessageHelper e)
        {
            return e.BackupSummary.FatalErrorCount.ToString("#,##0", e.Culture);
        });

        public static readonly BackupMessageCommand ERRORCOUNT = new BackupMessageCommand("ErrorCount", delegate(BackupMessageHelper e)
        {
            return e.BackupSummary.ErrorCount.ToString("#,##0", e.Culture);
        });

        public static readonly BackupMessageCommand WARNINGCOUNT = new BackupMessageCommand("WarningCount", delegate(BackupMessageHelper e)
        {
            return e.BackupSummary.WarningCount.ToString("#,##0", e.Culture);
        });

        /// <summary>
        /// All errors as one localized text block, one line per entry.
        /// </summary>
        public static readonly BackupMessageCommand ERRORS = new BackupMessageCommand("Errors", delegate(BackupMessageHelper e)
        {
            return e.BackupErrorsAsString(e.BackupSummary.BackupErrorsAsArray);
        });

        /// <summary>
        /// Same localization as BackupErrorsList, but yields BackupError objects rather than text.
        /// </summary>
        public static readonly BackupMessageCommand ERROR_LIST = new BackupMessageCommand("ErrorList", delegate(BackupMessageHelper e)
        {
            var errors = e.BackupSummary.BackupErrorsAsArray;
            var localizer = serviceMessageLocalizer.Copy(e.Culture);
            var backupErrors = new BackupError[errors.Length];
            for (int i = 0; i < errors.Length; i++) {
                backupErrors[i] = new BackupError(errors[i], localizer);
            }
            return backupErrors;
        });

        /// <summary>
        /// Uses BackupUser, which falls back to Environment.UserName when no user was assigned.
        /// </summary>
        public static readonly BackupMessageCommand USER = new BackupMessageCommand("BackupUser", delegate(BackupMessageHelper e)
        {
            return e.BackupUser;
        });

        /// <summary>
        /// Read at evaluation time, so it names the machine producing the message.
        /// </summary>
        public static readonly BackupMessageCommand MACHINE = new BackupMessageCommand("MachineName", delegate(BackupMessageHelper e)
        {
            return Environment.MachineName;
        });

        /// <summary>
        /// Date, Time and Logfile read TargetBackupSets[0], so they require at least one target
        /// set; an empty array throws IndexOutOfRangeException.
        /// </summary>
        public static readonly BackupMessageCommand DATE = new BackupMessageCommand("Date", delegate(BackupMessageHelper e)
        {
            return e.TargetBackupSets[0].BackupDate.ToString("d", e.Culture);
        });

        public static readonly BackupMessageCommand TIME = new BackupMessageCommand("Time", delegate(BackupMessageHelper e)
        {
            return e.TargetBackupSets[0].BackupDate.ToString("t", e.Culture);
        });

        public static readonly BackupMessageCommand LOGFILE = new BackupMessageCommand("Logfile", delegate(BackupMessageHelper e)
        {
            return e.TargetBackupSets[0].LogFile;
        });

        /// <summary>
        /// Second target's log file, or empty text when only one target set exists.
        /// </summary>
        public static readonly BackupMessageCommand LOGFILE2 = new BackupMessageCommand("Logfile2", delegate(BackupMessageHelper e)
        {
            if (e.TargetBackupSets.Length > 1)
                return e.TargetBackupSets[1].LogFile;
            else
                return string.Empty;
        });

        public static readonly BackupMessageCommand BACKUPMODEHARDLINK = new BackupMessageCommand(BackupResources.MSG_BACKUP_MODE_HARDLINK, "TVR", delegate(BackupMessageHelper e)
        {
            return e.BackupDefinition.BackupMode == BackupMode.Hardlink;
        });

        public static readonly BackupMessageCommand BACKUPMODELINKSCRIPT = new BackupMessageCommand(BackupResources.MSG_BACKUP_MODE_LINKSCRIPT, "TVR", delegate(BackupMessageHelper e)
        {
            return e.BackupDefinition.BackupMode == BackupMode.LinkScript;
        });

        public static readonly BackupMessageCommand BACKUPMODEMOVE = new BackupMessageCommand(BackupResources.MSG_BACKUP_MODE_MOVE, "TVR", delegate(BackupMessageHelper e)
        {
            return e.BackupDefinition.BackupMode == BackupMode.Move;
        });

        /// <summary>
        /// True if the first set failed or, when present, the second one did; sets past index 1 are
        /// not examined.
        /// </summary>
        public static readonly BackupMessageCommand FAILED = new BackupMessageCommand(BackupResources.MSG_FAILED, "TVR", delegate(BackupMessageHelper e)
        {
            return e.TargetBackupSets[0].BackupStatus == BackupStatus.Failed || (e.TargetBackupSets.Length > 1 && e.TargetBackupSets[1].BackupStatus == BackupStatus.Failed);
        });

        /// <summary>
        /// True only when the first set and any second set both completed; a single completed set
        /// is enough.
        /// </summary>
        public static readonly BackupMessageCommand COMPLETED = new BackupMessageCommand(BackupResources.MSG_COMPLETED, "TVR", delegate(BackupMessageHelper e)
        {
            return e.TargetBackupSets[0].BackupStatus == BackupStatus.Completed && (e.TargetBackupSets.Length < 2 || e.TargetBackupSets[1].BackupStatus == BackupStatus.Completed);
        });

        /// <summary>
        /// Adds a zero error count to the completion test. With one completed set, ErrorCount 0 and
        /// WarningCount 2, SUCCESS and WARNINGS are both true while COMPLETEDWITHERRORS is false.
        /// </summary>
        public static readonly BackupMessageCommand SUCCESS = new BackupMessageCommand(BackupResources.MSG_SUCCESS, "TVR", delegate(BackupMessageHelper e)
        {
            return e.TargetBackupSets[0].BackupStatus == BackupStatus.Completed
                        && (e.TargetBackupSets.Length < 2 || e.TargetBackupSets[1].BackupStatus == BackupStatus.Completed)
                        && !(e.BackupSummary.ErrorCount > 0);
        });

        /// <summary>
        /// The error test is the complement of SUCCESS, so for completed runs exactly one of the
        /// two is true.
        /// </summary>
        public static readonly BackupMessageCommand COMPLETEDWITHERRORS = new BackupMessageCommand(BackupResources.MSG_COMPLETED_WITH_ERRORS, "TVR", delegate(BackupMessageHelper e)
        {
            return (e.TargetBackupSets[0].BackupStatus == BackupStatus.Completed
                        && (e.TargetBackupSets.Length < 2 || e.TargetBackupSets[1].BackupStatus == BackupStatus.Completed)
                        && e.BackupSummary.ErrorCount > 0);
        });

		/// <summary>
		/// Warnings do not exclude errors, so this can be true together with COMPLETEDWITHERRORS.
		/// </summary>
		public static readonly BackupMessageCommand WARNINGS = new BackupMessageCommand(BackupResources.MSG_WARNINGS, "TVR", delegate (BackupMessageHelper e)
		{
			return (e.TargetBackupSets[0].BackupStatus == BackupStatus.Completed
						&& (e.TargetBackupSets.Length < 2 || e.TargetBackupSets[1].BackupStatus == BackupStatus.Completed)
						&& (e.BackupSummary.WarningCount > 0
						));
		});

		/// <summary>
		/// These three ignore the target set statuses and look only at the summary counters.
		/// </summary>
		public static readonly BackupMessageCommand HASERRORS = new BackupMessageCommand(BackupResources.MSG_HAS_ERRORS, "TVR", delegate(BackupMessageHelper e)
        {
            return e.BackupSummary.ErrorCount > 0;
        });

        public static readonly BackupMessageCommand HASWARNINGS = new BackupMessageCommand(BackupResources.MSG_HAS_WARNINGS, "TVR", delegate(BackupMessageHelper e)
        {
            return e.BackupSummary.WarningCount > 0;
        });

        public static readonly BackupMessageCommand HASERRORSORWARNINGS = new BackupMessageCommand(BackupResources.MSG_HAS_ERRORS_WARNINGS, "TVR", delegate (BackupMessageHelper e)
        {
            return e.BackupSummary.ErrorCount > 0 || e.BackupSummary.WarningCount > 0;
        });

        /// <summary>
        /// Per-message state. The three transfer objects are set by the constructor, while user and
        /// culture are optional overrides read through their properties.
        /// </summary>
        private string backupUser;
        private CultureInfo culture;
        private BackupSummaryTO backupSummary;
        private BackupSetTO[] targetBackupSets;
        private BackupDefinitionTO backupDefinition;

        /// <summary>
        /// Runs after every static field initializer above, so these names, including "TVR" itself,
        /// are added after the named commands, each with no evaluation function and no aliases. The
        /// (string[])null cast selects the three-parameter constructor and passes a null aliases
        /// array, which the constructor skips. A name already registered makes Dictionary.Add
        /// throw, which fails type initialization.
        /// </summary>
        static BackupMessageHelper()
        {
            foreach (string function in USED_TVR_FUNCTIONS)
            {
                new BackupMessageCommand(function, null, (string[])null);
            }
        }

        /// <summary>
        /// All three arguments are required. The helper stores the references and reads them only
        /// when a command is evaluated.
        /// </summary>
        public BackupMessageHelper(BackupDefinitionTO backupDefinition, BackupSetTO[] targetBackupSets, BackupSummaryTO backupSummary)
        {
            ArgumentChecker.CheckNotNull<BackupDefinitionTO>(backupDefinition, "backupDefinition");
            ArgumentChecker.CheckNotNull<BackupSetTO[]>(targetBackupSets, "targetBackupSets");
            ArgumentChecker.CheckNotNull<BackupSummaryTO>(backupSummary, "backupSummary");
            this.BackupSummary = backupSummary;
            this.BackupDefinition = backupDefinition;
            this.TargetBackupSets = targetBackupSets;
        }

        public BackupSummaryTO BackupSummary
        {
            get
            {
                return backupSummary;
            }
            private set
            {
                backupSummary = value;
            }
        }

        public BackupSetTO[] TargetBackupSets
        {
            get
            {
                return targetBackupSets;
            }
            private set
            {
                targetBackupSets = value;
            }
        }

        public BackupDefinitionTO BackupDefinition
        {
            get
            {
                return backupDefinition;
            }
            private set
            {
                backupDefinition = value;
            }
        }

        /// <summary>
        /// Null means unset and returns the current Environment.UserName; assigning null restores
        /// that fallback.
        /// </summary>
        public string BackupUser
        {
            get 
            {
                if (backupUser == null)
                    return Environment.UserName;
                else
                    return backupUser;
            }
            set
            {
                backupUser = value;
            }
        }

        /// <summary>
        /// Null means unset. The getter then returns the calling thread's current UI culture at
        /// each read, so messages follow the thread until a culture is assigned.
        /// </summary>
        public CultureInfo Culture
        {
            get 
            {
                if (culture == null)
                    return Thread.CurrentThread.CurrentUICulture;
                else
                    return culture;
            }
            set
            {
                culture = value;
            }
        }

        /// <summary>
        /// Generates a message by replacing variables in the given message string. Variables must be marked with curly braces.
        /// </summary>
        /// <param name="message">A string that contains message variables in curly braces.</param>
        /// <returns>A processed message string.</returns>
        public string GenerateMessage(string message)
        {
            // Null or empty templates return an empty string without building a replacer.
            if (string.IsNullOrEmpty(message))
                return string.Empty;

            // Variables are delimited by curly braces, with single quotes as the quote pair; the
            // null argument is passed to FromText unchanged.
            var replacer = TextVariableReplacer.FromText(message, null, "{", "}", "'", "'");

            // Every variable name is resolved through GetBackupMessageVariableValue, which returns
            // null for unregistered names.
            replacer.RegisterKeyValueAccessor(new DelegateKeyValueAccessor(GetBackupMessageVariableValue));
            // Errors are ignored and "Function8" is set as the fallback function name; both
            // settings are applied before ReplacedText is read.
            replacer.IgnoreErrors = true;
            replacer.FallBackFunctionName = "Function8";

            return replacer.ReplacedText;
        }

        /// <summary>
        /// Accesses all commands which can be used in a pattern to generate message.
        /// </summary>
        public static IIndexedTypeReadOnlyProperty<BackupMessageCommand, string> Commands { get { return commandsProperty; } }

        /// <summary>
        /// Parses a single command, including enclosing '{' and '}'. args[0] should be the name of the command.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandName">Command without '{', '} and arguments.</param>
        /// <param name="arguments">The arguments of the command.</param>
        /// <returns>true if the command was successfully parsed.</returns>
        public static bool ParseCommand(string command, out string commandName, out string[] arguments, out string extension)
        {
            // A null command throws at StartsWith. Text without the outer braces fails without
            // being parsed.
            if (!command.StartsWith("{") || !command.EndsWith("}"))
            {
                commandName = null;
                arguments = null;
                extension = null;
                return false;
            }
            else
            {
                int dummy;
                // Success means a variable starts at index 0. The parsed length is discarded, so
                // text after that first variable is not checked.
                return ParseCommandAt(command, 0, out dummy, out commandName, out arguments, out extension) == 0;
            }
        }

        public static int ParseCommandAt(string text, int offset, out int length, out string commandName, out string[] arguments, out string extension)
        {
            // Searches from offset using curly braces, single-quote quoting, and the
            // StringVariableReplacer brace, quote and escape tables.
            StringVariable var = text.FindNextVariable(offset,
                                                        "{", "}",
                                                        "'", "'",
                                                        StringVariableReplacer.BRACES_IN, StringVariableReplacer.BRACES_OUT,
                                                        StringVariableReplacer.QUOTES, StringVariableReplacer.QUOTES,
                                                        StringVariableReplacer.ESC);
            // When no variable is found from offset, all outputs are cleared and -1 is returned,
            // which never equals a valid offset.
            if (var == null)
            {
                commandName = null;
                arguments = null;
                extension = null;
                length = 0;
                return -1;
            }
            else
            {
                commandName = var.Name;
                arguments = var.Arguments;
                extension = var.Extension;
                length = var.Length;
                // Returns the index where the variable begins, which may lie after offset; callers
                // compare it with offset to require a match right there.
                return var.Position;
            }
        }

        /// <summary>
        /// Convenience overloads parse from index 0 and discard the extension or length they don't
        /// return.
        /// </summary>
        public static BackupMessageCommand GetCommand(string command)
        {
            string extension;
            return GetCommand(command, out extension);
        }

        public static BackupMessageCommand GetCommand(string command, out string extension)
        {
            int length;
            return GetCommandAt(command, 0, out length, out extension);
        }

        public static BackupMessageCommand GetCommandAt(string text, int offset, out int length, out string extension)
        {
            ArgumentChecker.CheckNotNull<string>(text, "cmd");
            string commandName;
            string[] arguments;
            // A variable found later in the text counts as no match: for "x{Target}" at offset 0
            // the variable sits at index 1, so null is returned.
            if (ParseCommandAt(text, offset, out length, out commandName, out arguments, out extension) == offset)
            {
                BackupMessageCommand c;
                string s;
                // An alias is matched upper-cased and replaced by the name its command was
                // registered under.
                if (BackupMessageHelper.commandsAlias.TryGetValue(commandName.ToUpperInvariant(), out s))
                {
                    commandName = s;
                }
                // A TVR variable whose first argument names a registered command returns that
                // command. The test on "TVR" ignores case, but the argument lookup is exact. If
                // the argument is unknown, the code falls through to the plain name lookup, which
                // finds the registered "TVR" entry only when the name is spelled exactly that way.
                if (commandName.Equals("TVR", StringComparison.OrdinalIgnoreCase) && arguments.Length > 0 && commands.TryGetValue(arguments[0], out c))
                {
                    return c;
                }
                else if (commands.TryGetValue(commandName, out c))
                {
                    return c;
                }
                else
                {
                    return null;
                }
            } 
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Method that gets called by a TextVariableReplacer instance. On a request this mathod returns, depending on the key value, a string representing a certain backup message. 
        /// </summary>
        /// <param name="key">The key being requested.</param>
        /// <returns>A value representing the given key.</returns>
        private object GetBackupMessageVariableValue(string key)
        {            
            // Exact-case lookup without aliases. Unknown keys give null, and a command's result
            // may be a string, an array or a bool.
            BackupMessageCommand c;
            if (BackupMessageHelper.commands.TryGetValue(key, out c))
            {
                return c.Evaluate(this);
            }
            else
                return null;
        }

        /// <summary>
        /// Produces one BackupError per entry in the same order, all localized with a copy of the
        /// localizer bound to Culture.
        /// </summary>
        public BackupError[] BackupErrorsList(BackupErrorEntryTO[] backupErrors)
        {
            var localizer = serviceMessageLocalizer.Copy(Culture);
            var r = new BackupError[backupErrors.Length];

            for (int i = 0; i != backupErrors.Length; i++)
                r[i] = new BackupError(backupErrors[i], localizer);

            return r;
        }

        /// <summary>
        /// Returns backup error message as string.
        /// </summary>
        /// <returns>Error string.</returns>
        public string BackupErrorsAsString(BackupErrorEntryTO[] backupErrors)
        {
            StringBuilder sb = new StringBuilder();
            var localizer = serviceMessageLocalizer.Copy(Culture);

            // Each entry becomes one line of the form "[time] [severity] message"; an empty array
            // yields an empty string.
            foreach (BackupErrorEntryTO e in backupErrors)
            {
                sb.Append('[');
                // The "T" long time pattern is applied without a culture argument, so it follows
                // the thread's current culture rather than Culture.
                sb.Append(e.TimeOccurred.ToString("T"));
                sb.Append("] [");

                // Severities other than the three listed append nothing, leaving "[]" in the line.
                switch (e.Severity)
                {
                    case ErrorSeverity.Fatal:
                        sb.Append(HardLinkBackupServiceResource.ResourceManager.GetString("ERROR_SEVERITY_FATAL", Culture));
                        break;

                    case ErrorSeverity.Error:
                        sb.Append(HardLinkBackupServiceResource.ResourceManager.GetString("ERROR_SEVERITY_ERROR", Culture));
                        break;

                    case ErrorSeverity.Warning:
                        sb.Append(HardLinkBackupServiceResource.ResourceManager.GetString("ERROR_SEVERITY_WARNING", Culture));
                        break;
                }

                sb.Append("] ");
                // The third argument supplies the ERROR_UNKNOWN text, fetched without a culture
                // argument, as the localizer's fallback.
                sb.AppendLine(localizer.LocalizeObject(e.Exception, null, ServiceErrorMessageResources.ResourceManager.GetString("ERROR_UNKNOWN")));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Converts source directory information into a single string. A pattern with five fields should be specified: name, path, filter count, filters and source directory separator.
        /// </summary>
        /// <param name="pattern">Pattern to use.</param>
        /// <param name="sourceDirSeparator">String to use as source directory separator.</param>
        /// <returns>A string representing all source directories as defined in the given pattern.</returns>
        public string SourceDirectoriesToString(string pattern, string filterPattern, string sourceDirSeparator, string filterSeparator)
        {
            // Only pattern must be non-null. Null separators become empty strings, and a null
            // filterPattern leaves the filter text empty.
            ArgumentChecker.CheckNotNull<string>(pattern, "message");
            if (filterSeparator == null)
                filterSeparator = string.Empty;
            if (sourceDirSeparator == null)
                sourceDirSeparator = string.Empty;

            int i;
            int s;
            int filterCount;
            SourceDirectoryTO dir;
            System.Text.StringBuilder fsb;
            System.Text.StringBuilder msg = new System.Text.StringBuilder();
            // pattern receives {0} name, {1} path, {2} filter count, {3} rendered filters and {4}
            // the separator, which is empty after the last directory. With two directories, only
            // the first is followed by sourceDirSeparator.
            for (i = 0; i < this.BackupDefinition.SourceDirectories.Count; i++)
            {
                dir = this.BackupDefinition.SourceDirectories[i];
                string filters = string.Empty;
                // filterCount is the total number of filters across all four lists. It is passed as field
                // {2} even when no filter pattern is given.
                filterCount = dir.Filter.DirectoryIncludePatterns.Length
                         + dir.Filter.DirectoryExcludePatterns.Length
                         + dir.Filter.FileIncludePatterns.Length
                         + dir.Filter.FileExcludePatterns.Length;
                if (filterCount > 0 && filterPattern != null)
                {
                    fsb = new System.Text.StringBuilder();
                    // s counts filters from 1 across all four lists, so the separator goes after
                    // every filter except the last. With filterCount = 3, the separator follows filters 1
                    // and 2 only.
                    s = 1;

                    // filterPattern receives {0} as 1 for include or -1 for exclude, {1} as -1 for
                    // directory or 1 for file patterns, {2} the pattern text and {3} the
                    // separator. The lists are rendered in fixed order: directory includes,
                    // directory excludes, file includes, file excludes.
                    foreach (string filter in dir.Filter.DirectoryIncludePatterns)
                    {
                        fsb.AppendFormat(filterPattern, 1, -1, filter, s < filterCount ? filterSeparator : string.Empty);
                        s++;
                    }

                    foreach (string filter in dir.Filter.DirectoryExcludePatterns)
                    {
                        fsb.AppendFormat(filterPattern, -1, -1, filter, s < filterCount ? filterSeparator : string.Empty);
                        s++;
                    }

                    foreach (string filter in dir.Filter.FileIncludePatterns)
                    {
                        fsb.AppendFormat(filterPattern, 1, 1, filter, s < filterCount ? filterSeparator : string.Empty);
                        s++;
                    }

                    foreach (string filter in dir.Filter.FileExcludePatterns)
                    {
                        fsb.AppendFormat(filterPattern, -1, 1, filter, s < filterCount ? filterSeparator : string.Empty);
                        s++;
                    }

                    filters = fsb.ToString();
                }
                msg.AppendFormat(pattern, dir.Name,
                                            dir.Path,
                                            filterCount,
                                            filters,
                                            i < this.BackupDefinition.SourceDirectories.Count - 1 ? sourceDirSeparator : string.Empty);
            }
            return msg.ToString();
        }

        /// <summary>
        /// Represents an backup error in a Localized form.
        /// </summary>
        public class BackupError
        {
            /// <summary>
            /// Message and severity are resolved once in the constructor with the localizer's
            /// culture, so an instance keeps that text afterwards.
            /// </summary>
            private readonly DateTime timeOccurred;
            private readonly string severity;
            private readonly string message;
            private readonly string stackTrace;

            public BackupError(BackupErrorEntryTO backupError, ObjectLocalizer localizer)
            {
                timeOccurred = backupError.TimeOccurred;
                message = localizer.LocalizeObject(backupError.Exception, null, ServiceErrorMessageResources.ResourceManager.GetString("ERROR_UNKNOWN"));
                // Severities other than Fatal, Error and Warning leave severity null.
                switch (backupError.Severity)
                {
                    case ErrorSeverity.Fatal:
                        this.severity = HardLinkBackupServiceResource.ResourceManager.GetString("ERROR_SEVERITY_FATAL", localizer.CultureInfo);
                        break;

                    case ErrorSeverity.Error:
                        this.severity = HardLinkBackupServiceResource.ResourceManager.GetString("ERROR_SEVERITY_ERROR", localizer.CultureInfo);
                        break;

                    case ErrorSeverity.Warning:
                        this.severity = HardLinkBackupServiceResource.ResourceManager.GetString("ERROR_SEVERITY_WARNING", localizer.CultureInfo);
                        break;
                }
                stackTrace = backupError.Exception.StackTrace;
            }

            /// <summary>
            /// Date and Time format the stored time with the thread's current culture at the moment
            /// they are read, not with the localizer's culture.
            /// </summary>
            public string Date { get { return timeOccurred.ToString("d"); } }
            public string Time { get { return timeOccurred.ToString("t"); } }
            public string Severity { get { return severity; } }
            public string Message { get { return message; } }
            public string Stacktrace { get { return stackTrace; } }

        }

        /// <summary>
        /// Every command that can be used in a pattern to generate a message is represented by an instance of this class.
        /// You may create custom commands by instantiating this class.
        /// </summary>
        public class BackupMessageCommand : IComparable<BackupMessageCommand>
        {
            /// <summary>
            /// Doubled braces are literal in string.Format, so these patterns yield "{NAME}" and
            /// "{PREFIX:NAME}".
            /// </summary>
            public const string COMMAND_PATTERN = "{{{0}}}";
            public const string COMMAND_PREFIX_PATTERN = "{{{0}:{1}}}";

            /// <summary>
            /// name holds the upper-cased form returned by Name, while the registry key keeps the
            /// casing passed to the constructor.
            /// </summary>
            private readonly string name;
            private readonly string[] aliases;
            private readonly string prefix;
            private readonly Func<BackupMessageHelper, object> evaluationFunc;

            public BackupMessageCommand(string name, Func<BackupMessageHelper, object> evaluationFunc, params string[] aliases)
                : this(name, null, evaluationFunc, aliases)
            {
            }

            /// <summary>
            /// Constructing a command registers it at once in the shared table under the name as
            /// passed, and each alias upper-cased under that same name. Dictionary.Add throws
            /// ArgumentException on a duplicate. A duplicate name stops before anything is added; a
            /// duplicate alias leaves the name and any earlier aliases registered.
            /// </summary>
            public BackupMessageCommand(string name, string prefix, Func<BackupMessageHelper, object> evaluationFunc, params string[] aliases)
            {
                ArgumentChecker.CheckNotNull<string>(name, "name");
                this.name = name.ToUpperInvariant();
                this.aliases = aliases;
                this.prefix = prefix;
                this.evaluationFunc = evaluationFunc;
                BackupMessageHelper.commands.Add(name, this);
                if (aliases != null)
                {
                    foreach (string a in aliases)
                    {
                        BackupMessageHelper.commandsAlias.Add(a.ToUpperInvariant(), name);
                    }
                }
            }            

            public string Name { get { return name; } }
            public string Prefix { get { return prefix; } }
            /// <summary>
            /// Null and empty count as the same prefix; otherwise an exact ordinal match is
            /// required.
            /// </summary>
            public bool IsPrefix(string prefix)
            {
                if (string.IsNullOrEmpty(this.prefix) && string.IsNullOrEmpty(prefix))
                    return true;
                return string.Equals(this.prefix, prefix, StringComparison.Ordinal);
            }

            public Func<BackupMessageHelper, object> EvaluationFunc { get { return evaluationFunc; } }
            /// <summary>
            /// Name "Target" gives "{TARGET}"; a command with prefix "TVR" gives "{TVR:NAME}".
            /// </summary>
            public string Command
            {
                get 
                {
                    if (!string.IsNullOrEmpty(prefix))
                        return string.Format(COMMAND_PREFIX_PATTERN, prefix, name);
                    return string.Format(COMMAND_PATTERN, name);
                }
            }

            /// <summary>
            /// Dots become underscores, and a prefix is joined with an underscore. Prefix "TVR" and
            /// name "x.y", stored as "X.Y", give "TVR_X_Y".
            /// </summary>
            private string BackupMessageResourceKey
            {
                get
                {
                    string unprefixed = name.Replace('.', '_');
                    if (!string.IsNullOrEmpty(prefix))
                        return prefix.Replace('.', '_') + "_" + unprefixed;
                    return unprefixed;
                }
            }

            /// <summary>
            /// ResourceManager.GetString returns null when no entry exists for the key.
            /// </summary>
            public string Description { get { return BackupMessageResources.ResourceManager.GetString(BackupMessageResourceKey); } }
            /// <summary>
            /// Runs the stored delegate against the helper, whose properties supply the data.
            /// </summary>
            public object Evaluate(BackupMessageHelper bmh) { return evaluationFunc(bmh); }

            /// <summary>
            /// Formats the Comand using the well known formatting patterns. If this command uses a prefix, the prefix-formatted command is returned. 
            /// If no prefix is being used, the extension will be appended using the delimiter ":".
            /// </summary>
            /// <param name="extension"></param>
            /// <returns></returns>
            public string Format(string extension = null)
            {
                // A prefix takes precedence and the extension is then ignored. Without a prefix,
                // "Logfile" with extension "x" becomes "{LOGFILE:x}".
                if (!string.IsNullOrEmpty(prefix))
                    return string.Format(COMMAND_PREFIX_PATTERN, prefix, name);
                
                if (!string.IsNullOrEmpty(extension))
                    return string.Format(COMMAND_PREFIX_PATTERN, name, extension);
                
                return string.Format(COMMAND_PATTERN, name);
            }

            /// <summary>
            /// Orders by the Command text using string.CompareTo, which compares
            /// culture-sensitively under the current culture; other must not be null.
            /// </summary>
            public int CompareTo(BackupMessageCommand other)
            {
                return Command.CompareTo(other.Command);
            }

            public override string ToString()
            {
                return Command;
            }
        }
    }
}
