/*
 * Shows a lock notice when the current license ranks below the license a feature needs. License,
 * DesiredLicense and Big are dependency properties whose changes all go to UpdateFlowDocument.
 * That method fills the header text and rebuilds the flow document from localized text, with both
 * license names substituted. Setting LicenseRegistry copies the registry's current license type
 * into License and subscribes for later updates, so the panel follows registry changes without
 * further calls.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using GardeNo.License;
using GardeNo.UI.Controls;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation.Controls
{
	public partial class LockedPanel : UserControl
	{
		private LicenseRegistry licenseRegistry = null;

		public LockedPanel()
		{
			this.InitializeComponent();
			// Vertical scrolling in the document view is switched off once here; rebuilding the
			// document later does not change this setting.
			DocumentView.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
		}

		public static readonly DependencyProperty LicenseProperty =
			 DependencyProperty.Register(
					"License",
					typeof(LicenseType),
					typeof(LockedPanel),
					new UIPropertyMetadata(null, Updated));

		public static readonly DependencyProperty DesiredLicenseProperty =
			 DependencyProperty.Register(
					"DesiredLicense",
					typeof(LicenseType),
					typeof(LockedPanel),
					new UIPropertyMetadata(null, Updated));

		public static readonly DependencyProperty BigProperty =
			 DependencyProperty.Register(
					"Big",
					typeof(bool),
					typeof(LockedPanel),
					new UIPropertyMetadata(true, Updated));

		/// <summary>
		/// All three properties share this change callback, so changing any one of them rebuilds
		/// the whole panel content.
		/// </summary>
		private static void Updated(DependencyObject e, DependencyPropertyChangedEventArgs args)
		{
			((LockedPanel)e).UpdateFlowDocument();
		}

		private void UpdateFlowDocument()
		{
			// Until both licenses are set, nothing is rebuilt and Visibility keeps its previous
			// value.
			if (License != null && DesiredLicense != null)
			{
				MessageText.Text = String.Format(GlobalStrings.LockedPanelHeader(), DesiredLicense.Name, License.Name);

				TextVariableReplacer replacer = TextVariableReplacer.FromText(GlobalStrings.LockedPanelDescription(), null);
				replacer["License"] = License.Name;
				replacer["DesiredLicense"] = DesiredLicense.Name;

				// Big chooses the larger header font and the big-text document pattern; its
				// metadata default is true.
				if (Big)
				{
					MessageText.FontSize = 24;
					DocumentView.Document = FlowDocumentHelper.BuildFromContentString(
						 FlowDocumentHelper.BIGTEXT_FLOWDOCUMENT_PATTERN,
						 replacer.ReplacedText
					);
				}
				else
				{
					MessageText.FontSize = 16;
					DocumentView.Document = FlowDocumentHelper.BuildFromContentString(
						 FlowDocumentHelper.DEFAULT_FLOWDOCUMENT_PATTERN,
						 replacer.ReplacedText
					);
				}

				FlowDocumentHelper.EnableHyperlinks(DocumentView.Document);

				// The panel is visible only while the current license's Order is strictly lower.
				// For example, Order 1 against a desired Order 2 shows the panel, and equal orders
				// collapse it.
				this.Visibility = License.Order < DesiredLicense.Order
					 ? Visibility.Visible
					 : Visibility.Collapsed;
			}
		}

		public LicenseRegistry LicenseRegistry
		{
			get
			{
				return licenseRegistry;
			}
			set
			{
				// The panel detaches from the previous registry first, so that registry stops
				// pushing updates into it.
				if (licenseRegistry != null)
				{
					licenseRegistry.RemoveUpdateRegistrationListener(LicenseUpdateRegistration);
				}
				licenseRegistry = value;
				if (licenseRegistry != null)
				{
					// Assigning License fires the property callback, so the panel refreshes at
					// once.
					this.License = licenseRegistry.LicenseType;
					licenseRegistry.AddUpdateRegistrationListener(LicenseUpdateRegistration);
				}
			}
		}

		private void LicenseUpdateRegistration()
		{
			this.License = licenseRegistry.LicenseType;
		}

		public LicenseType License
		{
			get
			{
				return (LicenseType)GetValue(LicenseProperty);
			}
			set
			{
				SetValue(LicenseProperty, value);
			}
		}

		public LicenseType DesiredLicense
		{
			get { return (LicenseType)GetValue(DesiredLicenseProperty); }
			set { SetValue(DesiredLicenseProperty, value); }
		}

		public Boolean Big
		{
			get { return (Boolean)GetValue(BigProperty); }
			set { SetValue(BigProperty, value); }
		}
	}
}
