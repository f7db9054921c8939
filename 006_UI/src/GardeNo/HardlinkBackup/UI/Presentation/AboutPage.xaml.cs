/*
 * Shows the program's title, version, licence type and licensee, read fresh each time the page is
 * shown; the page never blocks hiding or closing.
 */
using System.Windows.Controls;
using GardeNo.License;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.Services;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>The program's name and version and the licence it runs under.</summary>
    public partial class AboutPage : UserControl, IPage
    {
        public static readonly string NAME = typeof(AboutPage).Name;

        public AboutPage()
        {
            InitializeComponent();
            BackButton.Content = SummaryPageStrings.BackButtonContent();
            AboutHeader.Content = SettingsPageResources.AboutHeader();
        }

        private IPageController PageController { get; set; }

        public string PageName => NAME;

        public void Initialize(IPageController controller)
        {
            PageController = controller;
        }

        public void Show(params object[] parameters)
        {
            System.Reflection.Assembly assembly = typeof(AboutPage).Assembly;
            LicenseRegistry license = Program.GetLicenseRegistry();
            ApplicationText.Text = AssemblyHelper.GetAssemblyTitle(assembly);
            VersionText.Text = AssemblyHelper.GetAssemblyVersionAsString(assembly);
            // A registered licence whose expiration date lies before
            // LicenseRegistry.UNRESTRICTED_DATE shows that date with its type. An unregistered
            // licence, or one expiring at or after that date, shows the type alone.
            LicenseText.Text = license.Registered && license.ExpirationDate.CompareTo(LicenseRegistry.UNRESTRICTED_DATE) < 0
                ? string.Format(GlobalStrings.LicensePatternExpiration(), license.LicenseType.Name, license.ExpirationDate)
                : string.Format(GlobalStrings.LicensePattern(), license.LicenseType.Name);
            // An unregistered licence shows the unregistered message instead of a licensee name.
            LicenseeText.Text = license.Registered ? license.Licensee.FullName : GlobalStrings.UnregisteredMessage();
            // The title is the about header rather than a definition file name.
            PageController.GetService<ITitleService>().UpdateTitle(SettingsPageResources.AboutHeader(), this);
        }

        public bool ValidatePage(bool allowUserInteraction) => true;

        public bool RequestHide(string nextPageToShow) => true;

        public void Hide() { }

        public bool RequestClose() => true;

        public void Close() { }
    }
}
