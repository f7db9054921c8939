using System;
using GardeNo.Utilities;

namespace GardeNo.UI.Dialogs
{
    /// <summary>
    /// A page shown by an <see cref="IPageController"/>. Pages are registered once and then shown, hidden and closed by name.
    /// </summary>
    public interface IPage
    {
        string PageName { get; }
        void Initialize(IPageController pageController);
        void Show(params object[] parameters);
        bool ValidatePage(bool allowUserInteraction);
        /// <summary>Asks the page if it may be hidden in favour of nextPage (null when the page is hidden without a successor).</summary>
        bool RequestHide(string nextPage);
        void Hide();
        bool RequestClose();
        void Close();
    }

    /// <summary>Raised after a page switch; shownPage is null when the current page was only hidden.</summary>
    public delegate void OnPageSwitchDelegate(IPage shownPage, object[] parameters, IPage previousPage);

    /// <summary>
    /// Switches between registered pages and serves as the service locator of the pages.
    /// </summary>
    public interface IPageController : IServiceManager
    {
        event OnPageSwitchDelegate OnPageSwitch;
        string CurrentPageName { get; }
        IPage CurrentPage { get; }
        void RegisterPage(IPage page);
        IPage GetPage(string pageName);
        ITaggable GetPageTaggable(string pageName);
        bool IsValidPageName(string pageName);
        bool ShowPage(string pageName, params object[] parameters);
        bool ShowLastPage();
        bool HideCurrentPage();
        bool RequestCloseApplication();
        bool CloseApplication();
    }

    /// <summary>
    /// Shows short status messages and a progress value, e.g. on the splash screen.
    /// </summary>
    public interface IMessageDisplay
    {
        void ShowMessage(string message, double progress);
        void ShowProgress(double progress);
        void ClearMessage();
    }
}

namespace GardeNo.UI.Dialogs.Services
{
    using GardeNo.Component;
    using GardeNo.UI.Dialogs.MessageBox;

    /// <summary>
    /// The progress states of a page or a window's taskbar entry; the upper-case names are the same states.
    /// </summary>
    public enum ProgressState
    {
        NoProgress = 0, NONE = NoProgress, DISABLED = NoProgress,
        Normal = 1, NORMAL = Normal, LIVE = Normal,
        Indeterminate = 2, INDETERMINATE = Indeterminate,
        Paused = 3, PAUSED = Paused,
        Error = 4, ERROR = Error,
        Finished = 5
    }

    /// <summary>Lets a page set the window title and show its progress; caller is the page or its name.</summary>
    [ServiceInterface]
    public interface ITitleService
    {
        void UpdateTitle(string title, object caller);
        void ShowProgress(double progressValue, ProgressState progressState, object caller = null);
    }

    /// <summary>Posts a status message (e.g. as a tray balloon); data is the sender, e.g. a page name.</summary>
    [ServiceInterface]
    public interface IStatusMessageService
    {
        void PostMessage(MessageBoxType type, string title, string message, object data);
    }
}

namespace GardeNo.UI.Dialogs.MessageBox
{
    /// <summary>The kind of a message box: sets its icon and title. The upper-case and long names are the same kinds.</summary>
    public enum MessageBoxType
    {
        NONE = 0,
        Info = 1, INFO = Info, Information = Info, INFORMATION = Info,
        Question = 2, QUESTION = Question, Query = Question,
        Warning = 3, WARNING = Warning,
        Error = 4, ERROR = Error,
        Progress = 5,
        /// <summary>A question answered with no or yes.</summary>
        NoYesQuestion = 6,
        /// <summary>A question with two answers and cancel; shown like Question.</summary>
        QuestionQuestionCancel = Question,
        /// <summary>A message that only pops up (e.g. a tray balloon).</summary>
        Popup = 8
    }

    /// <summary>
    /// The buttons of a message box and its results. The helpers answer an action button with Ok (so ACTION and
    /// BUTTON4 are Ok) and the two actions of Show2ActionCancelMessage with Yes and No (Action and BUTTON2 are Yes, BUTTON3 is No).
    /// </summary>
    [Flags]
    public enum MessageBoxButton
    {
        Ok = 1, OK = Ok, ACTION = Ok, BUTTON4 = Ok,
        Yes = 2, Action = Yes, BUTTON2 = Yes,
        No = 4, BUTTON3 = No,
        Cancel = 8, CANCEL = Cancel, Abort = Cancel,
        Close = 16, CLOSE = Close,
        Timer = 32,
        Repair = 128,
        Reinstall = 256,
        Delete = 512,
        DeleteFile = 1024,
        DISMISS = 2048,
        BUTTON1 = 4096
    }
}
