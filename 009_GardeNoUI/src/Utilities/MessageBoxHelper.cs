/*
 * Builds and shows the application's message windows: error reports derived from exceptions, info,
 * question and warning boxes with Yes/No or custom action buttons, and progress boxes that either
 * stay open without blocking or block while a delegate runs. Each method that creates or shows a
 * window itself first passes its own method and arguments to
 * Application.Current.Dispatcher.InvokeIfNeeded. When that returns true, the method just returns
 * the out value it received, so the window work below runs only when it returned false. Show
 * methods usually get their window from a Build method, call ShowDialog and unbox the window's
 * Result as a MessageBoxButton. An omitted caption is replaced by a resource title chosen from the
 * box type, and all members are static with no fields, so calls share nothing but the dispatcher.
 */
using GardeNo.States;
using GardeNo.UI.Dialogs.MessageBox;
using GardeNo.UI.Resources;
using GardeNo.Utilities;
using System;
using System.Windows;
using static GardeNo.UI.Dialogs.MessageBox.MessageBoxType;
using MessageBoxButton = GardeNo.UI.Dialogs.MessageBox.MessageBoxButton;

namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// Groups the helpers into three stages. Exception-to-text localization comes first, then
    /// generic typed boxes built by BuildMessageBoxWindow, then progress boxes built by
    /// ShowWaitMessage or BuildWaitMessage. Callers that need to adjust a window before it appears
    /// should use a Build method and call ShowDialog or Show themselves.
    /// </summary>
    public class MessageBoxHelper
    {
        #region Error Messages

        /// <summary>
        /// Turns an exception into a caption and message, looked up in the given resource manager
        /// when there is one, and shows them as a modal error box. When includeStack is true, the
        /// exception's stack trace is appended after the localized text.
        /// </summary>
        public static void ShowErrorMessage(Exception exception,
                                            System.Resources.ResourceManager resourceManager,
                                            bool includeStack = false)
        {
            // A null exception is rejected before any dispatching or lookup happens.
            ArgumentChecker.CheckNotNull(exception, nameof(exception));

            // Handle UI thread
            if (Application.Current?.Dispatcher != null)
            { 
                // Unlike the other entry points, this one checks that an application and
                // dispatcher exist; without them it carries on and shows the box on the calling
                // thread.
                if (Application.Current.Dispatcher.InvokeIfNeeded(ShowErrorMessage, exception, resourceManager, includeStack))
                    return;
            }

            // The resource key is the exception's runtime type name unless the exception
            // implements ICodedException, whose Id wins. For example, a plain
            // InvalidOperationException looks up "InvalidOperationException" for the text and
            // "InvalidOperationException_Caption" for the title.
            string localizationID = exception.GetType().Name;
            if (exception is ICodedException)
                localizationID = ((ICodedException)exception).Id;

            // Both outputs are assigned on every branch of the try and in the catch, so the later
            // append and show always see definite values.
            string localizedMessage;
            string localizedCaption;
            try
            {
                // With no resource manager there is nothing to localize, so the generic technical
                // error text is formatted with the exception itself as its only argument, under
                // the generic error title.
                if (resourceManager == null)
                {
                    localizedMessage = String.Format(MessageBoxResources.MessageBox_TechnicalError_Text, exception);
                    localizedCaption = MessageBoxResources.MessageBox_Title_Error;
                }
                else
                {   // Try to get Localized resources for exception
                    // ResourceManager.GetString returns null for an absent key. In that case the
                    // exception's own Message is used unchanged and no variable substitution runs.
                    localizedMessage = resourceManager.GetString(localizationID);
                    // ReplaceVariables receives "%(" and ")" as opening and closing markers and
                    // single quotes as a further pair. It also gets ReplaceObjectStringVariables
                    // as the callback and the exception as the context that callback resolves
                    // property names against.
                    localizedMessage = localizedMessage == null ? exception.Message : StringUtilities.ReplaceVariables(localizedMessage,
                                                                                                                      "%(",
                                                                                                                      ")",
                                                                                                                      "'",
                                                                                                                      "'",
                                                                                                                      ReplaceObjectStringVariables,
                                                                                                                      exception);

                    // The caption key is the message key plus "_Caption". A missing caption falls
                    // back to the generic error title, even when the message itself was found.
                    localizedCaption = resourceManager.GetString(localizationID + "_Caption");
                    localizedCaption = localizedCaption == null ? MessageBoxResources.MessageBox_Title_Error : StringUtilities.ReplaceVariables(localizedCaption,
                                                                                                                                                 "%(",
                                                                                                                                                 ")",
                                                                                                                                                 "'",
                                                                                                                                                 "'",
                                                                                                                                                 ReplaceObjectStringVariables,
                                                                                                                                                 exception);
                }
            }
            catch
            {
                // Any failure during lookup or substitution lands here, including exceptions that
                // escape ReplaceObjectStringVariables. The result is the same technical text and
                // title as the no-resource-manager branch, so an error report is still shown.
                localizedMessage = String.Format(MessageBoxResources.MessageBox_TechnicalError_Text, exception);
                localizedCaption = MessageBoxResources.MessageBox_Title_Error;
            }

            // The stack is appended after localization, so it is never run through variable
            // substitution. It is also added to the fallback text.
            if (includeStack)
                localizedMessage += "\n\nStack:\n" + exception.StackTrace;

            // Goes through the caption-and-message overload, which re-enters the dispatcher check
            // and shows an Error box with a single OK button.
            ShowErrorMessage(localizedCaption, localizedMessage);
        }

        /// <summary>
        /// Resolves one variable found by ReplaceVariables. The variable's Name is a public
        /// property of the context object, and its optional first argument is a dot-separated path
        /// walked from that value. If any step cannot be resolved, the variable's own ReplaceString
        /// is returned. The targetPosition and addText parameters are accepted to fit the callback
        /// shape but are not read here.
        /// </summary>
        public static string ReplaceObjectStringVariables(StringVariable stringVariable,
                                                          int targetPosition,
                                                          ref bool addText,
                                                          object context)
        {
            // Both the variable and the context must be non-null, so ShowErrorMessage always
            // supplies the exception as context.
            ArgumentChecker.CheckNotNull(stringVariable, nameof(stringVariable));
            ArgumentChecker.CheckNotNull(context, nameof(context));

            object obj;
            string replaceString;
            try
            {
                // The first step always reads a property of the context itself. For a context
                // exception, the Name "InnerException" gives the inner exception object.
                obj = GetObject(context, stringVariable.Name);

                // Process arguments
                if (stringVariable.Arguments.Length > 0)
                {
                    // Only Arguments[0] is used, and it is split on dots. For example, Name
                    // "InnerException" with argument "Source.Length" reads
                    // context.InnerException.Source.Length; a null in the middle makes the next
                    // GetObject throw.
                    foreach (string path in stringVariable.Arguments[0].Split('.'))
                    {
                        obj = GetObject(obj, path);
                    }
                }

                // A path that resolves all the way but ends on a null value yields the literal
                // text "<null>", not the fallback ReplaceString.
                replaceString = obj == null ? "<null>" : obj.ToString();
            }
            catch (ArgumentNullException)
            {
                // ArgumentNullException is the only signal GetObject uses for "cannot resolve".
                // Catching just that type turns a null link or an unknown property name into the
                // fallback text, while other exceptions propagate to the caller.
                replaceString = stringVariable.ReplaceString;
            }

            return replaceString;
        }

        /// <summary>
        /// Reads a public property by exact, case-sensitive name through reflection. Both a null
        /// source object and a missing property throw ArgumentNullException, which is how
        /// ReplaceObjectStringVariables tells an unresolvable step apart from a value.
        /// </summary>
        private static object GetObject(object obj, string path)
        {
            // An empty path segment, as produced by "a..b", passes this check but finds no
            // property and so throws below.
            ArgumentChecker.CheckNotNull(path, nameof(path));

            // Checked before GetType, so a null link in a property chain becomes the resolver's
            // fallback signal rather than a NullReferenceException.
            if (obj == null)
                throw new ArgumentNullException();

            // Type.GetProperty(string) searches public instance and static properties. A name that
            // matches more than one property raises AmbiguousMatchException, which is not the
            // exception type ReplaceObjectStringVariables catches.
            var propertyInfo = obj.GetType().GetProperty(path);
            if (propertyInfo != null)
                return propertyInfo.GetValue(obj, null);

            throw new ArgumentNullException();
        }

        #endregion Error Messages

        #region Message Boxes

        /// <summary>
        /// Shows a modal box of the given type and returns only after the user closes it; the
        /// choice made is not reported back. The button argument selects which single default
        /// button BuildMessage adds.
        /// </summary>
        public static void ShowMessage(MessageBoxType messageBoxType,
                                       string localizedCaption,
                                       string localizedMessage,
                                       MessageBoxResult button = MessageBoxResult.OK)
        {
            // Handle UI thread
            if (Application.Current.Dispatcher.InvokeIfNeeded(ShowMessage,
                                                              messageBoxType,
                                                              localizedCaption,
                                                              localizedMessage,
                                                              button))
                return;

            // ShowDialog blocks this dispatcher thread until the window closes, so callers on the
            // UI thread resume only afterwards.
            BuildMessage(messageBoxType,
                         localizedCaption,
                         localizedMessage,
                         button).ShowDialog();
        }

        /// <summary>
        /// Returns a configured but not yet shown window with at most one default button, so the
        /// caller decides between Show and ShowDialog.
        /// </summary>
        public static MessageBoxWindow BuildMessage(MessageBoxType messageBoxType,
                                                    string localizedCaption,
                                                    string localizedMessage,
                                                    MessageBoxResult button = MessageBoxResult.OK)
        {
            // The second argument is the text ArgumentChecker reports on failure, not a parameter
            // name.
            ArgumentChecker.CheckNotNull(localizedMessage, "localizedMessage == null");

            // Handle UI thread
            if (Application.Current.Dispatcher.InvokeIfNeeded(BuildMessage,
                                                              out MessageBoxWindow messageBoxWindow,
                                                              messageBoxType,
                                                              localizedCaption,
                                                              localizedMessage,
                                                              button))
                return messageBoxWindow;

            // No format parameters are passed, so BuildMessageBoxWindow formats caption and
            // message with an empty array. Literal braces must be doubled, and a placeholder such
            // as {0} makes string.Format throw FormatException.
            messageBoxWindow = BuildMessageBoxWindow(messageBoxType,
                                                     localizedCaption,
                                                     localizedMessage);

            // Maps the WPF MessageBoxResult to the helper's own MessageBoxButton for the single
            // default button. Any other value, such as MessageBoxResult.None, matches no case and
            // leaves the window with no default button.
            switch (button)
            {
                case MessageBoxResult.OK:
                    messageBoxWindow.AddDefaultMessageButtons(MessageBoxButton.Ok);
                    break;

                case MessageBoxResult.Cancel:
                    messageBoxWindow.AddDefaultMessageButtons(MessageBoxButton.Cancel);
                    break;

                case MessageBoxResult.Yes:
                    messageBoxWindow.AddDefaultMessageButtons(MessageBoxButton.Yes);
                    break;

                case MessageBoxResult.No:
                    messageBoxWindow.AddDefaultMessageButtons(MessageBoxButton.No);
                    break;
            }

            return messageBoxWindow;
        }

        /// <summary>
        /// Passes a null caption, which BuildMessageBoxWindow replaces with the error title
        /// resource because the type is Error.
        /// </summary>
        public static void ShowErrorMessage(string localizedMessage)
        {
            ShowMessage(Error,
                        null,
                        localizedMessage,
                        MessageBoxResult.OK);
        }

        /// <summary>
        /// Both texts go through string.Format with no parameters on their way to the window, so
        /// braces inside them must be escaped.
        /// </summary>
        public static void ShowErrorMessage(string localizedCaption,
                                            string localizedMessage)
        {
            ShowMessage(Error,
                        localizedCaption,
                        localizedMessage,
                        MessageBoxResult.OK);
        }

        /// <summary>
        /// Same as ShowYesNoMessage with the Question type; the returned value is the button the
        /// window recorded as its Result.
        /// </summary>
        public static MessageBoxButton ShowYesNoQuestionMessage(string localizedCaption,
                                                                string localizedMessage,
                                                                params object[] parameters)
        {
            return ShowYesNoMessage(Question,
                                    localizedCaption,
                                    localizedMessage,
                                    parameters);
        }

        /// <summary>
        /// Shows a modal box with Yes and No default buttons and returns the chosen button. The
        /// window is built here directly, so no countdown is possible, and the caption, unlike the
        /// message, is not passed through string.Format.
        /// </summary>
        public static MessageBoxButton ShowYesNoMessage(MessageBoxType messageBoxType,
                                                        string localizedCaption,
                                                        string localizedMessage,
                                                        params object[] parameters)
        {
            ArgumentChecker.CheckNotNull(localizedMessage, "localizedMessage == null");

            // Handle UI thread
            if (Application.Current.Dispatcher.InvokeIfNeeded(ShowYesNoMessage,
                                                              out MessageBoxButton messageBoxButton,
                                                              messageBoxType,
                                                              localizedCaption,
                                                              localizedMessage,
                                                              parameters))
                return messageBoxButton;

            // The question title is the fallback for every box type, including Warning. This
            // differs from BuildMessageBoxWindow, which picks the title by type.
            if (localizedCaption == null)
                localizedCaption = MessageBoxResources.MessageBox_Title_Question;

            // Only the message is formatted. For example, "Delete {0} files?" with parameters 3
            // becomes "Delete 3 files?", while braces in the caption stay literal.
            localizedMessage = string.Format(localizedMessage, parameters);

            var messageBoxWindow = new MessageBoxWindow
            {
                MessageBoxType = messageBoxType,
                Text = localizedMessage
            };

            if (localizedCaption != null)
                messageBoxWindow.Title = localizedCaption;

            // The two buttons are passed as one combined flag value, so MessageBoxButton is used
            // as a bit set here.
            messageBoxWindow.AddDefaultMessageButtons(MessageBoxButton.Yes | MessageBoxButton.No);
            messageBoxWindow.ShowDialog();
            // Result is returned as object and unboxed to MessageBoxButton, so it must hold a
            // MessageBoxButton when the dialog closes.
            return (MessageBoxButton)messageBoxWindow.Result;
        }

        /// <summary>
        /// Identical to the question variant except for the Warning type. The caption still
        /// defaults to the question title.
        /// </summary>
        public static MessageBoxButton ShowYesNoWarningMessage(string localizedCaption,
                                                               string localizedMessage,
                                                               params object[] parameters)
        {
            return ShowYesNoMessage(Warning,
                                    localizedCaption,
                                    localizedMessage,
                                    parameters);
        }

        /// <summary>
        /// Question-typed shortcut with no countdown. The null message and -1 count mean
        /// BuildMessageBoxWindow starts no timer.
        /// </summary>
        public static MessageBoxButton ShowActionCancelMessage(string localizedCaption,
                                                               string localizedMessage,
                                                               string localizedActionButtonLabel,
                                                               params object[] parameters)
        {
            return ShowActionCancelMessage(Question,
                                           localizedCaption,
                                           localizedMessage,
                                           localizedActionButtonLabel,
                                           null,
                                           -1,
                                           parameters);
        }

        /// <summary>
        /// Same as the question shortcut but lets the caller choose the box type; the countdown
        /// stays off.
        /// </summary>
        public static MessageBoxButton ShowActionCancelMessage(MessageBoxType messageBoxType,
                                                               string localizedCaption,
                                                               string localizedMessage,
                                                               string localizedActionButtonLabel,
                                                               params object[] parameters)
        {
            return ShowActionCancelMessage(messageBoxType,
                                           localizedCaption,
                                           localizedMessage,
                                           localizedActionButtonLabel,
                                           null,
                                           -1,
                                           parameters);
        }

        /// <summary>
        /// Question-typed form that allows a countdown. With countDown at or below zero, the box
        /// waits for a click indefinitely.
        /// </summary>
        public static MessageBoxButton ShowActionCancelMessage(string localizedCaption,
                                                               string localizedMessage,
                                                               string localizedActionButtonLabel,
                                                               string countDownMessage = null,
                                                               int countDown = -1,
                                                               params object[] parameters)
        {
            return ShowActionCancelMessage(Question,
                                           localizedCaption,
                                           localizedMessage,
                                           localizedActionButtonLabel,
                                           countDownMessage,
                                           countDown,
                                           parameters);
        }

        /// <summary>
        /// Shows the action-or-cancel box modally and returns Ok when the custom action button was
        /// used and Cancel for the default cancel button.
        /// </summary>
        public static MessageBoxButton ShowActionCancelMessage(MessageBoxType messageBoxType,
                                                               string localizedCaption,
                                                               string localizedMessage,
                                                               string localizedActionButtonLabel,
                                                               string countDownMessage = null,
                                                               int countDown = -1,
                                                               params object[] parameters)
        {
            // Handle UI thread
            if (Application.Current.Dispatcher.InvokeIfNeeded(ShowActionCancelMessage,
                                                              out MessageBoxButton messageBoxButton,
                                                              messageBoxType,
                                                              localizedCaption,
                                                              localizedMessage,
                                                              localizedActionButtonLabel,
                                                              countDownMessage,
                                                              countDown,
                                                              parameters))
                return messageBoxButton;

            // Building is separate so BuildActionCancelMessage can also serve callers that want to
            // show the window themselves.
            var messageBoxWindow = BuildActionCancelMessage(messageBoxType,
                                                            localizedCaption,
                                                            localizedMessage,
                                                            localizedActionButtonLabel,
                                                            countDownMessage,
                                                            countDown,
                                                            parameters);
            // If a countdown was configured, it was started while the window was built, before
            // this dialog appears.
            messageBoxWindow.ShowDialog();
            return (MessageBoxButton)messageBoxWindow.Result;
        }

        /// <summary>
        /// Builds an unshown window with one custom-labelled action button and a default Cancel
        /// button. Type, caption, message, countdown and format parameters are all handled by
        /// BuildMessageBoxWindow.
        /// </summary>
        public static MessageBoxWindow BuildActionCancelMessage(MessageBoxType messageBoxType,
                                                                string localizedCaption,
                                                                string localizedMessage,
                                                                string localizedActionButtonLabel,
                                                                string countDownMessage = null,
                                                                int countDown = -1,
                                                                params object[] parameters)
        {
            // The label is the only argument checked here; a null message is rejected inside
            // BuildMessageBoxWindow.
            ArgumentChecker.CheckNotNull(localizedActionButtonLabel, "localizedActionButtonLabel == null");

            // Handle UI thread
            if (Application.Current.Dispatcher.InvokeIfNeeded(BuildActionCancelMessage,
                                                              out MessageBoxWindow messageBoxWindow,
                                                              messageBoxType,
                                                              localizedCaption,
                                                              localizedMessage,
                                                              localizedActionButtonLabel,
                                                              countDownMessage,
                                                              countDown,
                                                              parameters))
                return messageBoxWindow;

            messageBoxWindow = BuildMessageBoxWindow(messageBoxType,
                                                     localizedCaption,
                                                     localizedMessage,
                                                     countDownMessage,
                                                     countDown,
                                                     parameters);

            // The custom button reports MessageBoxButton.Ok, so callers compare against Ok to
            // detect the action, whatever its label says.
            messageBoxWindow.AddButton(localizedActionButtonLabel, null, MessageBoxButton.Ok);
            // Added after the action button, so the action button comes first in the window's
            // button collection.
            messageBoxWindow.AddDefaultMessageButtons(MessageBoxButton.Cancel);
            return messageBoxWindow;
        }

        /// <summary>
        /// Offers two custom actions plus Cancel and returns which was chosen: Yes for the first
        /// label, No for the second, Cancel for the default button. Both labels must be non-null,
        /// and there is no countdown.
        /// </summary>
        public static MessageBoxButton Show2ActionCancelMessage(MessageBoxType messageBoxType,
                                                                string localizedCaption,
                                                                string localizedMessage,
                                                                string localizedActionButtonLabel,
                                                                string localizedAction2ButtonLabel,
                                                                params object[] parameters)
        {
            // Labels are checked before the dispatcher hop, so a null label fails on the calling
            // thread.
            ArgumentChecker.CheckNotNull(localizedActionButtonLabel, "localizedActionButtonLabel == null");
            ArgumentChecker.CheckNotNull(localizedAction2ButtonLabel, "localizedAction2ButtonLabel == null");

            // Handle UI thread
            if (Application.Current.Dispatcher.InvokeIfNeeded(Show2ActionCancelMessage,
                                                              out MessageBoxButton messageBoxButton,
                                                              messageBoxType,
                                                              localizedCaption,
                                                              localizedMessage,
                                                              localizedActionButtonLabel,
                                                              localizedAction2ButtonLabel,
                                                              parameters))
                return messageBoxButton;

            // The null message and -1 count disable the countdown, leaving the user's click as the
            // only way the box produces a result.
            var messageBoxWindow = BuildMessageBoxWindow(messageBoxType,
                                                         localizedCaption,
                                                         localizedMessage,
                                                         null,
                                                         -1,
                                                         parameters);
            // The first action is reported as Yes, regardless of its label.
            messageBoxWindow.AddButton(localizedActionButtonLabel,
                                       null,
                                       MessageBoxButton.Yes);
            // The second action is reported as No.
            messageBoxWindow.AddButton(localizedAction2ButtonLabel,
                                       null,
                                       MessageBoxButton.No);
            messageBoxWindow.AddDefaultMessageButtons(MessageBoxButton.Cancel);

            messageBoxWindow.ShowDialog();
            // Callers must compare the returned value with Yes, No or Cancel, not with the label
            // strings.
            return (MessageBoxButton)messageBoxWindow.Result;
        }

        /// <summary>
        /// Common builder for typed boxes. It validates the message, fills in a missing caption
        /// from the type, formats both texts with the parameters, creates the window and optionally
        /// starts a countdown. The window is returned unshown with no buttons, which the callers
        /// add afterwards.
        /// </summary>
        public static MessageBoxWindow BuildMessageBoxWindow(MessageBoxType messageBoxType,
                                                             string localizedCaption,
                                                             string localizedMessage,
                                                             string countDownMessage = null,
                                                             int countDown = -1,
                                                             params object[] parameters)
        {
            ArgumentChecker.CheckNotNull(localizedMessage, "localizedMessage == null");

            // Handle UI thread
            if (Application.Current.Dispatcher.InvokeIfNeeded(BuildMessageBoxWindow,
                                                              out MessageBoxWindow messageBoxWindow,
                                                              messageBoxType,
                                                              localizedCaption,
                                                              localizedMessage,
                                                              countDownMessage,
                                                              countDown,
                                                              parameters))
                return messageBoxWindow;

            // An empty-but-non-null caption is kept as given; only null triggers the type-based
            // default.
            if (localizedCaption == null)
            {
                switch (messageBoxType)
                {
                    case Question:
                        localizedCaption = MessageBoxResources.MessageBox_Title_Question;
                        break;
                    case Info:
                        localizedCaption = MessageBoxResources.MessageBox_Title_Info;
                        break;
                    case Error:
                        localizedCaption = MessageBoxResources.MessageBox_Title_Error;
                        break;
                    case Warning:
                        localizedCaption = MessageBoxResources.MessageBox_Title_Warning;
                        break;
                    case MessageBoxType.Progress:
                        localizedCaption = MessageBoxResources.MessageBox_Title_Progress;
                        break;
                    default:
                        // Types without their own title resource get an empty caption rather than
                        // null, so the string.Format call below always receives a string.
                        localizedCaption = string.Empty;
                        break;
                }
            }

            // Both texts are always formatted, even with an empty parameter array. Resource titles
            // and messages therefore must not contain unescaped braces; with parameters {
            // "report.pdf" }, "Open {0}?" becomes "Open report.pdf?".
            localizedCaption = string.Format(localizedCaption, parameters);
            localizedMessage = string.Format(localizedMessage, parameters);

            // Title is always assigned here, unlike the wait-message builders, which leave it
            // unset when no caption is given.
            messageBoxWindow = new MessageBoxWindow
            {
                MessageBoxType = messageBoxType,
                Text = localizedMessage,
                Title = localizedCaption
            };

            // Any countdown of zero or less, including the default -1, leaves the window without a
            // timer.
            if (countDown > 0)
            {
                // Without a countdown message the window keeps whatever TimerMessage it already
                // has, yet the countdown still starts.
                if (countDownMessage != null)
                    messageBoxWindow.TimerMessage = countDownMessage;
                // MessageBoxButton.Timer is the value handed to the countdown, separate from the
                // Ok, Cancel, Yes and No values the buttons carry.
                messageBoxWindow.StartCountdown(countDown, MessageBoxButton.Timer);
            }

            return messageBoxWindow;
        }

        #endregion Message Boxes

        #region Info Message Boxes

        /// <summary>
        /// Info-typed wrapper around ShowMessage, modal and blocking; a null caption becomes the
        /// info title.
        /// </summary>
        public static void ShowInfoMessage(string localizedCaption,
                                           string localizedMessage,
                                           MessageBoxResult button = MessageBoxResult.OK)
        {
            ShowMessage(Info,
                        localizedCaption,
                        localizedMessage,
                        button);
        }

        /// <summary>
        /// Info-typed wrapper around BuildMessage for callers that want to show the window
        /// themselves.
        /// </summary>
        public static MessageBoxWindow BuildInfoMessage(string localizedCaption,
                                                        string localizedMessage,
                                                        MessageBoxResult button = MessageBoxResult.OK)
        {
            return BuildMessage(Info,
                                localizedCaption,
                                localizedMessage,
                                button);
        }

        #endregion Info Message Boxes

        #region Wait Message Boxes

        /// <summary>
        /// Displays a wait message. This method does not block, but returns a closeable for the window
        /// immediately. The thread's Dispatcher must be running. For an automatically blocking version see
        /// MessageBoxHelper.ShowAsyncActionWaitMessage.
        /// </summary>
        /// <param name="localizedCaption">Caption of the MessagBox</param>
        /// <param name="localizedMessage">Waiting message</param>
        public static ICloseable ShowWaitMessage(string localizedCaption,
                                                 string localizedMessage,
                                                 Action<MessageBoxButton> cancelPressed = null)
        {
            // Forwards with countdown disabled (-1) and no format parameters; the message is still
            // passed through string.Format.
            return ShowWaitMessage(localizedCaption,
                                   localizedMessage,
                                   null,
                                   -1,
                                   cancelPressed);
        }

        /// <summary>
        /// Displays a wait message. This method does not block, but returns a closeable for the window
        /// immediately. The thread's Dispatcher must be running. For an automatically blocking version see
        /// MessageBoxHelper.ShowAsyncActionWaitMessage.
        /// </summary>
        /// <param name="localizedCaption">Caption of the MessagBox</param>
        /// <param name="localizedMessage">Waiting message</param>
        /// <returns>The wait message</returns>
        public static ICloseable ShowWaitMessage(string localizedCaption,
                                                 string localizedMessage,
                                                 string countDownMessage = null,
                                                 int countDown = -1,
                                                 Action<MessageBoxButton> cancelPressed = null,
                                                 params object[] parameters)
        {
            // The message is required; the caption may be null, in which case no title is
            // assigned.
            ArgumentChecker.CheckNotNull(localizedMessage, "localizedMessage == null");

            // Handle UI thread
            if (Application.Current.Dispatcher.InvokeIfNeeded(ShowWaitMessage,
                                   out ICloseable messageBox,
                                   localizedCaption,
                                   localizedMessage,
                                   countDownMessage,
                                   countDown,
                                   cancelPressed,
                                   parameters))
                return messageBox;

            // Built directly rather than through BuildMessageBoxWindow, so a null caption does not
            // pick up the progress title resource.
            var messageBoxWindow = new MessageBoxWindow
            {
                MessageBoxType = MessageBoxType.Progress
            };

            // The caption is formatted only when present, with the same parameters as the message.
            if (localizedCaption != null)
            {
                localizedCaption = string.Format(localizedCaption, parameters);
                messageBoxWindow.Title = localizedCaption;
            }

            // The message is always formatted, so braces must be escaped even when no parameters
            // are given.
            localizedMessage = string.Format(localizedMessage, parameters);
            messageBoxWindow.Text = localizedMessage;

            // The countdown needs both a positive count and a message here. This is stricter than
            // BuildMessageBoxWindow, which starts the timer even without a message. The button
            // value tied to this timer is Close.
            if (countDown > 0 && countDownMessage != null)
            { 
                    messageBoxWindow.TimerMessage = countDownMessage;
                    messageBoxWindow.StartCountdown(countDown, MessageBoxButton.Close);
            }

            // A Cancel button appears only when a callback is supplied; otherwise the window has
            // no buttons and must be closed through the returned closeable or the countdown.
            if (cancelPressed != null)
            {
                messageBoxWindow.AddDefaultMessageButtons(MessageBoxButton.Cancel);
                // The callback runs from the window's Closed event, not from the button. It fires
                // on every close that leaves a non-null Result, such as a countdown expiry, so the
                // callback should inspect the button it receives.
                messageBoxWindow.Closed += delegate
                {
                    // Closing without a recorded Result, for example through the closeable, skips
                    // the callback.
                    if (messageBoxWindow.Result != null)
                        cancelPressed((MessageBoxButton)messageBoxWindow.Result);
                };
            }

            // Show is non-modal and returns immediately, so the caller's code keeps running while
            // the box is visible.
            messageBoxWindow.Show();
            // The returned closeable is taken from the window's ThreadSafeCloseable, not the
            // window itself, for closing it later.
            return messageBoxWindow.ThreadSafeCloseable;
        }

        /// <summary>
        /// Wraps the single input in an object array and uses the Delegate-based overload; the
        /// Action has no result, so the returned object is discarded.
        /// </summary>
        public static void ShowAsyncActionWaitMessage<I>(string localizedCaption,
                                                         string localizedMessage,
                                                         Action<I> asynchronousAction,
                                                         I input,
                                                         params object[] parameters)
        {
            ShowAsyncActionWaitMessage(localizedCaption,
                                       localizedMessage,
                                       asynchronousAction,
                                       new object[] { input },
                                       parameters);
        }

        /// <summary>
        /// Two-input Action variant; the inputs are passed to the delegate in the order given.
        /// </summary>
        public static void ShowAsyncActionWaitMessage<I1, I2>(string localizedCaption,
                                                              string localizedMessage,
                                                              Action<I1, I2> asynchronousAction,
                                                              I1 input1,
                                                              I2 input2,
                                                              params object[] parameters)
        {
            ShowAsyncActionWaitMessage(localizedCaption,
                                       localizedMessage,
                                       asynchronousAction,
                                       new object[] { input1, input2 },
                                       parameters);
        }

        /// <summary>
        /// Takes no inputs, so an empty array is passed, and the window's Result is cast to R on
        /// return.
        /// </summary>
        public static R ShowAsyncActionWaitMessage<R>(string localizedCaption,
                                                      string localizedMessage,
                                                      Func<R> asynchronousAction,
                                                      params object[] parameters)
        {
            // The explicit Delegate cast binds the call to the Delegate-based overload; as a
            // Func<R> this same generic overload would also be a candidate through its params
            // array.
            return (R)ShowAsyncActionWaitMessage(localizedCaption,
                                                 localizedMessage,
                                                 (Delegate)asynchronousAction,
                                                 new object[0],
                                                 parameters);
        }

        /// <summary>
        /// The cast to R unboxes the window's Result. For value-type R, a null Result makes the
        /// cast throw NullReferenceException.
        /// </summary>
        public static R ShowAsyncActionWaitMessage<I, R>(string localizedCaption,
                                                         string localizedMessage,
                                                         Func<I, R> asynchronousAction,
                                                         I input,
                                                         params object[] parameters)
        {
            return (R)ShowAsyncActionWaitMessage(localizedCaption,
                                                 localizedMessage,
                                                 asynchronousAction,
                                                 new object[] { input },
                                                 parameters);
        }

        /// <summary>
        /// Two-input Func variant; inputs are packed in parameter order and the result is cast back
        /// to R.
        /// </summary>
        public static R ShowAsyncActionWaitMessage<I1, I2, R>(string localizedCaption,
                                                              string localizedMessage,
                                                              Func<I1, I2, R> asynchronousAction,
                                                              I1 input1,
                                                              I2 input2,
                                                              params object[] parameters)
        {
            return (R)ShowAsyncActionWaitMessage(localizedCaption,
                                                 localizedMessage,
                                                 asynchronousAction,
                                                 new object[] { input1, input2 },
                                                 parameters);
        }

        /// <summary>
        /// Three-input Func variant, following the same packing and cast as the shorter ones.
        /// </summary>
        public static R ShowAsyncActionWaitMessage<I1, I2, I3, R>(string localizedCaption,
                                                                  string localizedMessage,
                                                                  Func<I1, I2, I3, R> asynchronousAction,
                                                                  I1 input1,
                                                                  I2 input2,
                                                                  I3 input3,
                                                                  params object[] parameters)
        {
            return (R)ShowAsyncActionWaitMessage(localizedCaption,
                                                 localizedMessage,
                                                 asynchronousAction,
                                                 new object[] { input1, input2, input3 },
                                                 parameters);
        }

        /// <summary>
        /// Four-input Func variant, the largest arity these overloads cover.
        /// </summary>
        public static R ShowAsyncActionWaitMessage<I1, I2, I3, I4, R>(string localizedCaption,
                                                                      string localizedMessage,
                                                                      Func<I1, I2, I3, I4, R> asynchronousAction,
                                                                      I1 input1,
                                                                      I2 input2,
                                                                      I3 input3,
                                                                      I4 input4,
                                                                      params object[] parameters)
        {
            return (R)ShowAsyncActionWaitMessage(localizedCaption,
                                                 localizedMessage,
                                                 asynchronousAction,
                                                 new object[] { input1, input2, input3, input4 },
                                                 parameters);
        }

        /// <summary>
        /// Runs the delegate in the background while a modal progress box blocks. The window's
        /// Result, which holds the delegate's return value, is handed back. It is null for Action
        /// delegates, and the typed Func overloads cast it to R. This overload switches to the UI
        /// thread itself before building and showing the window.
        /// </summary>
        public static object ShowAsyncActionWaitMessage(string localizedCaption,
                                                        string localizedMessage,
                                                        Delegate asynchronousAction,
                                                        object[] input,
                                                        params object[] parameters)
        {
            // Handle UI thread
            if (Application.Current.Dispatcher.InvokeIfNeeded(ShowAsyncActionWaitMessage,
                                                              out object result,
                                                              localizedCaption,
                                                              localizedMessage,
                                                              asynchronousAction,
                                                              input,
                                                              parameters))
                return result;

            // Passing false for allowCancel leaves this progress box without any button, so only
            // the finishing action can close it.
            var messageBoxWindow = BuildWaitMessage(localizedCaption,
                                                    localizedMessage,
                                                    false,
                                                    parameters);
            // The action is started before ShowDialog, because ShowDialog blocks this thread until
            // the window closes.
            messageBoxWindow.StartAsynchronousAction(asynchronousAction, input);
            // Blocks until the window closes, which happens when the started action ends.
            messageBoxWindow.ShowDialog();
            // Result is read only after ShowDialog returns, so it reflects the finished action.
            return messageBoxWindow.Result;
        }

        /// <summary>
        /// Action variants discard the returned object. Each passes a cancel callback and an
        /// optional state object for the Cancel button to the Delegate-based overload.
        /// </summary>
        public static void ShowAsyncActionCancelWaitMessage<I>(string localizedCaption,
                                                               string localizedMessage,
                                                               Action<I> asynchronousAction,
                                                               I input,
                                                               Action cancelAction,
                                                               IBooleanState cancelEnabledState = null,
                                                               params object[] parameters)
        {
            ShowAsyncActionCancelWaitMessage(localizedCaption,
                                             localizedMessage,
                                             asynchronousAction,
                                             new object[] { input },
                                             cancelAction,
                                             cancelEnabledState,
                                             parameters);
        }

        /// <summary>
        /// Two-input Action variant with cancel support.
        /// </summary>
        public static void ShowAsyncActionCancelWaitMessage<I1, I2>(string localizedCaption,
                                                                    string localizedMessage,
                                                                    Action<I1, I2> asynchronousAction,
                                                                    I1 input1,
                                                                    I2 input2,
                                                                    Action cancelAction,
                                                                    IBooleanState cancelEnabledState = null,
                                                                    params object[] parameters)
        {
            ShowAsyncActionCancelWaitMessage(localizedCaption,
                                             localizedMessage,
                                             asynchronousAction,
                                             new object[] { input1, input2 },
                                             cancelAction,
                                             cancelEnabledState,
                                             parameters);
        }

        /// <summary>
        /// Three-input Action variant with cancel support; there is no four-input Action form.
        /// </summary>
        public static void ShowAsyncActionCancelWaitMessage<I1, I2, I3>(string localizedCaption,
                                                                        string localizedMessage,
                                                                        Action<I1, I2, I3> asynchronousAction,
                                                                        I1 input1,
                                                                        I2 input2,
                                                                        I3 input3,
                                                                        Action cancelAction,
                                                                        IBooleanState cancelEnabledState = null,
                                                                        params object[] parameters)
        {
            ShowAsyncActionCancelWaitMessage(localizedCaption,
                                             localizedMessage,
                                             asynchronousAction,
                                             new object[] { input1, input2, input3 },
                                             cancelAction,
                                             cancelEnabledState,
                                             parameters);
        }

        /// <summary>
        /// No-input Func variant with cancel support. The window's Result is cast to R, so a
        /// canceled run must leave a Result compatible with that cast.
        /// </summary>
        public static R ShowAsyncActionCancelWaitMessage<R>(string localizedCaption,
                                                            string localizedMessage,
                                                            Func<R> asynchronousAction,
                                                            Action cancelAction,
                                                            IBooleanState cancelEnabledState = null,
                                                            params object[] parameters)
        {
            return (R)ShowAsyncActionCancelWaitMessage(localizedCaption,
                                                       localizedMessage,
                                                       asynchronousAction,
                                                       new object[0],
                                                       cancelAction,
                                                       cancelEnabledState,
                                                       parameters);
        }

        /// <summary>
        /// One-input Func variant with cancel support.
        /// </summary>
        public static R ShowAsyncActionCancelWaitMessage<I, R>(string localizedCaption,
                                                               string localizedMessage,
                                                               Func<I, R> asynchronousAction,
                                                               I input,
                                                               Action cancelAction,
                                                               IBooleanState cancelEnabledState = null,
                                                               params object[] parameters)
        {
            return (R)ShowAsyncActionCancelWaitMessage(localizedCaption,
                                                       localizedMessage,
                                                       asynchronousAction,
                                                       new object[] { input },
                                                       cancelAction,
                                                       cancelEnabledState,
                                                       parameters);
        }

        /// <summary>
        /// Two-input Func variant with cancel support.
        /// </summary>
        public static R ShowAsyncActionCancelWaitMessage<I1, I2, R>(string localizedCaption,
                                                                    string localizedMessage,
                                                                    Func<I1, I2, R> asynchronousAction,
                                                                    I1 input1,
                                                                    I2 input2,
                                                                    Action cancelAction,
                                                                    IBooleanState cancelEnabledState = null,
                                                                    params object[] parameters)
        {
            return (R)ShowAsyncActionCancelWaitMessage(localizedCaption,
                                                       localizedMessage,
                                                       asynchronousAction,
                                                       new object[] { input1, input2 },
                                                       cancelAction,
                                                       cancelEnabledState,
                                                       parameters);
        }

        /// <summary>
        /// Three-input Func variant with cancel support.
        /// </summary>
        public static R ShowAsyncActionCancelWaitMessage<I1, I2, I3, R>(string localizedCaption,
                                                                        string localizedMessage,
                                                                        Func<I1, I2, I3, R> asynchronousAction,
                                                                        I1 input1,
                                                                        I2 input2,
                                                                        I3 input3,
                                                                        Action cancelAction,
                                                                        IBooleanState cancelEnabledState = null,
                                                                        params object[] parameters)
        {
            return (R)ShowAsyncActionCancelWaitMessage(localizedCaption,
                                                       localizedMessage,
                                                       asynchronousAction,
                                                       new object[] { input1, input2, input3 },
                                                       cancelAction,
                                                       cancelEnabledState,
                                                       parameters);
        }

        /// <summary>
        /// Four-input Func variant with cancel support.
        /// </summary>
        public static R ShowAsyncActionCancelWaitMessage<I1, I2, I3, I4, R>(string localizedCaption,
                                                                            string localizedMessage,
                                                                            Func<I1, I2, I3, I4, R> asynchronousAction,
                                                                            I1 input1,
                                                                            I2 input2,
                                                                            I3 input3,
                                                                            I4 input4,
                                                                            Action cancelAction,
                                                                            IBooleanState cancelEnabledState = null,
                                                                            params object[] parameters)
        {
            return (R)ShowAsyncActionCancelWaitMessage(localizedCaption,
                                                       localizedMessage,
                                                       asynchronousAction,
                                                       new object[] { input1, input2, input3, input4 },
                                                       cancelAction,
                                                       cancelEnabledState,
                                                       parameters);
        }

        /// <summary>
        /// Runs the delegate while a modal progress box with a Cancel button blocks, and returns
        /// the window's Result. Pressing Cancel calls cancelAction, which must make the running
        /// work stop. cancelEnabledState is handed to the Cancel button and may be null.
        /// </summary>
        public static object ShowAsyncActionCancelWaitMessage(string localizedCaption,
                                                              string localizedMessage,
                                                              Delegate asynchronousAction,
                                                              object[] input,
                                                              Action cancelAction,
                                                              IBooleanState cancelEnabledState = null,
                                                              params object[] parameters)
        {
            // cancelAction is required and checked before the dispatcher hop, so a missing
            // callback fails on the calling thread.
            ArgumentChecker.CheckNotNull(cancelAction, $"{nameof(cancelAction)} == null");

            // Handle UI thread
            if (Application.Current.Dispatcher.InvokeIfNeeded(ShowAsyncActionCancelWaitMessage,
                                                              out object result,
                                                              localizedCaption,
                                                              localizedMessage,
                                                              asynchronousAction,
                                                              input,
                                                              cancelAction,
                                                              cancelEnabledState,
                                                              parameters))
                return result;

            // allowCancel stays false because the Cancel button is added below with the caller's
            // cancel callback and enabled state instead.
            var messageBoxWindow = BuildWaitMessage(localizedCaption,
                                                    localizedMessage,
                                                    false,
                                                    parameters);
            // The button handler first calls cancelAction and then returns, not throws, a new
            // UserCanceledException to the window.
            messageBoxWindow.AddButton(MessageBoxResources.MessageBox_Button_Cancel,
                                       delegate { if (cancelAction != null) cancelAction(); return new UserCanceledException("Canceled wait message box"); },
                                       cancelEnabledState);
            // The action starts after the Cancel button exists, so cancelling is possible as soon
            // as the work is running.
            messageBoxWindow.StartAsynchronousAction(asynchronousAction, input);
            messageBoxWindow.ShowDialog();
            // After a cancel, what Result holds is decided by the window, so callers receiving a
            // value through the typed overloads should allow for a canceled run.
            return messageBoxWindow.Result;
        }

        /// <summary>
        /// Builds an unshown progress window with formatted texts and, only when allowCancel is
        /// true, a Cancel button. A null caption leaves the title unset; the message is required.
        /// </summary>
        public static MessageBoxWindow BuildWaitMessage(string localizedCaption,
                                                        string localizedMessage,
                                                        bool allowCancel = false,
                                                        params object[] parameters)
        {
            // Checked before the dispatcher hop, so a null message fails on the calling thread.
            ArgumentChecker.CheckNotNull(localizedMessage, "localizedMessage == null");

            // Handle UI thread
            if (Application.Current.Dispatcher.InvokeIfNeeded(BuildWaitMessage,
                                                              out MessageBoxWindow messageBoxWindow,
                                                              localizedCaption,
                                                              localizedMessage,
                                                              allowCancel,
                                                              parameters))
                return messageBoxWindow;

            // No countdown is started here; the wait boxes built this way end through their action
            // or their Cancel button.
            messageBoxWindow = new MessageBoxWindow
            {
                MessageBoxType = MessageBoxType.Progress
            };

            // The caption is formatted with the same parameters as the message only when it is
            // non-null.
            if (localizedCaption != null)
            {
                localizedCaption = string.Format(localizedCaption, parameters);
                messageBoxWindow.Title = localizedCaption;
            }

            // Braces in the message must be escaped even when no parameters are supplied.
            localizedMessage = string.Format(localizedMessage, parameters);
            messageBoxWindow.Text = localizedMessage;

            // This Cancel button has no cancel callback; its handler only returns a
            // UserCanceledException to the window, so stopping the work is left to how the window
            // handles that.
            if (allowCancel)
                messageBoxWindow.AddButton(MessageBoxResources.MessageBox_Button_Cancel, delegate { return new UserCanceledException("Canceled wait message box"); }, null);

            // Returned unshown, so callers can start an action before calling ShowDialog.
            return messageBoxWindow;
        }

        #endregion Wait Message Boxes
    }
}
