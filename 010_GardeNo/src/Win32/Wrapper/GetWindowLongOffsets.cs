/*
 * Defines the Win32 index values passed to GetWindowLong and the flags passed to GetAncestor.
 * Negative indexes select window fields kept by the system rather than the window's extra bytes.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace GardeNo.Win32.Wrapper {
    public enum GetWindowLongOffsets {
        GWL_EXSTYLE = -20,
        GWL_HINSTANCE = -6,
        GWL_HWNDPARENT = -8,
        GWL_ID = -12,
        GWL_STYLE = -16,
        GWL_USERDATA = -21,
        GWL_WNDPROC = -4,
    }

    [Flags]
    public enum GaFlags : uint {
        GA_PARENT = 1,
        GA_ROOT = 2,
        GA_ROOTOWNER = 3,
    }
#pragma warning restore 1591
}
