/*
 * Registers the two version 1.x and the two version 2.x compatibility readers with the
 * deserializers they extend, by calling the Install method of each; every Install is guarded so
 * repeated calls add nothing.
 */
namespace GardeNo.HardlinkBackup.Engine.Compatibility
{
    public static class Installer
    {
        /// <summary>
        /// Installs all compatibility deserializations of this assembly.
        /// </summary>
        public static void InstallAll ()
        {
            Version1.x.BackupSetTOCompatibilityReader.Install ();
            Version1.x.BackupDefinitionTOCompatibilityReader.Install ();
            Version2.x.BackupSummaryTOCompatibilityReader.Install ();
            Version2.x.BackupSetHbsTOCompatibilityReader.Install ();
        }
    }
}
