using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.TO.BackupDefinition
{
    /// <summary>
    /// Bit access on int masks (weekdays of <see cref="WeeklyTriggerTO"/>) in extension form.
    /// </summary>
    internal static class BitExtension
    {
        public static bool IsBitSet(this int data, int pos) => BitUtilities.IsBitSet(data, pos);

        public static int SetBit(this int data, int pos, bool value) => BitUtilities.SetBit(data, pos, value);
    }
}
