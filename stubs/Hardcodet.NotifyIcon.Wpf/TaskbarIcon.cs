// Stand-in for Hardcodet.NotifyIcon.Wpf: a WPF element (for bindings, commands and the dispatcher) that shows a
// System.Windows.Forms.NotifyIcon in the system tray, opens its context menu on a click and runs its double-click
// command; balloon tips go to the notify icon.
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error,
    }

    public enum PopupActivationMode
    {
        LeftClick,
        RightClick,
        LeftOrRightClick,
    }

    public class TaskbarIcon : FrameworkElement
    {
        private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon();

        public TaskbarIcon()
        {
            notifyIcon.Visible = true;
            notifyIcon.DoubleClick += (s, e) => ExecuteCommand(DoubleClickCommand);
            notifyIcon.MouseUp += (s, e) =>
            {
                bool left = e.Button == Forms.MouseButtons.Left, right = e.Button == Forms.MouseButtons.Right;
                if (ContextMenu != null && (MenuActivation == PopupActivationMode.LeftOrRightClick && (left || right)
                    || MenuActivation == PopupActivationMode.LeftClick && left || MenuActivation == PopupActivationMode.RightClick && right))
                {
                    ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                    ContextMenu.IsOpen = true;
                }
            };
            // The tray icon shows the text of the WPF tool tip as its own (at most 63 characters).
            notifyIcon.MouseMove += (s, e) => notifyIcon.Text = ToolTipText();
            Dispatcher.ShutdownStarted += (s, e) => notifyIcon.Dispose();
        }

        public Icon Icon
        {
            get { return notifyIcon.Icon; }
            set { notifyIcon.Icon = value; }
        }

        /// <summary>The WPF tool tip; its text (a string, or a TextBlock in a ToolTip) becomes the tray icon's tool tip.</summary>
        public object TrayToolTip { get; set; }

        public ICommand DoubleClickCommand { get; set; }

        public PopupActivationMode MenuActivation { get; set; } = PopupActivationMode.RightClick;

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            // Windows Forms refuses an empty balloon text.
            notifyIcon.ShowBalloonTip(5000, title ?? "", string.IsNullOrEmpty(message) ? " " : message, (Forms.ToolTipIcon)symbol);
        }

        public void ShowBalloonTip(string title, string message, Icon customIcon)
        {
            ShowBalloonTip(title, message, BalloonIcon.None);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty)
            {
                notifyIcon.Visible = Visibility == Visibility.Visible;
            }
        }

        private string ToolTipText()
        {
            object content = (TrayToolTip as System.Windows.Controls.ToolTip)?.Content ?? TrayToolTip;
            string text = (content as System.Windows.Controls.TextBlock)?.Text ?? content as string ?? "";
            return text.Length > 63 ? text.Substring(0, 63) : text;
        }

        private void ExecuteCommand(ICommand command)
        {
            if (command is RoutedCommand routed)
                routed.Execute(null, this);
            else
                command?.Execute(null);
        }
    }
}
