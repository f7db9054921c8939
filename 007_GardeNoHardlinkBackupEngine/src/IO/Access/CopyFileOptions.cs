namespace GardeNo.HardlinkBackup.Engine.IO.Access
{
    /// <summary>
    /// Options of copying operations to customize the behavior.
    /// </summary>
    [System.Flags]
    public enum CopyFileOptions
    {
        /// <summary>
        /// No options set.
        /// </summary>
        None = 0x0000,

        /// <summary>
        /// The file attributes are copied from the source.
        /// </summary>
        CopyAttributes = 0x0001,

        /// <summary>
        /// The file security are copied from the source.
        /// </summary>
        CopySecurity = 0x0002,

        /// <summary>
        /// The operation is performed asynchronously.
        /// </summary>
        Async = 0x0004,

        /// <summary>
        /// The used buffer is <u>not</u> buffered by the intern IO system.
        /// </summary>
        Unbuffered = 0x0008,

        /// <summary>
        /// Also copy alternative streams.
        /// </summary>
        AlternativeStreams = 0x100,

        /// <summary>
        /// The target alternative streams will be renamed. Option works in conjunction with <see cref="CopyFileOptions.AlternativeStreams"/>.
        /// </summary>
        AlternativeStreamRenamed = 0x200,

        CalculateChecksum = 0x800,

        Overwrite = 0x1000,

        OverwriteDirect = 0x3000,
    }
}
