/*
 * Card for one source directory of a backup, bound through its DataContext. When a new non-null
 * context arrives, the title is rebuilt from a localized template filled from the
 * SourceDirectoryTO, and both filter controls are updated. Unless touch mode is on, the remove
 * button fades in on hover and out on leave. Clicks on the select and remove buttons become the
 * bubbling Open and Remove routed events, which a parent element handles.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.HardlinkBackup.Engine.TO.BackupDefinition;
using GardeNo.HardlinkBackup.UI.TO;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.Presentation.Controls
{
	public partial class SourceDirectoryControl : UserControl
	{
		public SourceDirectoryControl()
		{
			this.InitializeComponent();
			this.DirectoryFilterLabel.Text = BackupOverviewPageResources.SourceDirectoryControlDirectoryFilterLabel();
			this.FileFilterLabel.Text = BackupOverviewPageResources.SourceDirectoryControlFileFilterLabel();

			// Touch input has no hover, so in touch mode the remove button is made fully opaque up
			// front instead of being animated.
			if (OptionsTO.Instance.VisualOptions.TouchMode)
			{
				RemoveButton.Opacity = 1;
			}
		}

		public static readonly RoutedEvent OpenEvent = EventManager.RegisterRoutedEvent(
			 "Open",
			 RoutingStrategy.Bubble,
			 typeof(RoutedEventHandler),
			 typeof(SourceDirectoryControl));

		public static readonly RoutedEvent RemoveEvent = EventManager.RegisterRoutedEvent(
			 "Remove",
			 RoutingStrategy.Bubble,
			 typeof(RoutedEventHandler),
			 typeof(SourceDirectoryControl));

		protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
		{
			base.OnMouseEnter(e);
			if (!OptionsTO.Instance.VisualOptions.TouchMode)
			{
				DoubleAnimation fadeIn = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(250));
				// The fade-in starts 500 ms after the pointer enters and lasts 250 ms; the
				// fade-out in OnMouseLeave starts at once.
				fadeIn.BeginTime = TimeSpan.FromMilliseconds(500);
				this.RemoveButton.BeginAnimation(OpacityProperty, fadeIn);
			}
		}

		protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			if (!OptionsTO.Instance.VisualOptions.TouchMode)
			{
				DoubleAnimation fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(250));
				this.RemoveButton.BeginAnimation(OpacityProperty, fadeOut);
			}
		}

		public SourceDirectoryTO SourceDirectory
		{
			// This casts the DataContext, so a context of any other non-null type throws here.
			get { return (SourceDirectoryTO)this.DataContext; }
		}

		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// A null context skips the refresh and leaves the previous title in place.
			if (e.NewValue != null)
			{
				this.Refresh();
			}
		}

		private void Refresh()
		{
			DirectoryTitle.SetFormattedText(TextVariableReplacer.FromText(BackupOverviewPageResources.SourceDirectoryControlTitle(), SourceDirectory).ReplacedText);

			FileFilter.UpdateBindingTarget(false);
			DirectoryFilter.UpdateBindingTarget(false);
		}

		public event RoutedEventHandler Open
		{
			add { AddHandler(OpenEvent, value); }
			remove { RemoveHandler(OpenEvent, value); }
		}

		public event RoutedEventHandler Remove
		{
			add { AddHandler(RemoveEvent, value); }
			remove { RemoveHandler(RemoveEvent, value); }
		}

		private void SelectButtonClick(object sender, RoutedEventArgs e)
		{
			this.RaiseEvent(new RoutedEventArgs(OpenEvent));
			// Marking the click handled stops the button's own Click from bubbling on alongside
			// the new routed event.
			e.Handled = true;
		}

		private void RemoveButtonClick(object sender, RoutedEventArgs e)
		{
			this.RaiseEvent(new RoutedEventArgs(RemoveEvent));
			e.Handled = true;
		}
	}
}
