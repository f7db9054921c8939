/*
 * Checks CopyFileOptions flag values: Includes is true only when every bit of option is also set
 * in value.
 */
namespace GardeNo.HardlinkBackup.Engine.IO
{
    /// <summary>
    /// Extension methods for CopyFileOptions.
    /// </summary>
    public static class CopyFileOptionsExtension
    {
        /// <summary>
        /// A bitwise 'And' of two copy options
        /// </summary>
        /// <param name="value">host value</param>
        /// <param name="option">option to 'and' with</param>
        /// <returns>True - if the option is included</returns>
        public static bool Includes(this CopyFileOptions value, CopyFileOptions option)
        {
            // A zero option always yields true, because the masked value then equals zero.
            return (value & option) == option;
        }
    }
}
