/*
 * A toolbar control with four action buttons on the left and three on the right.
 */
using System.Windows;
using System.Windows.Controls;

namespace GardeNo.HardlinkBackup.UI.Presentation {
    /// <summary>
    /// Interaction logic for ButtonBar.xaml
    /// </summary>
    public sealed partial class ButtonBar : UserControl {
        public ButtonBar() {
            InitializeComponent();
        }
    }
}
