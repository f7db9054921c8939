/*
 * Parses sample command lines for the tray's StartupArguments and the shredder's
 * CommandLineOptions, then checks validity, message ids and the input file path. A temp file from
 * GetTempFileName gives the shredder an existing file, and Dispose deletes it.
 */
using System;
using System.IO;
using Xunit;

namespace GardeNo.Tests.Tray
{
    /// <summary>The command lines of the tray (StartupArguments) and of the file shredder (CommandLineOptions).</summary>
    public class CommandLineParsingTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates the empty file, so it exists for the shredder checks.
        /// </summary>
        private readonly string file = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public void TrayTakesThePortableOptionTheMainProgramStartsItWith()
        {
            // HardlinkBackupTrayIcon.EnsureTrayAppRunning starts the tray with "-portable" in portable mode.
            var portable = new StartupArguments("-portable");
            // -portable is accepted and is what requests the user port.
            Assert.True(portable.IsArgumentsValid());
            Assert.True(portable.IsUserPortRequested());

            // An empty command line is valid and asks for no port.
            var plain = new StartupArguments("");
            Assert.True(plain.IsArgumentsValid());
            Assert.False(plain.IsUserPortRequested());
        }

        [Fact]
        public void TrayRejectsOtherOptionsAndParameters()
        {
            var args = new StartupArguments("-silent backup.hbd");

            Assert.False(args.IsArgumentsValid());
            Assert.False(args.IsUserPortRequested());
            // Neither rejected item turns on the user port, and two message ids are recorded.
            Assert.Equal(2, args.ValidationMessageIds.Length);
        }

        [Fact]
        public void ShredderTakesOneExistingFile()
        {
            // Quoted so that a temp path containing spaces stays one argument.
            var args = new CommandLineOptions("\"" + file + "\"");

            Assert.True(args.HasValidArguments());
            Assert.Equal(file, args.GetInputFilePath());
            // With no argument at all, the input path is null.
            Assert.Null(new CommandLineOptions("").GetInputFilePath());
        }

        [Fact]
        public void ShredderRejectsOptionsMissingFilesAndASecondFile()
        {
            string missing = file + ".missing";

            // Each rejected line yields exactly one message id, compared as an array.
            Assert.Equal(new[] { "CommandLineArguments_UNKNOW_OPTION" }, new CommandLineOptions("-x").ValidationMessageIds);
            Assert.Equal(new[] { "CommandLineArguments_FILE_NOT_FOUND" }, new CommandLineOptions("\"" + missing + "\"").ValidationMessageIds);
            var two = new CommandLineOptions("\"" + file + "\" \"" + file + "\"");
            Assert.False(two.HasValidArguments());
            Assert.Equal(new[] { "CommandLineArguments_TOO_MANY_FILES" }, two.ValidationMessageIds);
            // Even when the line is rejected for a second file, the first file is kept as the
            // input path.
            Assert.Equal(file, two.GetInputFilePath());
        }
    }
}
