/*
 * Shows a message window whose buttons, countdown and background action each end it by storing a
 * result object and closing it. Each button keeps a handler in its Tag. A click runs that handler,
 * and the window closes only when the handler returns non-null. StartCountdown arms a one-second
 * DispatcherTimer that counts down in the TimerMessage format and, at zero, settles the result.
 * StartAsynchronousAction runs a delegate on a new thread and stores the finished action. Result
 * then unwraps an action's result or rethrows a stored exception, so callers read it after the
 * window has closed.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using GardeNo.Progress;
using GardeNo.States;
using GardeNo.Utilities;
using GardeNo.UI.Utilities;
using GardeNo.Win32;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;

namespace GardeNo.UI.Dialogs.MessageBox
{
    public partial class MessageBoxWindow : ICloseable
    {
        public static readonly DependencyProperty TimerMessageTextProperty = DependencyProperty.Register("TimerMessageText", typeof(string), typeof(MessageBoxWindow));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(MessageBoxWindow));

        /// <summary>
        /// Shared by StartCountdown and the tick handler: its Tag holds the countdown result. It is
        /// stopped on Closed so no tick runs against a closed window.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer();
        private MessageBoxType _messageBoxType;
        /// <summary>
        /// Remaining seconds, formatted into the timer message as argument {0}.
        /// </summary>
        private int _countdownTime;
        /// <summary>
        /// Holds whatever ended the dialog: a button handler's return value, the countdown result,
        /// MessageBoxButton.Cancel or a finished ProcessDelegateAction. It is null until one of
        /// these sets it.
        /// </summary>
        private object _result;
        /// <summary>
        /// Format string for the countdown text. It must be set before StartCountdown, since
        /// string.Format throws on a null format.
        /// </summary>
        private string _progressTemplateMessage;

        public MessageBoxWindow()
        {
            InitializeComponent();
            // Uses the active window as owner if there is one and centers over it; without an
            // owner the window is centered on the screen.
            Owner = Application.Current.GetActiveWindow();
            WindowStartupLocation = Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            DataContext = this;
            _result = null;
            Closed += (s, e) => _timer.Stop();

            _timer.Interval = new TimeSpan(0, 0, 1);
            _timer.Tick += (d, e) =>
            {
                // Example: StartCountdown(3, x) shows 3, the next two ticks show 2 and 1, and the
                // third tick reaches 0 and ends the dialog after three seconds.
                _countdownTime--;
                if (_countdownTime <= 0)
                {
                    _timer.Stop();
                    _countdownTime = 0;
                    UpdateTimerMessage();
                    // A button whose Tag is the same object as the countdown result is clicked, so
                    // its handler decides the result. Otherwise the countdown result is stored
                    // directly.
                    foreach (var control in this.ButtonPanel.Children)
                    {
                        if (control is Button && ((Button)control).Tag == _timer.Tag)
                        {
                            ButtonClicked((Button)control);
                            return;
                        }
                    }
                    _result = _timer.Tag;
                    Close();
                    return;
                }
                UpdateTimerMessage();
            };
        }

        /// <summary>
        /// Disables the close button and the Alt+F4 key combination, because the message box is expected
        /// to be closed by some programmatic means.
        /// </summary>
        private void DisableCloseMethod(object d, EventArgs e)
        {
            // WindowInteropHelper.Handle is zero until the native window exists, so this only
            // takes effect once the window's handle has been created.
            WindowManagementUtilities.SetSystemButtons(new WindowInteropHelper(this).Handle, false, false, null, false);
        }

        public ICloseable ThreadSafeCloseable
        {
            // Returns a new wrapper on every read, pairing this window's Dispatcher with its Close
            // method.
            get { return new ThreadSafeICloseable(Dispatcher, Close); }
        }

        private void UpdateTimerMessage()
        {
            TimerMessageText = string.Format(_progressTemplateMessage, _countdownTime);
        }

        /// <summary>
        /// Autoclose the window and set the result to MessageBoxButton.Cancel.
        /// </summary>
        public void Cancel()
        {
            // Called from another thread, it reruns itself synchronously on the UI thread, so the
            // result is set and the window closed before Invoke returns.
            if (Dispatcher.CheckAccess())
            {
                _result = MessageBoxButton.Cancel;
                Close();
            }
            else
            {
                Dispatcher.Invoke(new Action(Cancel));
            }
        }


        /// <summary>
        /// These convenience overloads funnel into the five-argument AddButton. A fixed result is
        /// wrapped in a lambda that always returns it.
        /// </summary>
        public void AddButton(string text, object buttonResult)
        {
            AddButton(text, null, buttonResult);
        }

        public void AddButton(string text, string tooltip, object buttonResult)
        {
            // required for capturing
            AddButton(text, tooltip, () => buttonResult, null);
        }

        public void AddButton(string text, Func<object> buttonHandler, IBooleanState enabledState = null)
        {
            AddButton(text, null, buttonHandler, enabledState);
        }

        public void AddButton(string text, string tooltip, Func<object> buttonHandler, IBooleanState enabledState = null, bool isUACButton = false)
        {
            // The handler is stored in Tag and cast back to Func<object> in ButtonClicked. A
            // handler that returns null leaves the window open.
            ArgumentChecker.CheckNotNull(text, "text");
            ArgumentChecker.CheckNotNull(buttonHandler, "buttonHandler");
            Button button = new Button();
            button.Content = text;
            button.ToolTip = tooltip;
            button.Tag = buttonHandler;
            button.Click += ButtonClicked;
            if (isUACButton) button.SetUacShield(true);
            if (enabledState != null)
            {
                // Binds IsEnabled to the state's Value property, so the button follows that state.
                Binding binding = new Binding("Value");
                binding.Source = enabledState;
                button.SetBinding(IsEnabledProperty, binding);
            }
            // Buttons appear in the panel in the order they are added.
            ButtonPanel.Children.Add(button);
        }

        public void StartCountdown(int countdown, object countDownResult)
        {
            // The countdown must be at least one second and its result non-null. The first message
            // shows the full count before any tick.
            ArgumentChecker.CheckRange(countdown, 1, int.MaxValue, "countdown");
            ArgumentChecker.CheckNotNull(countDownResult, "countDownResult");
            _timer.Tag = countDownResult;
            _countdownTime = countdown;
            UpdateTimerMessage();
            _timer.Start();
        }

        public void StartAsynchronousAction(Delegate action, params object[] input)
        {
            ArgumentChecker.CheckNotNull(action, "action");
            ProcessDelegateAction delegateAction = new ProcessDelegateAction(action);
            delegateAction.SetInput(input);
            delegateAction.ExecutionFinished += ActionOnFinished;
            // The action runs on a plain new thread. ActionOnFinished is raised from that thread
            // and marshals itself back to the UI thread.
            new Thread(delegateAction.Execute).Start();
        }

        private void ActionOnFinished(ProcessDelegateAction action)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action<ProcessDelegateAction>(ActionOnFinished), action);
                return;
            }
            // The action itself is stored; Result later reads its Result property.
            _result = action;
            Close();
        }

        private void ButtonClicked(Button button)
        {
            // A null return keeps the dialog open; any other value becomes the result and closes
            // the window.
            _result = ((Func<object>)button.Tag).Invoke();
            if (_result != null)
            {
                Close();
            }
        }

        public object Result
        {
            get
            {
                // A finished action yields its own result, and a stored Exception is thrown to the
                // reader. Any other value, including null when nothing set it, is returned as is.
                if (_result is ProcessDelegateAction)
                {
                    return ((ProcessDelegateAction)_result).Result;
                }
                if (_result is Exception)
                {
                    throw (Exception)_result;
                }
                return _result;
            }
        }

        public MessageBoxType MessageBoxType
        {
            get { return _messageBoxType; }
            set
            {
                _messageBoxType = value;
                // Each listed type sets an icon and a title, while Progress instead hides the
                // image and shows the progress icon. A value that is not listed only changes the
                // stored type.
                switch (value)
                {
                    case MessageBoxType.Info:
                        MessageBoxImage.Source = UI.Resources.MessageBoxResources.info.ToBitmapSource();
                        Title = UI.Resources.MessageBoxResources.MessageBox_Title_Info;
                        break;
                    case MessageBoxType.Question:
                        MessageBoxImage.Source = UI.Resources.MessageBoxResources.help.ToBitmapSource();
                        Title = UI.Resources.MessageBoxResources.MessageBox_Title_Question;
                        break;
                    case MessageBoxType.Warning:
                        MessageBoxImage.Source = UI.Resources.MessageBoxResources.warning.ToBitmapSource();
                        Title = UI.Resources.MessageBoxResources.MessageBox_Title_Warning;
                        break;
                    case MessageBoxType.Error:
                        MessageBoxImage.Source = UI.Resources.MessageBoxResources.error.ToBitmapSource();
                        Title = UI.Resources.MessageBoxResources.MessageBox_Title_Error;
                        break;
                    case MessageBoxType.Progress:
                        MessageBoxImage.Visibility = Visibility.Collapsed;
                        ProgressIcon.Visibility = Visibility.Visible;
                        Title = UI.Resources.MessageBoxResources.MessageBox_Title_Progress;
                        break;
                }
            }
        }


        public void AddDefaultMessageButtons(MessageBoxButton messageBoxButtons)
        {
            // Flags are tested one by one, so buttons always appear in the order Ok, Yes, No,
            // Cancel, Close. For example, Yes|No adds Yes then No, each returning its own flag
            // value as the result.
            if ((messageBoxButtons & MessageBoxButton.Ok) == MessageBoxButton.Ok)
            {
                AddButton(UI.Resources.MessageBoxResources.MessageBox_Button_Ok, null, MessageBoxButton.Ok);
            }
            if ((messageBoxButtons & MessageBoxButton.Yes) == MessageBoxButton.Yes)
            {
                AddButton(UI.Resources.MessageBoxResources.MessageBox_Button_Yes, null, MessageBoxButton.Yes);
            }
            if ((messageBoxButtons & MessageBoxButton.No) == MessageBoxButton.No)
            {
                AddButton(UI.Resources.MessageBoxResources.MessageBox_Button_No, null, MessageBoxButton.No);
            }
            if ((messageBoxButtons & MessageBoxButton.Cancel) == MessageBoxButton.Cancel)
            {
                AddButton(UI.Resources.MessageBoxResources.MessageBox_Button_Cancel, null, MessageBoxButton.Cancel);
            }
            if ((messageBoxButtons & MessageBoxButton.Close) == MessageBoxButton.Close)
            {
                AddButton(UI.Resources.MessageBoxResources.MessageBox_Button_Close, null, MessageBoxButton.Close);
            }
        }


        public string TimerMessage
        {
            get { return _progressTemplateMessage; }
            set
            {
                _progressTemplateMessage = value;
                // Reformats at once with the current count, which is 0 before any countdown
                // starts.
                TimerMessageText = string.Format(_progressTemplateMessage, _countdownTime);
            }
        }

        /// <summary>
        /// Private CLR wrapper over the dependency property; XAML reaches it through DataContext =
        /// this.
        /// </summary>
        private string TimerMessageText
        {
            get { return (string)GetValue(TimerMessageTextProperty); }
            set { SetValue(TimerMessageTextProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }


        /// <summary>
        /// Click handler attached to every added button; the sender is cast to Button.
        /// </summary>
        public void ButtonClicked(object sender, EventArgs eventArgs)
        {
            ButtonClicked((Button)sender);
        }
    }
}
