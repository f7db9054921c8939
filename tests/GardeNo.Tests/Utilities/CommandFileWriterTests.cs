/*
 * Writes link commands through the Unix shell and batch writers, saves them as a script, and
 * compares the lines of the file. The shell script starts with one header line and uses ln -s -f
 * source target. The batch file starts with three header lines and writes mklink with the link
 * first and backslashes.
 */
using System;
using System.IO;
using System.Text;
using GardeNo.Utilities.Command;
using Xunit;

namespace GardeNo.Tests.Utilities
{
    public class CommandFileWriterTests
    {
        [Fact]
        public void ShellScriptLinksTheTargetToTheSource()
        {
            string script = Path.Combine(Path.GetTempPath(), "linkto-" + Guid.NewGuid().ToString("N") + ".sh");
            try
            {
                var writer = new UnixShellCommandFileWriter();
                writer.WriteCommand(ShellCommands.CreateSymbolicLink, "/srv/data/a.txt", "/srv/backup/a.txt");
                writer.WriteCommand(ShellCommands.CreateDirectorySymbolicLink, "/srv/data/dir", "/srv/backup/dir");
                writer.WriteToFile(script, Encoding.UTF8);

                // Each command keeps the source then target order in which it was passed, and both
                // paths are quoted.
                Assert.Equal(new[] { "echo_echo=\"echo\"", "ln -s -f \"/srv/data/a.txt\" \"/srv/backup/a.txt\"", "ln -s -f \"/srv/data/dir\" \"/srv/backup/dir\"" },
                    File.ReadAllLines(script));
            }
            finally
            {
                File.Delete(script);
            }
        }

        [Fact]
        public void BatchScriptLinksTheTargetToTheSource()
        {
            string script = Path.Combine(Path.GetTempPath(), "linkto-" + Guid.NewGuid().ToString("N") + ".bat");
            try
            {
                var writer = new BatchCommandFileWriter();
                writer.WriteCommand(ShellCommands.CreateHardlink, "C:/data/a.txt", "C:/backup/a.txt");
                writer.WriteToFile(script, Encoding.UTF8);

                // mklink takes the new link first, then the file it points to.
                Assert.Equal(new[] { "echo/Batch file started.", "echo.", "cd %~dp0 > NUL", "mklink \"C:\\backup\\a.txt\" \"C:\\data\\a.txt\"" },
                    File.ReadAllLines(script));
            }
            finally
            {
                File.Delete(script);
            }
        }
    }
}
