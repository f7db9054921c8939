/*
 * Declares the Netapi32 NetShareCheck import, which asks whether a device is shared on a server,
 * along with enums for its result codes and share types. The int it returns can be compared with
 * NetworkManagementErrorCodes. The out Int64 type matches the long-backed NetShareType.
 */
using System;
using System.Runtime.InteropServices;

namespace GardeNo.Win32.Wrapper
{
   public static class NetAPIFunctions
   {
      public enum NetworkManagementErrorCodes
      {
         NERR_Success = 0x0,
         NERR_NetNameNotFound = 0x906,
         NERR_DeviceNotShared = 0x907
      }

      public enum NetShareType : long
      {
         STYPE_DISKTREE = 0x0,
         STYPE_PRINTQ = 0x1,
         STYPE_DEVICE = 0x2,
         STYPE_IPC = 0x3,
         /// <summary>
         /// STYPE_SPECIAL and STYPE_TEMPORARY are high bits that are ORed onto one of the four base
         /// types, so a reported value can hold more than one member.
         /// </summary>
         STYPE_SPECIAL = 0x80000000,
         STYPE_TEMPORARY = 0x40000000
      }

      [DllImport("Netapi32.dll")]
      public static extern int NetShareCheck(
         [MarshalAs(UnmanagedType.LPWStr)]string serverName,
         [MarshalAs(UnmanagedType.LPWStr)]string device,
         out Int64 type);
   }
}
