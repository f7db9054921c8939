using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using GardeNo.Threading;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;

namespace GardeNo.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen : Window, IMessageDisplay
    {
        private Version m_Version;
        private Action<IMessageDisplay> m_InitializationAsyncAction;
        private Action<IMessageDisplay> m_InitializationAction;
        private bool m_Registered;

        /// <summary>
        /// Creates a new splash screen for the application.
        /// </summary>
        /// <param name="logo">The application logo to display (defaults to the window icon)</param>
        public SplashScreen(ImageSource logo = null)
        {
            // InitializeComponent has to run first, because every named element used below is
            // created by it.
            InitializeComponent();
            // The screen always starts as unregistered; the caller switches the state later with
            // SetRegistered or SetUnregistered.
            SetRegistered(false);
            if (logo != null) ApplicationLogo = logo;
            var assembly = Assembly.GetEntryAssembly();
            var titleAttributes = (AssemblyTitleAttribute[])assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), true);
            if (titleAttributes.Length > 0)
                ApplicationName = titleAttributes[0].Title;
            ApplicationVersion = assembly.GetName().Version;
            var copyrightAttributes = (AssemblyCopyrightAttribute[])assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true);
            if (copyrightAttributes.Length > 0)
                Copyright = copyrightAttributes[0].Copyright;
            /* register the loaded event to initialize asynchronously when the splash screen is loaded */
            Loaded += (d, e) => Thread.CurrentThread.StartSubThread("SplashScreen - Loader", InitializeAsync);
        }
        /// <summary>
        /// Occurs when the initialization task should be performed. This function is called asynchronously.
        /// </summary>
        public event Action<IMessageDisplay> InitializationAsyncAction
        {
            add
            {
                // The handler is added without a lock. If another thread replaced the field
                // between the read and CompareExchange, the loop retries on the newer value, so
                // neither change is lost.
                Action<IMessageDisplay> oldHandler, tmpHandler;
                oldHandler = m_InitializationAsyncAction;
                do
                {
                    tmpHandler = oldHandler;
                    Action<IMessageDisplay> newHandler = (Action<IMessageDisplay>)Delegate.Combine(tmpHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref m_InitializationAsyncAction, newHandler, tmpHandler);
                } while (oldHandler != tmpHandler);
            }
            remove
            {
                // This uses the same retry loop as add, so a removal racing with another add or
                // remove is not lost.
                Action<IMessageDisplay> oldHandler, tmpHandler;
                oldHandler = m_InitializationAsyncAction;
                do
                {
                    tmpHandler = oldHandler;
                    Action<IMessageDisplay> newHandler = (Action<IMessageDisplay>)Delegate.Remove(tmpHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref m_InitializationAsyncAction, newHandler, tmpHandler);
                } while (oldHandler != tmpHandler);
            }
        }
        /// <summary>
        /// Occurs when the initialization task should be performed. This function is called on the dispatching thread.
        /// </summary>
        public event Action<IMessageDisplay> InitializationAction
        {
            add
            {
                // This uses the same lock-free combine loop as InitializationAsyncAction.
                Action<IMessageDisplay> oldHandler, tmpHandler;
                oldHandler = m_InitializationAction;
                do
                {
                    tmpHandler = oldHandler;
                    Action<IMessageDisplay> newHandler = (Action<IMessageDisplay>)Delegate.Combine(tmpHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref m_InitializationAction, newHandler, tmpHandler);
                } while (oldHandler != tmpHandler);
            }
            remove
            {
                // This uses the same lock-free remove loop as InitializationAsyncAction.
                Action<IMessageDisplay> oldHandler, tmpHandler;
                oldHandler = m_InitializationAction;
                do
                {
                    tmpHandler = oldHandler;
                    Action<IMessageDisplay> newHandler = (Action<IMessageDisplay>)Delegate.Remove(tmpHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref m_InitializationAction, newHandler, tmpHandler);
                } while (oldHandler != tmpHandler);
            }
        }

        /// <summary>
        /// This runs on the loader sub-thread started from Loaded. The background handlers run
        /// first, and only after they return does the dispatcher part run, so work in
        /// InitializationAction can rely on them.
        /// </summary>
        private void InitializeAsync()
        {
            if (m_InitializationAsyncAction != null)
                m_InitializationAsyncAction(this);
            /* invoke the initialize function and close afterwards */
            Dispatcher.Invoke((Action)(() =>
            {
                // Clearing here keeps a message left over from the background phase from showing
                // during the dispatcher phase. Clearing again afterwards leaves nothing behind.
                ClearMessage();
                 if (m_InitializationAction != null)
                     m_InitializationAction(this);
                ClearMessage();
                // The window closes only after both phases return. An exception from a handler
                // skips this Close.
                Close();
            }));
        }

        /// <summary>
        /// Gets or sets the application logo image that will be displayed on the splash screen.
        /// </summary>
        public ImageSource ApplicationLogo
        {
            get { return imgLogo.Source; }
            set { imgLogo.Source = value; }
        }
        /// <summary>
        /// Gets or sets the application name displayed on the startup screen.
        /// </summary>
        public string ApplicationName
        {
            get { return txtName.Text; }
            set { txtName.Text = value; }
        }
        /// <summary>
        /// Gets or sets the application version displayed on the startup screen.
        /// </summary>
        public Version ApplicationVersion
        {
            get { return m_Version; }
            set
            {
                m_Version = value;
                // m_Version is dereferenced here, so setting null throws.
                runVersion.Text = String.Format("{0}.{1}.{2}.{3}", m_Version.Major, m_Version.Minor, m_Version.Revision, m_Version.Build);
            }
        }
        /// <summary>
        /// Gets or sets the copyright displayed on the startup screen.
        /// </summary>
        public string Copyright
        {
            get { return txtCopyright.Text; }
            // A null or empty value collapses the line, so no blank row takes space.
            set { txtCopyright.Text = value; txtCopyright.Visibility = String.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
        }
        /// <summary>
        /// Gets or sets the license type displayed on the startup screen.
        /// </summary>
        public string LicenseType
        {
            get { return txtLicense.Text; }
            set { txtLicense.Text = value; txtLicense.Visibility = String.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
        }
        /// <summary>
        /// Gets or sets the registration number for the application, to be displayed on the startup screen.
        /// </summary>
        public string SerialNumber
        {
            get { return runSerial.Text; }
            set
            {
                runSerial.Text = value;
                if (!String.IsNullOrEmpty(value))
                {
                    // A non-empty value is shown regrouped by the pattern, and the serial block is
                    // made visible. A null or empty value collapses the block.
                    runSerial.Text = StringUtilities.FormatPattern("XXXXX-XXXXX-XXXXX-XXXXX", value);
                    blockSerial.Visibility = Visibility.Visible;
                }
                else
                    blockSerial.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Marks the application as unregistered and displays an unregistered message.
        /// </summary>
        /// <param name="unregisteredText">The text to be displayed if the application is not registered</param>
        public void SetUnregistered(string unregisteredText)
        {
            // A null text throws, but an empty string is accepted.
            ArgumentChecker.CheckNotNull(unregisteredText, "unregisteredText");
            SetRegistered(false);
            // The text is parsed as flow document content, and its hyperlinks are then made
            // clickable.
            scrollUnregistered.Document = FlowDocumentHelper.BuildFromContentString(unregisteredText);
            FlowDocumentHelper.EnableHyperlinks(scrollUnregistered.Document);
            scrollUnregistered.Visibility = Visibility.Visible;
            // Only one of the registered and unregistered states is shown at a time, so the
            // registration and serial lines are hidden here.
            blockRegistered.Visibility = Visibility.Collapsed;
            blockSerial.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Initializes the information for a registered application and displays a registration 
        /// message on the splash screen.
        /// </summary>
        /// <param name="name">The name of the registered user</param>
        /// <param name="company">The company of the registered user, or an emtpy string</param>
        /// <param name="email">The email of the registered user, or an emtpy string</param>
        public void SetRegistered(string name, string company, string email)
        {
            // Only name is required. company and email may be null or empty and are then left out.
            ArgumentChecker.CheckNotNull(name, "name");
            SetRegistered(true);
            runRegisteredName.Text = name;
            var infoBuilder = new System.Text.StringBuilder();
            /* append the company name */
            if (!String.IsNullOrEmpty(company))
            {
                if (infoBuilder.Length > 0) infoBuilder.Append(", ");
                infoBuilder.Append(company.Trim());
            }
            /* append the email address */
            if (!String.IsNullOrEmpty(email))
            {
                infoBuilder.Append(" (");
                infoBuilder.Append(email.Trim());
                infoBuilder.Append(")");
            }
            runRegisteredInfo.Text = infoBuilder.ToString();
            // The serial block is left as it is. Its visibility is controlled by SerialNumber
            // alone.
            scrollUnregistered.Visibility = Visibility.Collapsed;
            blockRegistered.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Gets a value indicating if the application is registered.
        /// </summary>
        public bool IsRegistered { get { return m_Registered; } }
        /// <summary>
        /// Sets a value indicating if the application is registered.
        /// </summary>
        private void SetRegistered(bool registered)
        {
            m_Registered = registered;
        }

        /* ***IMessageDisplay Implementations Below*** */

        /// <summary>
        /// Presents a special message to the user. 
        /// </summary>
        /// <param name="message">The special message to present.</param>
        /// <param name="progress">The progress of the current task at hand in the interval [0, 1]. The progress indicator is displayed if the progress
        /// is at least 0. If the progress is NaN, then the indicator is displayed in indeterminate mode. For all other negative values, no progress indicator
        /// is displayed and any existing progress indicators are removed.</param>
        /// <exception cref="ArgumentNullException">If the message parameter is null</exception>
        public void ShowMessage(string message, double progress = -1.0)
        {
            ArgumentChecker.CheckNotNull(message, "message");
            // Calls from other threads are marshalled synchronously, so the caller blocks until
            // the UI has been updated.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke((Action<string, double>)this.ShowMessage, message, progress);
                return;
            }
            // Both the text and the progress are updated, so a new message always replaces the
            // previous progress state.
            txtMessage.Text = message;
            txtMessage.Visibility = Visibility.Visible;
            ShowProgress(progress);
        }
        /// <summary>
        /// Updates the progress indicator in the message display to the provided progress. If the progress is NaN, then the indicator is set to indeterminate
        /// mode. For all other negative values, no progress indicator is displayed and any existing progress indicators are removed.
        /// </summary>
        /// <param name="progress">The progress of the current task at hand in the interval [0, 1]</param>
        public void ShowProgress(double progress)
        {
            // Like ShowMessage, this marshals synchronously to the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke((Action<double>)ShowProgress, progress);
                return;
            }
            /* check if progress is at least 0 */
            if (progress >= 0)
            {
                // Progress is on a 0..1 scale and the bar is on 0..100, so 0.42 shows as 42. NaN
                // fails the >= 0 test, so it falls through to the indeterminate branch.
                prgMessage.IsIndeterminate = false;
                prgMessage.Value = progress * 100.0;
            }
            else if (Double.IsNaN(progress))
            {
                prgMessage.IsIndeterminate = true;
            }
            // Every negative value other than NaN hides the bar.
            prgMessage.Visibility = progress >= 0 || Double.IsNaN(progress) ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Clears the currently shown message.
        /// </summary>
        public void ClearMessage()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke((Action)this.ClearMessage);
                return;
            }
            // Only visibility is reset. The old text stays in txtMessage until the next
            // ShowMessage.
            prgMessage.Visibility = Visibility.Collapsed;
            txtMessage.Visibility = Visibility.Collapsed;
        }
    }
}
