using System.Runtime.InteropServices;

namespace GardeNo.Win32.Wrapper
{
   /// <summary>
   /// Mirrors the Win32 POINT layout.
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   public struct POINT
   {
      public int x;
      public int y;
   }

   /// <summary>
   /// Mirrors the Win32 RECT layout.
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   public struct RECT
   {
      public int left;
      public int top;
      public int right;
      public int bottom;
   }

   /// <summary>
   /// Mirrors the Win32 MONITORINFO layout; a class, so GetMonitorInfo fills the caller's instance.
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   public class MONITORINFO
   {
      public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
      public RECT rcMonitor;
      public RECT rcWork;
      public int dwFlags;
   }
}
