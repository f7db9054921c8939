namespace GardeNo.Utilities.Command {
    /// <summary>Writes commands to a command file.</summary>
    public interface ICommandFileWriter<in CT> {
        void WriteCommand(CT command, params string[] arguments);
        string Variable(string variableName);
    }

    /// <summary>Shell commands that can be written to a command file.</summary>
    public enum ShellCommands {
        Comment = 0,
        Echo = 1,
        ChangeDir = 2,
        Move = 3,
        Copy = 4,
        CopyWithOptions = 5,
        CopyPlusWithOptions = 6,
        Link = 7,
        SymLink = 8,
        SymLinkDir = 9,
        JunctionDir = 10,
        MakeDir = 11,
        Delete = 12,
        DeleteDir = 13,
        Set = 14,

        // Names the engine's link scripts use for the commands above.
        CreateHardlink = Link,
        CreateSymbolicLink = SymLink,
        CreateDirectorySymbolicLink = SymLinkDir,
        CreateJunction = JunctionDir,
        CreateDirectory = MakeDir,
        CreateSoftlink = SymLink,
        CreateDirectorySoftlink = SymLinkDir,
        Hardlink = Link,
    }
}
