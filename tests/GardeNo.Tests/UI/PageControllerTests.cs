/*
 * Drives PageController with two recording pages that write each lifecycle call into one shared
 * log. The tests read that log to check the order of calls. Switching pages asks the current page
 * through RequestHide, which is its validation. The page is then hidden, the next one shown, and
 * OnPageSwitch raised. The tests also cover going back through the history, hiding and showing
 * again, registering one object as two services, and CloseApplication, which only closes pages
 * after none refuses.
 */
using System.Collections.Generic;
using GardeNo.UI.Dialogs;
using GardeNo.UI.Dialogs.MessageBox;
using GardeNo.UI.Dialogs.Services;
using Xunit;

namespace GardeNo.Tests.UI
{
    /// <summary>PageController: switching pages, the page's veto (its validation on leaving), history and closing.</summary>
    public class PageControllerTests
    {
        /// <summary>
        /// Records init, show, hide and close with its own name. The two public flags let a test
        /// make the page refuse to leave or refuse to close.
        /// </summary>
        private sealed class TestPage : IPage
        {
            private readonly List<string> log;
            public TestPage(string name, List<string> log) { PageName = name; this.log = log; }
            public string PageName { get; }
            public bool Valid = true, MayClose = true;
            public void Initialize(IPageController pageController) => log.Add("init " + PageName);
            public void Show(params object[] parameters) => log.Add("show " + PageName + (parameters.Length > 0 ? " " + parameters[0] : ""));
            public bool ValidatePage(bool allowUserInteraction) => Valid;
            /// <summary>
            /// Leaving a page runs its validation, so setting Valid to false is what vetoes a
            /// switch or a step back.
            /// </summary>
            public bool RequestHide(string nextPage) => ValidatePage(true);
            public void Hide() => log.Add("hide " + PageName);
            public bool RequestClose() => MayClose;
            public void Close() => log.Add("close " + PageName);
        }

        /// <summary>
        /// Implements both window services with empty bodies, so one instance can be registered
        /// under each interface.
        /// </summary>
        private sealed class Shell : ITitleService, IStatusMessageService
        {
            public void UpdateTitle(string title, object caller) { }
            public void ShowProgress(double progressValue, ProgressState progressState, object caller = null) { }
            public void PostMessage(MessageBoxType type, string title, string message, object data) { }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty log and a
        /// new controller.
        /// </summary>
        private readonly List<string> log = new List<string>();
        private readonly PageController controller = new PageController();
        private readonly TestPage home, edit;

        /// <summary>
        /// Registering a page calls Initialize on it, so each log starts with "init home" and "init
        /// edit".
        /// </summary>
        public PageControllerTests()
        {
            controller.RegisterPage(home = new TestPage("home", log));
            controller.RegisterPage(edit = new TestPage("edit", log));
        }

        [Fact]
        public void ShowPageHidesTheCurrentPageShowsTheNextAndReportsTheSwitch()
        {
            var switches = new List<string>();
            // On the first switch no page was shown before, so previous is null and is written as
            // "-".
            controller.OnPageSwitch += (shown, args, previous) => switches.Add((previous?.PageName ?? "-") + ">" + shown.PageName);

            Assert.True(controller.ShowPage("home"));
            Assert.True(controller.ShowPage("edit", 42));

            // The old page is hidden before the next one is shown, and the extra argument 42
            // reaches the next page's Show.
            Assert.Equal(new[] { "init home", "init edit", "show home", "hide home", "show edit 42" }, log);
            Assert.Equal(new[] { "->home", "home>edit" }, switches);
            Assert.Same(edit, controller.CurrentPage);
        }

        [Fact]
        public void AnInvalidPageVetoesTheSwitchAndStaysCurrent()
        {
            controller.ShowPage("home");
            home.Valid = false;

            // ShowPage returns false, home stays current, and edit is never shown.
            Assert.False(controller.ShowPage("edit"));
            Assert.Equal("home", controller.CurrentPageName);
            Assert.DoesNotContain("show edit", log);
        }

        [Fact]
        public void ShowLastPageGoesBackThroughTheHistory()
        {
            controller.ShowPage("home");
            controller.ShowPage("edit");

            Assert.True(controller.ShowLastPage());
            Assert.Equal("home", controller.CurrentPageName);
            // home is the first entry in the history, so going back from it finds no page and
            // returns false.
            Assert.False(controller.ShowLastPage());
        }

        [Fact]
        public void ShowLastPageAsksAndHidesTheCurrentPageAndKeepsTheHistoryOnARefusal()
        {
            controller.ShowPage("home");
            controller.ShowPage("edit");
            edit.Valid = false;
            // The refusal leaves the history as it was, so home is still one step back.
            Assert.False(controller.ShowLastPage());
            Assert.Equal("home", controller.GetLastPageName(1));

            edit.Valid = true;
            Assert.True(controller.ShowLastPage());
            // When going back succeeds, edit is hidden before home is shown again, the same order
            // as a forward switch.
            Assert.Equal(new[] { "show home", "hide home", "show edit", "hide edit", "show home" }, log.FindAll(e => !e.StartsWith("init")));
        }

        [Fact]
        public void HiddenPageIsShownAgainByShowPage()
        {
            controller.ShowPage("home");
            Assert.True(controller.HideCurrentPage());
            Assert.True(controller.ShowPage("home"));

            // HideCurrentPage hides the page without switching to another one, and ShowPage can
            // then show the same page again.
            Assert.Equal(new[] { "show home", "hide home", "show home" }, log.FindAll(e => !e.StartsWith("init")));
        }

        [Fact]
        public void TheWindowsServicesAreAcceptedAsServices()
        {
            var shell = new Shell();
            // Services are looked up by the interface type given at registration, so the same
            // object is returned under both.
            controller.RegisterService<ITitleService>(shell);
            controller.RegisterService<IStatusMessageService>(shell);
            Assert.Same(shell, controller.GetService<ITitleService>());
            Assert.Same(shell, controller.GetService<IStatusMessageService>());
        }

        [Fact]
        public void CloseApplicationClosesNothingWhenOnePageRefuses()
        {
            edit.MayClose = false;
            // edit is registered second, yet its refusal still keeps home from being closed, so no
            // page is closed until every page has agreed.
            Assert.False(controller.CloseApplication());
            Assert.DoesNotContain(log, e => e.StartsWith("close"));

            edit.MayClose = true;
            Assert.True(controller.CloseApplication());
            Assert.Contains("close home", log);
            // After a successful close the pages are no longer registered, so their names stop
            // being valid.
            Assert.False(controller.IsValidPageName("home"));
        }
    }
}
