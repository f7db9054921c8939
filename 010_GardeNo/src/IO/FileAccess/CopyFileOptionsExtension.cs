/*
 * Bit-flag helpers for CopyFileOptions: Includes is true only when every bit of option is set, so
 * option 0 always matches; Remove clears those bits and Add sets them.
 */
using System.Runtime.CompilerServices;

namespace GardeNo.IO.FileAccess {
    public static class CopyFileOptionsExtension {
        public static bool Includes(this CopyFileOptions value, CopyFileOptions option) {
            return (value & option) == option;
        }

        public static CopyFileOptions Remove(this CopyFileOptions value, CopyFileOptions option) {
            return (CopyFileOptions) (((int) value) & (~(int) option));
        }

        public static CopyFileOptions Add(this CopyFileOptions value, CopyFileOptions option) {
            return value | option;
        }
    }
}
