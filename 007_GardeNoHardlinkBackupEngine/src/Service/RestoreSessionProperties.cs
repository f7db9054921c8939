/*
 * Holds the property name constant for a restore session's finish action.
 */
namespace GardeNo.HardlinkBackup.Engine.Service;

public static class RestoreSessionProperties {
    public const string FINISH_ACTION_PROPERTY_NAME = "FinishAction";
}
