// Stand-in for AlphaVSS (Alphaleonis.Win32.Vss, Windows Volume Shadow Copy, not served on NuGet) and for the
// engine's VssBackup wrapper over it, which the first commit lacks. It behaves as a machine where no snapshot
// can be had: creating a VssBackup fails, so ShadowCopyWorker records its "not supported" warning and the
// backup reads the live files.
using System;
using System.Collections.Generic;

namespace Alphaleonis.Win32.Vss
{
    /// <summary>A volume that cannot take part in a shadow copy set.</summary>
    [Serializable]
    public class VssVolumeNotSupportedException : Exception
    {
        public VssVolumeNotSupportedException(string volume) : base("Volume does not support shadow copies: " + volume) { }
    }

    /// <summary>No shadow copy service on this machine.</summary>
    [Serializable]
    public class UnsupportedOperatingSystemException : Exception
    {
        public UnsupportedOperatingSystemException() : base("Volume Shadow Copy Service is not available on this system.") { }
    }
}

namespace GardeNo.HardlinkBackup.Engine.VSS
{
    using Alphaleonis.Win32.Vss;

    /// <summary>One shadow copy set over the volumes added to it.</summary>
    public sealed class VssBackup : IDisposable
    {
        private readonly List<string> volumes = new List<string>();

        public VssBackup() => throw new UnsupportedOperatingSystemException();

        public IEnumerable<string> Volumes => volumes;

        public void Setup(int timeoutSeconds) => throw new UnsupportedOperatingSystemException();

        public void AddVolume(string volume) => throw new VssVolumeNotSupportedException(volume);

        public void PrepareBackup() => throw new UnsupportedOperatingSystemException();

        public bool ContainsVolume(string volume) => volumes.Contains(volume);

        public string GetSnapshotPath(string path) => path;

        public void Dispose() => volumes.Clear();
    }
}
