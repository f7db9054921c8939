/*
 * Mirrors the Win32 WINDOWPLACEMENT layout, whose length field must hold the structure's size
 * before Win32 placement calls accept it.
 */
namespace GardeNo.Win32.Wrapper
{
   public struct WINDOWPLACEMENT
   {
      public int length;
      public WindowPlacementFlags flags;
      public ShowWindowCmd showCmd;
      public POINT ptMinPosition;
      public POINT ptMaxPosition;
      public RECT rcNormalPosition;
   };
}
