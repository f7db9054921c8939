/*
 * Shows a cleanup page whose bindings resolve against a CleanUpDialogCore and whose content sits
 * behind a licence panel that asks for the professional licence. Initialize must run before use:
 * it stores the page controller, hands it to the dialog core as its service locator and puts a
 * number-lookup delegate on the backup-set list. Validation, hiding and closing always succeed,
 * and both buttons just return to the previous page.
 */
using System.Windows;
using System.Windows.Controls;
using GardeNo.HardlinkBackup.UI.DialogCore;
using GardeNo.UI;
using GardeNo.UI.Dialogs;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation {
  /// <summary>
  /// Interaktionslogik für CleanUpPage.xaml
  /// </summary>
  public partial class CleanUpPage : UserControl, IPage {
    public static readonly string NAME = typeof( CleanUpPage ).Name;
    public string PageName { get { return CleanUpPage.NAME; } }
    private IPageController PageController { get; set; }
    private readonly CleanUpDialogCore dialogCore = new CleanUpDialogCore();

    public CleanUpPage() {
      this.InitializeComponent();
      this.DataContext = this.dialogCore;
      this.LockedPanel.LicenseRegistry = Program.GetLicenseRegistry();
      this.LockedPanel.DesiredLicense = Program.ProfessionalLicense;
    }

    public void Initialize( IPageController controller ) {
      this.PageController = controller;
      this.dialogCore.ServiceLocator = controller;
      // The Tag carries a string-to-int lookup bound to the backup model's GetTargetNumber, so the
      // list can resolve target numbers without holding the model itself.
      this.ExistingBackupSetsListView.Tag = new System.Func<string, int>( this.dialogCore.BackupModel.GetTargetNumber );
    }

    public void Show( params object[] parameters ) { }


    public bool ValidatePage( bool allowUserInteraction ) {
      return true;
    }

    public bool RequestHide( string nextPageToShow ) {
      // Hiding is allowed whenever validation passes, and ValidatePage always returns true.
      return this.ValidatePage( true );
    }

    public void Hide() { }

    public bool RequestClose() {
      return true;
    }

    public void Close() { }

    private void SaveButtonClick( object sender, RoutedEventArgs e ) {
      this.PageController.ShowLastPage();
    }

    private void CancelButtonClick( object sender, RoutedEventArgs e ) {
      this.PageController.ShowLastPage();
    }
  }
}
