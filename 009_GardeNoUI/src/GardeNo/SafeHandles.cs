/*
 * Wraps native handles in two SafeHandle types, so the runtime calls al.ko or al.kh at most once
 * per owned handle, on Dispose or finalization. The two types differ in which raw values count as
 * invalid.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace GardeNo {

    /// <summary>
    /// Both 0 and -1 count as invalid, so ReleaseHandle is skipped for them. base(true) marks the
    /// handle as owned.
    /// </summary>
    internal sealed class SafeNativeHandle : SafeHandleZeroOrMinusOneIsInvalid {
        public SafeNativeHandle() : base(true) { }
        [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState,
       System.Runtime.ConstrainedExecution.Cer.MayFail)]
        protected override bool ReleaseHandle() {
            al.ko(handle);
            // Reports success regardless of what al.ko does.
            return true;
        }
    }

    /// <summary>
    /// Only IntPtr.Zero is invalid here, so -1 would still be passed to al.kh.
    /// </summary>
    internal sealed class SafeReleaseHandle : System.Runtime.InteropServices.SafeHandle {
        public SafeReleaseHandle()
            : base(IntPtr.Zero, true) {
        }
        public override bool IsInvalid {
            get { return handle == IntPtr.Zero; }
        }
        [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState,
          System.Runtime.ConstrainedExecution.Cer.MayFail)]
        protected override bool ReleaseHandle() {
            // The bool from al.kh becomes the release result; false tells the runtime that the
            // release failed.
            return al.kh(handle);
        }
    }
}
