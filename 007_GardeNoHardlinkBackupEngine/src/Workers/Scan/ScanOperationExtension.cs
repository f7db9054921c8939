/*
 * Holds the list of all scan operations and turns an array of them into their enum member names,
 * one string per element, keeping the order.
 */
namespace GardeNo.HardlinkBackup.Engine.Workers.Scan
{
	public static class ScanOperationExtension
	{
		public static readonly ScanOperation[] ALL_SCAN_OPERATIONS = { ScanOperation.ScanDirectory, ScanOperation.ScanFile };

		public static string[] ToStrings(this ScanOperation[] operations)
		{
			string[] strings = new string[operations.Length];
			for (int x = 0; x < operations.Length; x++)
			{
				strings[x] = operations[x].GetType().GetEnumName(operations[x]);
			}
			return strings;
		}

	}
}
