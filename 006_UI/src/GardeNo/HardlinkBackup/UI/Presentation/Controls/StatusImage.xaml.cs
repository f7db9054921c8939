/*
 * Shows at most one status icon out of a fixed set, chosen by a status keyword. The Status
 * dependency property and the Show and Hide methods all feed ProcessStatus. ProcessStatus makes
 * each icon visible only when its keyword matches the given string, ignoring case, and collapses
 * all the others.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GardeNo.HardlinkBackup.UI.Presentation.Controls
{
	/// <summary>
	/// Interaction logic for StatusImage.xaml
	/// </summary>
	public partial class StatusImage : UserControl
	{
		/// <summary>
		/// This keyword matches no icon, so it hides them all; any unrecognized string has the same
		/// effect.
		/// </summary>
		public const string STATUS_HIDDEN = "hide";
		public const string STATUS_OK = "ok";
		public const string STATUS_STOP = "stop";
		public const string STATUS_CLOSE = "close";
		public const string STATUS_CLOSERED = "closered";
		public const string STATUS_INFO = "info";
		public const string STATUS_WARNING = "warning";
		public const string STATUS_ERROR = "error";
		public const string STATUS_SLEEP = "sleep";
		public const string STATUS_RUNNING = "running";
		public const string STATUS_LOCK = "lock";

		public StatusImage()
			: base()
		{
			InitializeComponent();
			// WPF does not invoke the change callback for the metadata default "", so the icons
			// are collapsed explicitly here rather than by the callback.
			this.Hide();
		}

		public static readonly DependencyProperty StatusProperty =
			 DependencyProperty.Register(
					"Status",
					typeof(String),
					typeof(StatusImage),
					new UIPropertyMetadata("", Updated));

		/// <summary>
		/// Only the new value is needed, because every icon is reset on each call.
		/// </summary>
		private static void Updated(DependencyObject e, DependencyPropertyChangedEventArgs args)
		{
			((StatusImage)e).ProcessStatus((String)args.NewValue);
		}

		public String Status
		{
			get { return (String)GetValue(StatusProperty); }
			set { SetValue(StatusProperty, value); }
		}

		private void ProcessStatus(String status)
		{
			// A null or empty status counts as hidden.
			if (String.IsNullOrEmpty(status))
			{
				status = STATUS_HIDDEN;
			}

			// Each comparison needs the whole keyword but ignores case. For example, "Warning"
			// shows only WarningIcon, while "warn" matches nothing and collapses every icon.
			Boolean visible = status.Equals(STATUS_OK, StringComparison.InvariantCultureIgnoreCase);
			OkIcon.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

			visible = status.Equals(STATUS_CLOSE, StringComparison.InvariantCultureIgnoreCase);
			CloseIcon.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

			visible = status.Equals(STATUS_CLOSERED, StringComparison.InvariantCultureIgnoreCase);
			CloseRedIcon.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

			visible = status.Equals(STATUS_INFO, StringComparison.InvariantCultureIgnoreCase);
			InfoIcon.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

			visible = status.Equals(STATUS_WARNING, StringComparison.InvariantCultureIgnoreCase);
			WarningIcon.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

			visible = status.Equals(STATUS_ERROR, StringComparison.InvariantCultureIgnoreCase);
			ErrorIcon.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

			visible = status.Equals(STATUS_STOP, StringComparison.InvariantCultureIgnoreCase);
			StopIcon.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

			visible = status.Equals(STATUS_SLEEP, StringComparison.InvariantCultureIgnoreCase);
			SleepIcon.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

			visible = status.Equals(STATUS_RUNNING, StringComparison.InvariantCultureIgnoreCase);
			RunningIcon.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

			visible = status.Equals(STATUS_LOCK, StringComparison.InvariantCultureIgnoreCase);
			LockIcon.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Hide and the Show methods change only the icons, not the Status property. If a binding
		/// later sets Status to the value it already holds, the callback does not fire.
		/// </summary>
		public void Hide()
		{
			this.ProcessStatus(STATUS_HIDDEN);
		}

		public void ShowOk()
		{
			this.ProcessStatus(STATUS_OK);
		}

		public void ShowStop()
		{
			this.ProcessStatus(STATUS_STOP);
		}

		public void ShowClose()
		{
			this.ProcessStatus(STATUS_CLOSE);
		}

		public void ShowInfo()
		{
			this.ProcessStatus(STATUS_INFO);
		}

		public void ShowWarning()
		{
			this.ProcessStatus(STATUS_WARNING);
		}

		public void ShowError()
		{
			this.ProcessStatus(STATUS_ERROR);
		}

		public void ShowSleep()
		{
			this.ProcessStatus(STATUS_SLEEP);
		}

		public void ShowRunning()
		{
			this.ProcessStatus(STATUS_RUNNING);
		}

		public void ShowLock()
		{
			this.ProcessStatus(STATUS_LOCK);
		}
	}
}
