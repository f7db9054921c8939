/*
 * Maintains a boolean state that is true when the file variant store's cache size has reached or
 * passed a configurable maximum. The constructor subscribes to changes of the maximum and to the
 * store's add, remove and trim events, and each of these reruns Check. Reads of the value also
 * rerun Check first, so the result follows the current size even when no event has fired. Dispose
 * detaches all four handlers.
 */
namespace GardeNo.HardlinkBackup.Engine.FileVariant {
    using GardeNo.States;
    using GardeNo.UI;
    using GardeNo.Utilities;
    using Microsoft.Win32;

    public class FileVariantStoreMaxCacheSizeBooleanState : AbstractBooleanState, IConditionalBooleanState {
        private string reason = w.kz(136436762);
        private readonly FileVariantStore fileVariantStore;
        private readonly IState<ulong> maxCacheSize;

        public FileVariantStoreMaxCacheSizeBooleanState(FileVariantStore store, IState<ulong> maxCacheSize) {
            ArgumentChecker.CheckNotNull<FileVariantStore>(store, w.kz(136436783));
            ArgumentChecker.CheckNotNull<IState<ulong>>(maxCacheSize, w.kz(136436795));
            this.fileVariantStore = store;
            this.maxCacheSize = maxCacheSize;
            this.maxCacheSize.StateChanged += new StateChangedHandler<ulong>(this.OnMaxCacheSizeChanged);
            store.FileVariantAdded += new FileVariantStore.FileVariantEventMethod(this.OnFileVariantChanged);
            store.FileVariantRemoved += new FileVariantStore.FileVariantEventMethod(this.OnFileVariantChanged);
            store.FileVariantStoreTrimmed += new FileVariantStore.FileVariantStoreTrimmedMethod(this.OnFileVariantStoreTrimmed);
        }

        public void Check() {
            // The comparison is inclusive. With a maximum of 1000 and a cache size of exactly
            // 1000, the state becomes true. A maximum of 0 makes it true for any size.
            base.SetValue((this.fileVariantStore.CacheSize >= this.maxCacheSize.Value));
        }

        public override void Dispose() {
            base.Dispose();
            // Each handler is removed with a new delegate instance. This works because delegate
            // removal matches on target and method, not on the delegate object.
            this.fileVariantStore.FileVariantAdded -= new FileVariantStore.FileVariantEventMethod(this.OnFileVariantChanged);
            this.fileVariantStore.FileVariantRemoved -= new FileVariantStore.FileVariantEventMethod(this.OnFileVariantChanged);
            this.fileVariantStore.FileVariantStoreTrimmed -= new FileVariantStore.FileVariantStoreTrimmedMethod(this.OnFileVariantStoreTrimmed);
            this.maxCacheSize.StateChanged -= new StateChangedHandler<ulong>(this.OnMaxCacheSizeChanged);
        }

        private void OnMaxCacheSizeChanged(IState<ulong> state) {
            this.Check();
        }

        private void OnFileVariantChanged(IFileVariant fileVariant, FileVariantStore.IndexType indexType, ulong index) {
            this.Check();
        }

        private void OnFileVariantStoreTrimmed(ulong trimToIndex) {
            this.Check();
        }

        public FileVariantStore FileVariantStore {
            get {
                return this.fileVariantStore;
            }
        }

        public ulong MaxCacheSize {
            get {
                return this.maxCacheSize.Value;
            }
        }

        public string Reason {
            get {
                return this.reason;
            }
            set {
                this.reason = value;
            }
        }

        /// <summary>
        /// Recomputing here means a reader gets the comparison for the store's current size, not
        /// just the result left by the last event.
        /// </summary>
        protected override void PreValueAccess(bool currentState, bool checkActual) {
            this.Check();
        }
    }
}
