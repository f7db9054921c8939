/*
 * Declares five shared routed UI commands, created without text or input gestures. A routed
 * command does nothing by itself; the CommandBinding that handles it along the element tree
 * decides what runs.
 */
using System.Windows.Input;

namespace GardeNo.HardlinkBackup.UI.Presentation {
    public class HardlinkBackupCommands {

        public static RoutedUICommand ExecuteBackupCommand = new RoutedUICommand();
        public static RoutedUICommand RestoreBackupSetCommand = new RoutedUICommand();
        public static RoutedUICommand SettingsCommand = new RoutedUICommand();
        public static RoutedUICommand AboutCommand = new RoutedUICommand();
        public static RoutedUICommand ShowCommand = new RoutedUICommand();
    }
}
