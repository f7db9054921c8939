using System;
using System.Collections.Generic;
using System.Windows.Controls;
using GardeNo.Utilities;

namespace GardeNo.UI.Dialogs.Wizard
{
    /// <summary>
    /// Implementation of the wizard controller.
    /// </summary>
    public class WizardController<T> : IWizardController<T>
    {
        /// <summary>
        /// -1 means no wizard has been started yet.
        /// </summary>
        private int m_CurrentPage = -1;
        private bool m_Complete;
        private IWizardDialog m_WizardDialog;
        /* wizard pages */
        private readonly List<IWizardPage<T>> m_Pages = new List<IWizardPage<T>>();
        /// <summary>
        /// m_Lock serialises navigation, finishing and starting. It is re-entrant on the same
        /// thread.
        /// </summary>
        private readonly object m_Lock = new Object();
        /* internal states */
        private bool m_Editing = false;

        /// <summary>
        /// Creates a new wizard controller instance.
        /// </summary>
        public WizardController()
        {
        }
        /// <summary>
        /// Gets or sets the title of the wizard dialog. This method can be called from any thread.
        /// </summary>
        /// <exception cref="ArgumentNullException">If the new title is null</exception>
        /// <exception cref="InvalidOperationException">If the dialog has not been set</exception>
        public string WizardTitle
        {
            get { return GetSetTitle(null, false); }
            set { GetSetTitle(value, true); }
        }
        /// <summary>
        /// Gets or sets the icon of the wizard dialog. This method can be called from any thread.
        /// </summary>
        /// <exception cref="ArgumentNullException">If the new icon is null</exception>
        /// <exception cref="InvalidOperationException">If the dialog has not been set</exception>
        public Image WizardIcon
        {
            get { return GetSetImage(null, false); }
            set { GetSetImage(value, true); }
        }
        /// <summary>
        /// Gets the current page controlled by the controller. Returns null if
        /// no page is currently set.
        /// </summary>
        public IWizardPage<T> CurrentPage
        {
            get
            {
                if (m_CurrentPage >= 0 && m_CurrentPage < m_Pages.Count)
                    return m_Pages[m_CurrentPage];
                return null;
            }
        }
        /// <summary>
        /// Gets the frame associated with the wizard controller.
        /// </summary>
        public Frame Frame
        {
            get { return m_WizardDialog != null ? m_WizardDialog.Frame : null; }
        }
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        protected string GetSetTitle(string title, bool set)
        {
            // SetDialog must have been called first, because m_WizardDialog is dereferenced
            // without a check. Calls from other threads are marshalled synchronously to the
            // frame's dispatcher.
            if (!m_WizardDialog.Frame.Dispatcher.CheckAccess())
                return (string)m_WizardDialog.Frame.Dispatcher.Invoke((Func<string, bool, String>)GetSetTitle, title, set);
            if (set) m_WizardDialog.WizardTitle = title;
            return m_WizardDialog.WizardTitle;
        }
        /// <summary>
        /// Gets or sets the icon.
        /// </summary>
        protected Image GetSetImage(Image icon, bool set)
        {
            /* get the icon from the UI thread if accessed from another thread */
            if (!m_WizardDialog.Frame.Dispatcher.CheckAccess())
                return (Image)m_WizardDialog.Frame.Dispatcher.Invoke((Func<Image,bool,Image>)GetSetImage, icon, set);
            if (set) m_WizardDialog.WizardIcon = icon;
            return m_WizardDialog.WizardIcon;
        }
        /// <summary>
        /// Sets the dialog hosting the wizard pages.
        /// </summary>
        /// <param name="dialog">The dialog hosting the wizard pages</param>
        /// <exception cref="ArgumentNullException">If dialog is null</exception>
        /// <exception cref="ArgumentException">If any property of the wizard is null</exception>
        public void SetDialog(IWizardDialog dialog)
        {
            ArgumentChecker.CheckNotNull(dialog, "dialog");
            // These checks let the rest of the class use the frame and buttons without null
            // checks.
            if (dialog.Frame == null)
                throw new ArgumentException("The frame of the wizard dialog must not be null");
            if (dialog.NavigatePrevious == null)
                throw new ArgumentException("The navigate previous button of the wizard dialog must not be null");
            if (dialog.NavigateNext == null)
                throw new ArgumentException("The navigate next button of the wizard dialog must not be null");
            if (dialog.NavigateFinish == null)
                throw new ArgumentException("The navigate finish button of the wizard dialog must not be null");
            
            // Calling SetDialog again subscribes the click handlers again, so each click would
            // then navigate more than once.
            m_WizardDialog = dialog;
            /* register events */
            m_WizardDialog.NavigatePrevious.Click += WizardNavigatePrevious;
            m_WizardDialog.NavigateNext.Click += WizardNavigateNext;
            m_WizardDialog.NavigateFinish.Click += WizardNavigateFinish;
        }
        /// <summary>
        /// Adds a new page to the list of node pages.
        /// </summary>
        public void AddPage(IWizardPage<T> page)
        {
            ArgumentChecker.CheckNotNull(page, "page");
            // A name is required because navigation compares page names with Equals.
            if (page.PageName == null)
                throw new ArgumentException("The page name of the wizard page must not be null");
            if (page.Page == null)
                throw new ArgumentException("The page of the wizard page must not be null");
            m_Pages.Add(page);
        }
        /// <summary>
        /// Gets a value indicating whether the wizard is complete.
        /// </summary>
        public bool Complete
        {
            get { return m_Complete; }
        }
        /// <summary>
        /// Called when the user clicked on the finish button.
        /// </summary>
        public void WizardNavigateFinish(object sender, EventArgs e)
        {
            Finish();
        }
        /// <summary>
        /// Called when the user clicked on the next button.
        /// </summary>
        public void WizardNavigateNext(object sender, EventArgs e)
        {
            NavigateNext();
        }
        /// <summary>
        /// Called when the user clicked on the previous button.
        /// </summary>
        public void WizardNavigatePrevious(object sender, EventArgs e)
        {
            NavigatePrevious();
        }
        
        /// <summary>
        /// Navigates one page further in the wizard pages. If the
        /// next page is valid the wizard will be navigated to the next page. 
        /// If the last page has been reached, the wizard complete.
        /// </summary>
        /// <returns>True if a new page has been selected, false otherwise</returns>
        /// <exception cref="InvalidOperationException">If the wizard has been not be correctly initialized</exception>
        public bool NavigateNext()
        {
            // A call off the UI thread is marshalled before m_Lock is taken, so it does not hold
            // the lock while a click on the UI thread waits for it.
            if (!m_WizardDialog.Frame.Dispatcher.CheckAccess())
                return (bool)m_WizardDialog.Frame.Dispatcher.Invoke((Func<bool>)NavigateNext);
            lock (m_Lock)
            {
                // The index is saved so that it can be restored when the move fails.
                int page = m_CurrentPage;
                var current = m_Pages[m_CurrentPage];
                // Null from OnNext keeps the current page. "Default" moves to the following page,
                // and any other name is searched among later pages first and then earlier ones.
                string pageName = current.OnNext();
                if (pageName == null) return false;
                /* increase page counter */
                if (pageName.Equals("Default")) m_CurrentPage++;
                else
                {
                    int pageIndex = m_Pages.FindIndex(m_CurrentPage + 1, (p) => p.PageName.Equals(pageName));
                    if (pageIndex < 0 && m_CurrentPage > 0)
                    {
                        pageIndex = m_Pages.FindIndex(0, m_CurrentPage, p => p.PageName.Equals(pageName));
                    }
                    // A name that is not found gives -1, which is treated below like running past
                    // the last page.
                    m_CurrentPage = pageIndex;
                }
                /* check if all page have been traversed */
                if (m_CurrentPage < 0 || m_CurrentPage == m_Pages.Count)
                {
                    // The index is restored before Finish so that OnFinish is called on the page
                    // actually shown.
                    m_CurrentPage = page;
                    Finish();
                    return false;
                }
                /* try to start the next page */
                if (SetNextPage(m_Pages[m_CurrentPage], current.GetResult(), true)) return true;
                // If the new page could not be set, the previous index is kept.
                m_CurrentPage = page;
                return false;
            }
        }
        /// <summary>
        /// Navigates one page back in the wizard pages. If the previous page is valid, the
        /// wizard will be navigated to the previous page. If the first page has been reached,
        /// or no valid page could be found at all, the current page is kept.
        /// </summary>
        /// <returns>True if a new page has been selected, false otherwise</returns>
        /// <exception cref="InvalidOperationException">If the wizard has been not be correctly initialized</exception>
        public bool NavigatePrevious()
        {
            // A call off the UI thread is marshalled before m_Lock is taken, so it does not hold
            // the lock while a click on the UI thread waits for it.
            if (!m_WizardDialog.Frame.Dispatcher.CheckAccess())
                return (bool)m_WizardDialog.Frame.Dispatcher.Invoke((Func<bool>)NavigatePrevious);
            lock (m_Lock)
            {
                int page = m_CurrentPage;
                var current = m_Pages[m_CurrentPage];
                // Null keeps the page, and "Default" steps back one. Any other name is searched
                // among earlier pages first and then later ones.
                string pageName = current.OnPrevious();
                if (pageName == null) return false;
                /* decrease the tile index */
                if (pageName.Equals("Default")) m_CurrentPage--;
                else
                {
                    int pageIndex = m_Pages.FindIndex(0, m_CurrentPage, p => p.PageName.Equals(pageName));
                    if (pageIndex < 0 && m_CurrentPage < m_Pages.Count - 1)
                    {
                        pageIndex = m_Pages.FindIndex(m_CurrentPage + 1, p => p.PageName.Equals(pageName));
                    }
                    m_CurrentPage = pageIndex;
                }
                if (m_CurrentPage < 0 || m_CurrentPage == m_Pages.Count)
                {
                    // Stepping before the first page, or to an unknown name, leaves the current
                    // page in place.
                    m_CurrentPage = page;
                    return false;
                }
                /* try to start the previous page */
                if (SetNextPage(m_Pages[m_CurrentPage], current.GetResult(), false)) return true;
                m_CurrentPage = page;
                return false;
            }
        }

        /// <summary>
        /// Finishes the wizard. <see cref="IWizardPage{T}.OnFinish()"/> must return true for this method to be successful.
        /// Returns true if the wizard was finished, false otherwise.
        /// </summary>
        /// <exception cref="InvalidOperationException">If the wizard has been not be correctly initialized</exception>
        public bool Finish()
        {
            /* check if the thread started finishing the wizard before */
            lock (m_Lock)
            {
                // m_Editing guards against re-entry. A nested Finish on the same thread, for
                // example from inside OnFinish, returns true at once instead of finishing twice.
                if (m_Editing) return true;
                m_Editing = true;
                try
                {
                    var current = m_Pages[m_CurrentPage];
                    /* finish the current page and close the wizard if it succeeded */
                    if (current.OnFinish())
                    {
                        // The button bindings are released before the dialog is hidden, and
                        // Complete is set only after OnFinish succeeds.
                        UnregisterCommands();
                        m_WizardDialog.Display = false;
                        m_Complete = true;
                        return true;
                    }
                    return false;
                }
                finally { m_Editing = false; }
            }
        }
        /// <summary>
        /// See <see cref="IWizardController{T}.StartWizard"/>.
        /// </summary>
        public void StartWizard(T dataObject)
        {
            /* acquire the lock to check */
            lock (m_Lock)
            {
                // The wizard can be restarted only once the previous run is complete, or if it was
                // never started.
                if (m_Pages.Count <= 0)
                    throw new Exception("there are no wizard pages");
                if (m_CurrentPage != -1 && !m_Complete)
                    throw new Exception("there is a current wizard running");
                /* set the wizard values */
                m_Complete = false;
                /* store the old start page in cash of a failure */
                int old = m_CurrentPage;
                /* move to the first page, and try to set it */
                m_CurrentPage = 0;
                // The dialog is displayed only if the first page could be set. Otherwise the
                // previous index is restored.
                if (SetNextPage(m_Pages[0], dataObject, true))
                    m_WizardDialog.Display = true;
                else
                {
                    m_CurrentPage = old;
                    m_Complete = false;
                }
            }
        }

        /// <summary>
        /// Sets the next page in the wizard and activates it. Returns true if the page was
        /// set, false otherwise. The current page of the wizard must be set to the id of the
        /// page to be set by the previous calling function.
        /// </summary>
        /// <returns>True if the next page has been set, false otherwise</returns>
        private bool SetNextPage(IWizardPage<T> newPage, T dataObject, bool forward)
        {
            /* invoke from main thread if it did not happen before */
            if (!m_WizardDialog.Frame.Dispatcher.CheckAccess())
            {
                // The call is marshalled synchronously, so a caller off the UI thread keeps
                // holding m_Lock until the page is set.
                return (bool)m_WizardDialog.Frame.Dispatcher.Invoke((Func<IWizardPage<T>, T, bool, bool>)SetNextPage, newPage, dataObject, forward);

            }
            // The old bindings are cleared before InitPage, so the previous page's state no longer
            // drives the buttons while the new page initialises.
            lock (this)
            {
                /* remove registry to commands */
                if (m_WizardDialog.Frame.Content != null)
                    UnregisterCommands();
                /* init the wizard */
                newPage.InitPage(this, dataObject, forward);
                /* set frame conten and bound commands to new page */
                m_WizardDialog.Frame.Content = newPage;
                /* bind navigations */
                var prevBinding = new System.Windows.Data.Binding("Value")
                {
                    Source = newPage.ShowNavigatePrevious
                };
                // Each button's IsEnabled follows the Value of the matching Show* source of the
                // page and is updated when that value changes.
                m_WizardDialog.NavigatePrevious.SetBinding(System.Windows.Controls.Primitives.ButtonBase.IsEnabledProperty, prevBinding);
                var nextBinding = new System.Windows.Data.Binding("Value")
                {
                    Source = newPage.ShowNavigateNext
                };
                m_WizardDialog.NavigateNext.SetBinding(System.Windows.Controls.Primitives.ButtonBase.IsEnabledProperty, nextBinding);
                var finishBinding = new System.Windows.Data.Binding("Value")
                {
                    Source = newPage.ShowNavigateFinish
                };
                m_WizardDialog.NavigateFinish.SetBinding(System.Windows.Controls.Primitives.ButtonBase.IsEnabledProperty, finishBinding);
            }
            return true;
        }
        /// <summary>
        /// Reverse the binding that were set previously.
        /// </summary>
        private void UnregisterCommands()
        {
            // Clearing the bindings leaves the buttons at their default enabled state until the
            // next page binds them again.
            System.Windows.Data.BindingOperations.ClearAllBindings(m_WizardDialog.NavigatePrevious);
            System.Windows.Data.BindingOperations.ClearAllBindings(m_WizardDialog.NavigateFinish);
            System.Windows.Data.BindingOperations.ClearAllBindings(m_WizardDialog.NavigateNext);
        }
    }
}
