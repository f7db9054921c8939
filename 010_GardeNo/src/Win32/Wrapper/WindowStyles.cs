using System;

namespace GardeNo.Win32.Wrapper
{
   /// <summary>
   /// Win32 WS_ window style bits.
   /// </summary>
   [Flags]
   public enum WindowStyles : uint
   {
      WS_MAXIMIZEBOX = 0x00010000,
      WS_MINIMIZEBOX = 0x00020000,
      WS_THICKFRAME = 0x00040000,
      WS_SYSMENU = 0x00080000,
   }

   /// <summary>
   /// Win32 WS_EX_ extended window style bits.
   /// </summary>
   [Flags]
   public enum WindowExtendedStyles : uint
   {
      WS_EX_DLGMODALFRAME = 0x00000001,
      WS_EX_TOOLWINDOW = 0x00000080,
      WS_EX_APPWINDOW = 0x00040000,
      WS_EX_NOACTIVATE = 0x08000000,
   }
}
