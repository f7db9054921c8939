/*
 * Declares a disposable file with a source path and an open path, cached and open states, download
 * and upload steps that each take an optional int-to-bool callback, read and write openers
 * returning a FileStream, and Close.
 */
namespace GardeNo.HardlinkBackup.Engine.IO
{
    using System;
    using System.IO;

    public interface ICachedFile : IDisposable
    {
        #region Properties

        string SourcePath { get; }

        string OpenFilePath { get; }

        FileStream Stream { get; }

        bool IsCached { get; }

        bool IsOpen { get; }

        #endregion Properties

        void Download(Func<int, bool> workedCallback = null);

        void Upload(bool deleteCache = true, Func<int, bool> workedCallback = null);

        FileStream OpenRead(FileShare fileShare = FileShare.None);

        FileStream OpenWrite(FileMode fileMode = FileMode.Create, FileAccess fileAccess = FileAccess.Write, FileShare share = FileShare.None);

        void Close();
    }
}
