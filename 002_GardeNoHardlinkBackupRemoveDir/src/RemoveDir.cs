/*
 * Parses the command line into existing directory paths plus help and quiet flags, then deletes
 * each directory recursively through FileSystem.Instance while showing the current path on one
 * console line. Main installs the file system access first, because the parameter check also goes
 * through FileSystem.Instance. Unless quiet, each directory is confirmed by a key press, and an
 * "all" answer stops further prompts. A failed deletion is reported and the loop moves on to the
 * next directory.
 */
using System;
using System.Diagnostics;

using GardeNo.HardlinkBackup.Engine;
using GardeNo.HardlinkBackup.Engine.IO;
using GardeNo.HardlinkBackup.Engine.IO.Alpha;
using GardeNo.HardlinkBackup.Engine.IO.Common;
using GardeNo.Progress;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Utilities.Command;

namespace GardeNo.HardlinkBackup.RemoveDir {
    public class RemoveDirCmdLineArguments : CommandLineArguments {

		public bool Valid { get { return IsValid(); } }

		public static RemoveDirCmdLineArguments Current {
			get { return current; }
		}

		public RemoveDirCmdLineArguments() {}

		public RemoveDirCmdLineArguments(string args) : base(args) {}

        public System.Collections.Generic.List<string> Directories { get; private set; }

		public bool DisplayHelpOption { get; private set; }

		public bool QuietOption { get; private set; }

        /// <summary>
        /// Only "?", "Q" and "quiet" are accepted as options, compared case-insensitively; any
        /// other option invalidates the arguments. A parameter naming a missing directory
        /// invalidates them and is left out, so with two parameters where one is missing,
        /// Directories holds one entry and Valid is false.
        /// </summary>
        protected override void ParseCommandLineArguments(CommandLineArgument[] arguments, int optionCount, int parameterCount) {
            Directories = new System.Collections.Generic.List<string>();

            foreach (CommandLineArgument currentArgument in arguments) {
                if (currentArgument.IsOption) {
                    if (currentArgument.OptionName.Equals("?", StringComparison.InvariantCultureIgnoreCase)) {
                        DisplayHelpOption = true;
                        continue;
					}

                    if (currentArgument.OptionName.Equals("Q", StringComparison.InvariantCultureIgnoreCase) || currentArgument.OptionName.Equals("quiet", StringComparison.InvariantCultureIgnoreCase)) {
                        QuietOption = true;
                        continue;
					}

                    base.Invalidate("CommandLineIllegalOption", new object[] { currentArgument.OptionName });
				}
                else if (currentArgument.IsParameter) {
                    if (!FileSystem.Instance.DirectoryExists(currentArgument.Argument)) {
                        base.Invalidate("CommandLineDirectoryNotExisting", new object[] { currentArgument.Argument });
                        continue;
					}
                        
                    this.Directories.Add(currentArgument.Argument);
				}
            }

            // With no usable directory, help is requested; this also happens when every parameter
            // named a missing directory.
            if (Directories.Count <= 0) {
                DisplayHelpOption = true;
			}
        }

        private static readonly RemoveDirCmdLineArguments current = new RemoveDirCmdLineArguments();
    }

    public class RemoveDir {


        public static void Main(string[] args) {
            Console.WriteLine(Resources.MSG_APP_VERSION, AssemblyHelper.AssemblyTitle, AssemblyHelper.AssemblyVersionAsString);
            
            FileSystem.InstallFileSystemAccess(AlphaFileSystemAccess.Factory);

            // Usage is printed for both invalid input and the help option, but the validation
            // messages only for invalid input.
            if (!RemoveDirCmdLineArguments.Current.Valid || RemoveDirCmdLineArguments.Current.DisplayHelpOption) {
                Console.WriteLine(Resources.MSG_APP_USAGE1, AssemblyHelper.AssemblyTitle);
                Console.WriteLine(Resources.MSG_APP_USAGE2);
                if (!RemoveDirCmdLineArguments.Current.Valid) {
                    Console.Error.WriteLine("Illegal parameter given:");
                    Console.Error.WriteLine(RemoveDirCmdLineArguments.Current.GetValidationMessages(Resources.ResourceManager, Environment.NewLine));
                }
			}
            else {
                bool skipFurtherQuestions = false;
                foreach (string dir in RemoveDirCmdLineArguments.Current.Directories) {
					char answer = 'Y';
					// Once skipFurtherQuestions is set, or in quiet mode, no prompt appears and
					// answer keeps its initial 'Y'.
					if (!skipFurtherQuestions && !RemoveDirCmdLineArguments.Current.QuietOption) {
						Console.Write(Resources.MSG_ASK_DELETE, dir);
						answer = Console.ReadKey().KeyChar;
						skipFurtherQuestions = Resources.ALL_RESULT_CHAR1.IndexOf(answer) >= 0;
						Console.WriteLine();
					}

					// With skipFurtherQuestions set, the answer is not checked, so this directory
					// and every later one are deleted.
					if (!skipFurtherQuestions && Resources.YES_RESULT_CHAR.IndexOf(answer) < 0) {
						Console.WriteLine(Resources.MSG_SKIP_DIR, dir);
						Console.WriteLine(Resources.MSG_DONE);
						continue;
					}
					
                    Console.Write(Resources.MSG_DELETE_DIR, dir);

                    // col is the cursor position just after the delete message, and cwidth is the
                    // space left on the line. For example, col 30 in a 120-wide window gives 89;
                    // the width is never taken as less than 80.
                    int col = Console.CursorLeft;
                    int cwidth = Math.Max(Console.WindowWidth, 80) - col - 1;
                    IProgressMonitor progressMonitor = new DefaultProgressMonitor(

                        (double totalProgress, IProgressMonitorTask currentTask, IProgressMonitor pm) => {
                            // Each progress update rewrites the same region starting at col.
                            Console.CursorLeft = col;

							string path = currentTask == null ? null : currentTask["path"] as string;

                            if (String.IsNullOrEmpty(path)) {
								path = "";
							} else {
                                path = String.Format("[{0}]", PathUtilities.GetShortPath(path));
							}

                            // A long path is cut to cwidth - 1 characters and "]" is appended, so
                            // it fills exactly cwidth. A shorter one is padded to cwidth so that
                            // leftovers from an earlier, longer path are erased.
                            if (path.Length > cwidth) {
                                path = path.Substring(0, cwidth - 1) + "]";
							}
							else {
                                path = path.PadRight(cwidth);
							}

                            Console.Write(path);
                        },

                        (bool enableCancel) => { }
                    );


                    try {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();

						FileSystem.Instance.DeleteDirectory(dir, true, progressMonitor);

						sw.Stop();

						// The elapsed-time message overwrites the progress text from col.
						Console.CursorLeft = col;
						Console.WriteLine(Resources.MSG_TOOK_TIME, sw.Elapsed.ToNiceString(true));
					} catch (Exception e) {
						Console.WriteLine();
						Console.WriteLine(Resources.MSG_ERROR_OCCURRED, e.Message);
					}
					
                    Console.WriteLine(Resources.MSG_DONE);
                }
            }
        }
    }
}
