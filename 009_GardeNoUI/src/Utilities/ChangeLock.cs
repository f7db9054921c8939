namespace GardeNo.UI.Utilities {
    using System;
    using System.Collections.Generic;
    using GardeNo.Utilities;


    /// <summary>
    /// Keeps a set of objects that are currently "entered" and refuses to enter the same object
    /// twice. Enter adds an object and returns an IDisposable. Disposing that object, or calling
    /// Exit, removes it again. An instance may carry a default object, used whenever a call passes
    /// null. Without a default, any call that passes null throws IllegalStateException. Every
    /// access to the set holds a lock on this instance.
    /// </summary>
    public class ChangeLock {
        /// ---------------------------------------------------------------------
        private readonly object _dependend;
        /// ---------------------------------------------------------------------
        private readonly LinkedList<object> _locks = new LinkedList<object>();


        /// ---------------------------------------------------------------------
        public ChangeLock() {
            // With no default object, every call to IsAcquired, Enter or Exit must pass an object.
            // The Acquired property always throws.
            _dependend = null;
        }
        /// ---------------------------------------------------------------------
        public ChangeLock(object dependend) {
            ArgumentChecker.CheckNotNull(dependend, "dependend");
            _dependend = dependend;
        }


        /// ---------------------------------------------------------------------
        public object Dependend {
            get {
                return _dependend;
            }
        }
        /// ---------------------------------------------------------------------
        public Boolean Acquired {
            get {
                // Checks only the default object, so it throws on an instance created without one.
                return IsAcquired(_dependend);
            }
        }


        /// ---------------------------------------------------------------------
        public Boolean IsAcquired(object dependend = null) {
            lock(this) {
                if (dependend == null) {
                    dependend  = _dependend;
                }
                if (dependend != null) {
                    // LinkedList.Contains compares with Equals, so two distinct objects that
                    // compare equal count as the same entry.
                    return _locks.Contains(dependend);
                }
                throw new IllegalStateException(
                    "Invocation without dependend in ChangeLock without initial dependency"
                );
            }
        }
        /// ---------------------------------------------------------------------
        public IDisposable Enter(object dependend = null) {
            // The default can be read outside the lock because _dependend is readonly.
            if (dependend == null) {
                dependend  = _dependend;
            }
            lock(this) {
                if (dependend == null) {
                    throw new IllegalStateException(
                        "Invocation without dependend in ChangeLock without initial dependency"
                    );
                }
                // A second Enter for the same object before it is released throws. For example,
                // Enter(a) followed by Enter(a) fails, while Enter(a) followed by Enter(b)
                // succeeds.
                if (_locks.Contains(dependend)) {
                    throw new IllegalStateException(
                        "Program logic tries to reenter lock for MoveApprovalVertice"
                    );
                }
                _locks.AddFirst(dependend);
                // The returned handle remembers the resolved object, so disposing it releases the
                // same object even when Enter fell back to the default.
                return new Lock(this, dependend);
            }
        }
        /// ---------------------------------------------------------------------
        public void Exit(object dependend = null) {
            if (dependend == null) {
                dependend  = _dependend;
            }
            if (dependend == null) {
                throw new IllegalStateException(
                    "Invocation without dependend in ChangeLock without initial dependency"
                );
            }
            lock(this) {
                // Removing an object that is not held does nothing, so calling Exit twice is
                // harmless.
                _locks.Remove(dependend);
            }
        }


        /// ---------------------------------------------------------------------
        private sealed class Lock: IDisposable {
            /// -----------------------------------------------------------------
            private readonly ChangeLock _changeLock;
            /// -----------------------------------------------------------------
            private          object     _dependend;


            /// -----------------------------------------------------------------
            public Lock(ChangeLock changeLock, object dependend) {
                ArgumentChecker.CheckNotNull(changeLock, "changeLock");
                _changeLock = changeLock;
                _dependend  = dependend;
            }


            /// -----------------------------------------------------------------
            public void Dispose() {
                // Only the first Dispose calls Exit. Once it has released the object,
                // later calls change nothing.
                if (_dependend != null) {
                    // Clearing the reference after Exit makes any further Dispose call a no-op.
                    _changeLock.Exit(_dependend);
                    _dependend = null;
                }
            }
        }
    }
}
