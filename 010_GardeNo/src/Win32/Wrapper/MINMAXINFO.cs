/*
 * Mirrors the Win32 MINMAXINFO layout as five POINT fields: maximized size and position, and
 * minimum and maximum tracking sizes.
 */
using System.Runtime.InteropServices.ComTypes;

namespace GardeNo.Win32.Wrapper
{
   public struct MINMAXINFO
   {
      public POINT ptReserved;
      public POINT ptMaxSize;
      public POINT ptMaxPosition;
      public POINT ptMinTrackSize;
      public POINT ptMaxTrackSize;
   };

}
