using System.IO;
using GardeNo.IO.Hash;
using GardeNo.Progress;
using GardeNo.States;
using GardeNo.Utilities;

namespace GardeNo.IO.FileAccess
{
    /// <summary>
    /// Common super interface of the file access interfaces.
    /// </summary>
    public interface IFileAccess
    {
		IHashAlgorithm CreateChecksumHashAlgorithm();
		int ChecksumHashLength();
		bool CanElevateTo<T>() where T : IFileAccess;
		T ElevateTo<T>() where T : IFileAccess;
	}
}
