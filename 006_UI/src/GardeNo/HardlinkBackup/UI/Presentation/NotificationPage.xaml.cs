/*
 * Lets the user configure backup notifications, with the NotificationDialogCore serving as the
 * data context for all bindings. Hyperlinks in two read-only rich-text descriptions come back to
 * StartHyperlinkClick. An "insert:" link types a "{name}" placeholder into whichever of the
 * subject or message box has focus. A "navigate:" link asks the page controller to open another
 * page, so Initialize must run before any such link is clicked. Help ids and validation depend on
 * the selected notification tab and the e-mail recipient field.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GardeNo.HardlinkBackup.UI.DialogCore;
using GardeNo.States;
using GardeNo.UI.Controls;
using GardeNo.UI.Dialogs;
using GardeNo.UI.States;
using GardeNo.UI.Utilities;
using GardeNo.UI.ValidationRules;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>  Interaction logic for NotificationPage  </summary>
    public partial class NotificationPage: UserControl, IHelpProvider, IPage
    {
        /// <summary>
        /// A link target such as "insert:Name" puts "{Name}" into the focused e-mail box;
        /// "navigate:Page" or "navigate:Page.a.b" opens a page through the controller.
        /// </summary>
        public const String INSERT_URI_PREFIX = "insert:";
        public const String NAVIGATE_URI_PREFIX = "navigate:";
        public static readonly String NAME = typeof(NotificationPage).Name;

        readonly NotificationDialogCore dialogCore = new NotificationDialogCore();

        public NotificationPage()
        {
            InitializeComponent();
            DataContext = dialogCore;

            LockedPanel.LicenseRegistry = Program.GetLicenseRegistry();
            LockedPanel.DesiredLicense = Program.ProfessionalLicense;

            
            // The documents are made unfocusable because insert links act only on the subject or
            // message box that currently holds focus.
            EMailDescription.Document.SubscribeToAllHyperlinks(StartHyperlinkClick);
            EMailDescription.Document.SetFocusable(false);

            EMailNotConfiguredWarning.Document.SubscribeToAllHyperlinks(StartHyperlinkClick);
            EMailNotConfiguredWarning.Document.SetFocusable(false);


            new StringValidationRule(EMailTo, TextBox.TextProperty).AllowEmpty = false;
            // Recipient entry is enabled only when both hold: the locked panel is collapsed and
            // the e-mail notification tab is selected.
            dialogCore.EmailToEnabled = ANDBooleanState.Create(new IBooleanState[] {
                new VisibilityBooleanState(LockedPanel, Visibility.Collapsed),
                new IsSelectedBooleanState(EMailNotification)});
        }

        public int GetHelpId()
        {
            // Each tab adds a fixed offset to the page's base id: with a base of 500, the e-mail
            // tab yields 503, and an unmatched selection yields 500.
            int baseId = PageIdLookup.GetPageId(NAME);
            if (NotificationTabs.SelectedItem == NoNotification)
                return baseId + 1;
            if (NotificationTabs.SelectedItem == SummaryNotification)
                return baseId + 2;
            if (NotificationTabs.SelectedItem == EMailNotification)
                return baseId + 3;
            return baseId;
        }



        IPageController PageController { get; set; }

        #region IPage

        public string PageName => NAME;

        public void Initialize(IPageController controller)
        {
            PageController = controller;
            dialogCore.ServiceLocator = controller;
        }

        public void Show(params object[] parameters)
        {
        }

        public bool ValidatePage(bool allowUserInteraction)
        {
            bool hasValidationErrors = this.HasValidationErrors(true);

            // The error message is shown only when interaction is allowed, but the validation
            // result is returned in either case.
            if (hasValidationErrors && allowUserInteraction)
                MessageBoxHelper.ShowErrorMessage(GlobalStrings.ErrorValidation());
            return !hasValidationErrors;
        }

        public bool RequestHide(string nextPageToShow)
        {
            return true;
        }

        public void Hide()
        {
        }

        public bool RequestClose()
        {
            return true;
        }

        public void Close()
        {
        }

        #endregion

        public void StartHyperlinkClick(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Documents.Hyperlink hyperlink)
            {
                String uri = hyperlink.NavigateUri.ToString();
                if (uri.StartsWith(INSERT_URI_PREFIX))
                {
                    uri = uri.Substring(INSERT_URI_PREFIX.Length);
                    // For example, "insert:Date" becomes "{Date}".
                    String text = "{" + uri + "}";

                    // If neither the message box nor the subject box has focus, the click inserts
                    // nothing.
                    if (EMailMessage.IsFocused)
                    {
                        EMailMessage.InsertTextAtCursorPosition(text);
                    } else if (EMailSubject.IsFocused)
                    {
                        EMailSubject.InsertTextAtCursorPosition(text);
                    }
                } else if (uri.StartsWith(NAVIGATE_URI_PREFIX))
                {
                    uri = uri.Substring(NAVIGATE_URI_PREFIX.Length);

                    // The first dot-separated segment names the page; with "navigate:Page.a.b",
                    // ShowPage gets "Page" plus split.Remove(0) as its parameters.
                    String[] split = uri.Split('.');
                    if (split.Length > 1)
                    {
                        PageController.ShowPage(split[0], split.Remove(0));
                    }
                    else
                    {
                        PageController.ShowPage(split[0]);
                    }
                }
            }
        }

        private void EMailInsertProposalButton_OnClick(Object sender, RoutedEventArgs e)
        {
            // Both fields are overwritten with the default resource texts, replacing whatever the
            // user had typed.
            dialogCore.Notifications.NotificationEMailSubject = NotificationPageResources.NotificationEMailDefaultSubject();
            dialogCore.Notifications.NotificationEMailMessage = NotificationPageResources.NotificationEMailDefaultText();
        }
    }
}
