/*
 * Walks a file variant store with a cursor and pauses whenever the StopCondition predicate returns
 * false for the current position. Execute creates a fresh cursor and runs the walk, and
 * ContinueExecution resumes a paused one. Both return true once the cursor is exhausted and
 * cleared, and false when the walk paused, so a caller repeats ContinueExecution until it returns
 * true.
 */
namespace GardeNo.HardlinkBackup.Engine.FileVariant {
    using GardeNo.Utilities;
    using System;

    public class FileVariantWorker {
        private readonly FileVariantStore fileVariantStore;
        private IFileVariantCursor cursor;
        private Predicate<IFileVariantCursor> stopCondition;
        private bool executing;

        public FileVariantWorker(FileVariantStore fileVariantStore) {
            ArgumentChecker.CheckNotNull<FileVariantStore>(fileVariantStore, w.kz(136436092));
            this.fileVariantStore = fileVariantStore;
        }

        public bool ContinueExecution() {
            // The executing flag rejects reentrant calls, such as one made from inside the
            // predicate, which the monitor alone would allow on the same thread.
            ArgumentChecker.CheckTrue(!this.executing, w.kz(136436892), new object[0]);
            lock (this) {
                ArgumentChecker.CheckTrue(!this.executing, w.kz(136436892), new object[0]);
                if (this.cursor == null) {
                    return true;
                }
                this.executing = true;
                try {
                    // The predicate runs after each successful MoveNext. Returning false leaves
                    // the cursor on that variant, and the next call moves past it.
                    while (this.cursor.MoveNext() && ((this.stopCondition == null) || this.stopCondition(this.cursor))) {
                    }
                    // A null current variant is treated as the end of the walk, so the cursor is
                    // dropped and a new Execute becomes possible.
                    if (this.cursor.CurrentFileVariant == null) {
                        this.cursor = null;
                        return true;
                    }
                }
                finally {
                    this.executing = false;
                }
                return false;
            }
        }

        public bool Execute() {
            // A paused walk blocks a new one until ContinueExecution finishes it.
            if (this.cursor != null) {
                ArgumentChecker.Fail(w.kz(136436940), new object[0]);
            }
            lock (this) {
                if (this.cursor != null) {
                    ArgumentChecker.Fail(w.kz(136436940), new object[0]);
                }
                this.cursor = this.fileVariantStore.CreateCursor();
                return this.ContinueExecution();
            }
        }

        public FileVariantStore FileVariantStore {
            get {
                return this.fileVariantStore;
            }
        }

        public Predicate<IFileVariantCursor> StopCondition {
            get {
                return this.stopCondition;
            }
            set {
                this.stopCondition = value;
            }
        }
    }
}
