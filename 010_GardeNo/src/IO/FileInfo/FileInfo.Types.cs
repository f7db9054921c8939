using System;
using System.Security.AccessControl;
using GardeNo.IO.FileAccess;
using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.IO.FileInfo {
#pragma warning disable BE0051 // Typname und Dateiname stimmen nicht überein

    /// <summary>Delegate für die Erzeugung der IFileInfo-Objekte in CreateFileInfo.</summary>
    public delegate IFileInfo FileInfoFilter(IFileInfo fileInfo);

    /// <summary>Gibt an, welche Eigenschaften eines IFileInfo befüllt sind.</summary>
    [Flags]
    public enum FileInfoFillLevel : uint {
        Empty = 0,
        FilePath = 1,
        FileAttributes = 2,
        CreationTime = 4,
        ModificationTime = 8,
        AccessTime = 16,
        Security = 32,
        Length = 256,
        Checksum = 512,
        Extended = 4096,
    }

    /// <summary>Art des Dateisystemeintrags.</summary>
    [Serializable]
    public enum FileType {
        Directory = 0,
        File = 1,
        FileHardlink = 2,
        FileSymbolicLink = 3,
        DirectoryJunction = 4,
        DirectorySymbolicLink = 5,
        ShreddedFile = 6,

        // Names the engine's data store code uses for the members above.
        RegularFile = File,
        Hardlink = FileHardlink,
        HardLink = FileHardlink,
        OtherSymlink = FileSymbolicLink,
        DirectorySymlink = DirectorySymbolicLink,
        Partition = ShreddedFile,
        FileShred = ShreddedFile,

        // Names the engine's workers use for the members above.
        Regular = File,
        Device = FileHardlink, Link = FileHardlink, Conflict = FileHardlink,
        Symlink = FileSymbolicLink, SymLink = FileSymbolicLink, SoftLink = FileSymbolicLink, SymLinkFileDotNet = FileSymbolicLink,
        Junction = DirectoryJunction, SymLinkDirDotNet = DirectoryJunction,
        DirectorySoftLink = DirectorySymbolicLink, ReparsePoint = DirectorySymbolicLink, Other = DirectorySymbolicLink, SymLinkDirWin32 = DirectorySymbolicLink,
        FileShredded = ShreddedFile,

        // Names the UI's file browser uses: a folder node (or an entry of unknown type shown as one),
        // and the placeholder node shown while a folder loads (no entry has this type).
        FileOrDirectory = Directory,
        SubLoading = 7,
    }

#pragma warning restore BE0051 // Typname und Dateiname stimmen nicht überein

}
