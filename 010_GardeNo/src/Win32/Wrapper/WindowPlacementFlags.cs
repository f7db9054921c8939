/*
 * Bit flags for WINDOWPLACEMENT.flags, which can be ORed together.
 */
using System;

namespace GardeNo.Win32.Wrapper
{
   [Flags]
   public enum WindowPlacementFlags : uint
   {
      WPF_ASYNCWINDOWPLACEMENT = 0x0004,
      WPF_RESTORETOMAXIMIZED = 0x0002,
      WPF_SETMINPOSITION = 0x0001,
   }
}
