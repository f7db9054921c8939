using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace GardeNo.HardlinkBackup.Engine.Workers.Full {
	/// <summary>
	/// A snapshot of the machine's free physical memory and this process's size, taken when
	/// created. Windows is asked through GlobalMemoryStatusEx (kernel32); elsewhere the POSIX
	/// equivalent, MemAvailable of /proc/meminfo, is read.
	/// </summary>
	public class MemoryInfo {
		private const string PROC_MEMINFO = "/proc/meminfo";

		public MemoryInfo() {
			using (Process process = Process.GetCurrentProcess()) {
				CurrentProcessSize = (UInt64)process.WorkingSet64;
			}
			if (File.Exists(PROC_MEMINFO)) {
				// "MemAvailable:   1234567 kB"
				string line = File.ReadAllLines(PROC_MEMINFO).FirstOrDefault(l => l.StartsWith("MemAvailable:"));
				FreePhysicalMemory = line == null ? 0UL : UInt64.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024UL;
			} else {
				var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
				FreePhysicalMemory = GlobalMemoryStatusEx(ref status) ? status.ullAvailPhys : 0UL;
			}
		}

		public UInt64 FreePhysicalMemory { get; }

		public UInt64 CurrentProcessSize { get; }

		[StructLayout(LayoutKind.Sequential)]
		private struct MEMORYSTATUSEX {
			public uint dwLength;
			public uint dwMemoryLoad;
			public ulong ullTotalPhys;
			public ulong ullAvailPhys;
			public ulong ullTotalPageFile;
			public ulong ullAvailPageFile;
			public ulong ullTotalVirtual;
			public ulong ullAvailVirtual;
			public ulong ullAvailExtendedVirtual;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
	}
}
