/*
 * Keeps a local working copy of a file that lives behind another file access, tracked by a small
 * state machine. Download or CreateNew moves from Source to Cached. OpenRead and OpenWrite open
 * whichever copy is current, and Close returns to the closed state. Upload writes the local copy
 * back, then deletes it and returns to Source unless told to keep it. With compression on, the
 * source holds gzip data and the local copy plain bytes. Every operation first closes any open
 * stream, so only one is open at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using GardeNo.Utilities;

namespace GardeNo.IO.FileAccess {
    public class CachedFile : ICachedFile, IDisposable {

        /// <summary>
        /// cache may be null for a system temp file, a directory ending in the separator for a
        /// fresh GUID-named file, or a file path.
        /// </summary>
        public CachedFile(string source, string cache, IFileAccessBasic fileAccessSource, IFileAccessBasic fileAccessLocal, bool compressed = false) {            ArgumentChecker.CheckNotNull(source, "source");
            ArgumentChecker.CheckNotNull(fileAccessSource, "fileAccessSource");
            ArgumentChecker.CheckNotNull(fileAccessLocal, "fileAccessLocal");

            this.sourcePath = source;
            this.cachePath         = cache;
            this.fileAccessSource  = fileAccessSource;
            this.fileAccessLocal   = fileAccessLocal;
            this.compressed        = compressed;
        }

        public string SourcePath { get { return sourcePath; } }
        
        /// <summary>
        /// Before caching, a directory cachePath yields a new random name on every read; the path
        /// becomes fixed only once Download or CreateNew stores it in cacheFile.
        /// </summary>
        public string CachePath {
            get {
                if (IsCached) {
                    return cacheFile;
                }

                if (cachePath == null) {
                    return null;
                }

                if (cachePath.EndsWith(PathUtilities.DIRECTORY_SEPARATOR)) {
                    return PathUtilities.CombinePaths(cachePath, Guid.NewGuid() + ".tmp");
                }

                return cachePath;
            }
        }
        
        public IFileAccessBasic FileAccessSource { get { return fileAccessSource; } }
        
        public IFileAccessBasic FileAccessLocal { get { return fileAccessLocal; } }
        
        public string OpenFilePath { get { return cacheFile ?? sourcePath; } }
        
        public FileStream Stream { get { return stream; } }
        
        public bool IsCompressed { get { return compressed; } }

        /// <summary>
        /// Uploaded still counts as cached, so opens after a kept upload use the local copy.
        /// </summary>
        public bool IsCached {
            get {
                switch (state) {
                    case State.Cached:
                    case State.OpenedCache:
                    case State.Uploaded:
                        return true;
                    case State.Source:
                    case State.OpenedSource:
                        return false;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public IFileAccessBasic FileAccess {
            get { return IsCached ? fileAccessLocal : fileAccessSource; }
        }

        public bool IsOpen { get { return stream != null; } }

        public bool Exists { get { return FileAccess.FileExists(IsCached ? cacheFile : sourcePath); } }

        /// <summary>
        /// -1 means missing, including when the file vanishes between the check and the size query.
        /// </summary>
        public long FileSize {
            get {
                try {
                    string checkFile = IsCached ? cacheFile : sourcePath;
                    if (FileAccess.FileExists(checkFile)) {
                        return FileAccess.GetFileSize(checkFile);
                    }
                    return -1;
                } catch (FileNotFoundException) {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Picks a new cache path, then copies the source into it, decompressing if needed. If the
        /// source does not exist nothing is copied, but the state still becomes Cached.
        /// </summary>
        public void Download(Func<long, long, bool> workedCallback = null) {
            if (IsOpen) {
                Close();
            }

            if (cachePath == null) {
                cacheFile =  Path.GetTempFileName();
            } else {
                cacheFile = this.CachePath;
            }

            if (fileAccessSource.FileExists(sourcePath)) {
                fileAccessLocal.EnsureDirectoryExists(PathUtilities.GetParentPath(cacheFile));

                using (FileStream fs = fileAccessSource.OpenRead(sourcePath)) {
                    long sourceLengthCopy = -1;

                    using (Stream sourceInput = compressed ? (Stream) new GZipStream(fs, CompressionMode.Decompress) : fs) {
                        try {
                            // GZipStream does not support Length, so compressed sources report -1
                            // as the total to workedCallback.
                            sourceLengthCopy = sourceInput.Length;
                        } catch {
                            // Keep -1
                        }

                        using (FileStream targetOutput = fileAccessLocal.Open(cacheFile, FileMode.Create, System.IO.FileAccess.Write)) {
                            sourceInput.AsyncCopyTo(targetOutput, StreamExtension.DEFAULT_BUFFER_SIZE, e => workedCallback != null && workedCallback(sourceLengthCopy, e));
                        }
                    }
                }
            }
            state = State.Cached;
        }

        /// <summary>
        /// Prepares an empty local copy without reading the source: an existing file at the path is
        /// deleted, with failures ignored, and its directory is created. The file itself is created
        /// by a later OpenWrite.
        /// </summary>
        public void CreateNew() {
            if (IsOpen) {
                Close();
            }

            if (cachePath == null) {
                this.cacheFile = Path.GetTempFileName();
            } else {
                this.cacheFile = this.CachePath;
            }

            if (fileAccessLocal.FileExists(cacheFile)) {
                try {
                    fileAccessLocal.DeleteFile(cacheFile);
                } catch {
                    // Ignore
                }
            }

            fileAccessLocal.EnsureDirectoryExists(PathUtilities.GetParentPath(cacheFile));

            state = State.Cached;
        }

        /// <summary>
        /// Does nothing unless a local copy exists; the source is opened with FileMode.Create and
        /// overwritten.
        /// </summary>
        public void Upload(bool deleteCache = true, Func<long, long, bool> workedCallback = null) {
            if (IsOpen) {
                Close();
            }

            if (IsCached) {
                using (FileStream inFs = fileAccessLocal.OpenRead(cacheFile)) {
                    using (FileStream outFs = fileAccessSource.Open(sourcePath, FileMode.Create, System.IO.FileAccess.Write)) {
                        long sourceLengthCopy = -1;

                        using (Stream outputFile = compressed ? (Stream) new GZipStream(outFs, CompressionMode.Compress) : outFs) {
                            try {
                                sourceLengthCopy = inFs.Length;
                            } catch {
                                // Keep -1
                            }

                            inFs.AsyncCopyTo(outputFile, StreamExtension.DEFAULT_BUFFER_SIZE, e => workedCallback != null && workedCallback(sourceLengthCopy, e));
                        }
                    }
                }
                // Uploaded keeps the local copy current; with deleteCache it is removed and later
                // opens go to the source.
                state = State.Uploaded;

                if (deleteCache) {
                    fileAccessLocal.DeleteFile(cacheFile);
                    cacheFile          = null;
                    state              = State.Source;
                }
            }
        }

        public FileStream OpenRead(FileShare fileShare = FileShare.None) {
            if (IsOpen) {
                Close();
            }

            stream = FileAccess.OpenRead(OpenFilePath, fileShare);
            // Uploaded and Cached both open as OpenedCache; Close maps each opened state back to
            // the matching closed one.
            state = state == State.Cached || state == State.Uploaded ? State.OpenedCache : State.OpenedSource;
            return stream;
        }

        public FileStream OpenWrite(FileMode fileMode = FileMode.Create, System.IO.FileAccess fileAccess = System.IO.FileAccess.Write, FileShare share = FileShare.None) {
            if (IsOpen) {
                Close();
            }

            stream = FileAccess.Open(OpenFilePath, fileMode, fileAccess, share);
            state = state == State.Cached || state == State.Uploaded ? State.OpenedCache : State.OpenedSource;
            return stream;
        }

        /// <summary>
        /// stream and state are reset in finally even when closing throws, and false is returned
        /// instead of the exception. An Uploaded file comes back as Cached.
        /// </summary>
        public bool Close() {
            try {
                if (stream != null) {
                    stream.Close();
                    stream.Dispose();
                }
                return true;
            } catch {
                return false;
            } finally {
                stream = null;
                state  = IsCached ? State.Cached : State.Source;
            }
        }

        /// <summary>
        /// state returns to Source even if the delete throws, and that exception still propagates.
        /// </summary>
        public void DiscardCache() {
            if (state == State.Source || cacheFile == null) {
                return;
            }

            if (IsOpen) {
                Close();
            }

            try {
                fileAccessLocal.DeleteFile(cacheFile);
            } finally {
                cacheFile = null;
                state     = State.Source;
            }
        }

        /// <summary>
        /// Only closes the stream; the local copy stays until Upload or DiscardCache removes it.
        /// </summary>
        public void Dispose() {
            Close();
        }

        private enum State {
            Source       = 0,
            Cached       = 1,
            OpenedSource = 2,
            OpenedCache  = 3,
            Uploaded     = 4
        }

        private readonly string             sourcePath;
        private readonly string             cachePath;
        /// <summary>
        /// Actual local copy path, set by Download or CreateNew and cleared when that copy is
        /// deleted.
        /// </summary>
        private          string             cacheFile;
        private          FileStream         stream;
        private          State              state;
        private readonly IFileAccessBasic    fileAccessSource;
        private readonly IFileAccessBasic    fileAccessLocal;
        private readonly bool               compressed;
    }
}
