namespace GardeNo.HardlinkBackup.Engine.IO.Access
{
    using System.Security.Cryptography;

    /// <summary>
    /// Object can be transformed to another instance handling the same logical disk and path but providing other methods.
    /// </summary>
    public interface IFileAccess
    {
        #region Public Methods

        /// <summary>
        /// Helps to create the hash algorithm for the current storage.
        /// </summary>
        /// <returns></returns>
        HashAlgorithm CreateChecksumHashAlgorithm();

        int ChecksumHashLength();

        bool CanElevateTo<T>() where T : IFileAccess;

        T ElevateTo<T>() where T : IFileAccess;
        #endregion Public Methods
    }
}
