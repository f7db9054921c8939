/*
 * Three verification choices: none, linked files, or linked target files.
 */
namespace GardeNo.HardlinkBackup.Engine.TO
{
    [System.Serializable]
    public enum VerifyMode
    {
        None,
        VerifyLinkedFiles,
        VerifyLinkedTargetFiles,
    }
}
