/*
 * Lists the two delete operations and converts an array of operations to their enum member names,
 * in the same order.
 */
using System;

namespace GardeNo.HardlinkBackup.Engine.Workers.Delete
{
  public static class DeleteOperationExtension
  {
    public static readonly DeleteOperation[] ALL_DELETE_OPERATIONS = new DeleteOperation[]
    {
      DeleteOperation.DeleteDirectory,
      DeleteOperation.DeleteFile
    };

    public static string[] ToStrings(this DeleteOperation[] operations)
    {
      string[] arr = new string[operations.Length];
      for (int i = 0; i < operations.Length; i++)
      {
        // Enum.GetName returns null for a value with no named member, so such entries stay null.
        arr[i] = Enum.GetName(operations[i].GetType(), operations[i]);
      }
      return arr;
    }
  }
}
