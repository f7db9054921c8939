using System;
using System.Windows.Controls;
using GardeNo.Utilities;

namespace GardeNo.UI.Dialogs
{
    /// <summary>
    /// Provides an association between the page controller and a tab control. The
    /// tab control will be updated if a page is switched and the associated
    /// tab control page will be shown if the user switches to a page.
    /// </summary>
    public class TabControlPageHandler
    {
        /* the current selected tab item */
        private TabItem m_CurrentSelectedItem;

        /// <summary>
        /// Creates a new association between a page controller and a tab control.
        /// </summary>
        /// <param name="tabControl">The tab control to associated with</param>
        /// <param name="pageController">The page controller to associate with</param>
        /// <param name="allowPageHide">Indicates if hiding a page without setting another page is allowed (optional)</param>
        /// <exception cref="ArgumentNullException">If tabControl or pageController is null</exception>
        public TabControlPageHandler(TabControl tabControl, PageController pageController, bool allowPageHide = true)
        {
            ArgumentChecker.CheckNotNull(tabControl, "tabControl");
            ArgumentChecker.CheckNotNull(pageController, "pageController");

            // The properties are assigned before the handlers are subscribed, because the handlers
            // and the initial sync below read them.
            TabControl = tabControl;
            AllowPageHide = allowPageHide;
            PageController = pageController;

            /* register for tab control and page controller events */
            PageController.OnPageSwitch += (page, parameters, otherPage) =>
            {
                // When the controller switches pages, the matching tab is selected.
                // m_CurrentSelectedItem is set before SelectedItem, so the resulting
                // SelectionChanged sees no change and does not call ShowPage again.
                var tabItem = GetTabItemForPage(page);
                /* update selected tab item */
                if (tabItem != null && tabItem != TabControl.SelectedItem)
                {
                    m_CurrentSelectedItem = tabItem;
                    TabControl.SelectedItem = tabItem;
                }
            };

            TabControl.SelectionChanged += (sender, e) =>
            {
                // SelectionChanged also bubbles up from selectors inside tab content. Only
                // TabItems that belong directly to this TabControl are handled.
                if (e.AddedItems.Count > 0 && e.AddedItems[0] is TabItem)
                {
                    var selectedTabItem = (TabItem)e.AddedItems[0];
                    if (selectedTabItem.Parent == TabControl)
                        SelectedItemChanged(selectedTabItem);
                }
            };
            
            /* associate all tab items with their pages */
            for (int i = 0; i < tabControl.Items.Count; i++)
                GetPageForTabItem((TabItem)tabControl.Items[i]);
            /* show the page of the selected tab item */
            SelectedItemChanged((TabItem)tabControl.SelectedItem);
        }

        /// <summary>
        /// Gets the tab control that is associated with the pages.
        /// </summary>
        public TabControl TabControl { get; private set; }
        /// <summary>
        /// Gets the page controller that is associted with the pages.
        /// </summary>
        public PageController PageController { get; private set; }
        /// <summary>
        /// Gets a value indicating if hiding a page without setting another page is allowed.
        /// </summary>
        public bool AllowPageHide { get; private set; }

        /// <summary>
        /// Called when the selected item changed i.e. the new selection must be handled.
        /// </summary>
        private void SelectedItemChanged(TabItem newSelectedItem)
        {
            /* check if the selection has changed */
            if (m_CurrentSelectedItem == newSelectedItem) return;
            // If the controller refuses the switch, the tab selection is put back on the
            // previously accepted item. Without a page, the tab is accepted only when hiding is
            // allowed and succeeds.
            var newPage = GetPageForTabItem(newSelectedItem);
            if (newPage != null)
            {
                if (PageController.ShowPage(newPage.PageName))
                    m_CurrentSelectedItem = newSelectedItem;
                else TabControl.SelectedItem = m_CurrentSelectedItem;
            }
            else if (AllowPageHide && PageController.HideCurrentPage()) m_CurrentSelectedItem = newSelectedItem;
            else TabControl.SelectedItem = m_CurrentSelectedItem;
        }

        /// <summary>
        /// Associates the specified tab page with the specified tab item.
        /// </summary>
        /// <param name="page">The tab page to associate</param>
        /// <param name="tabItem">The tab item associated with the page</param>
        /// <exception cref="ArgumentNullException">If page or tabItem is null</exception>
        public void Associate(IPage page, TabItem tabItem)
        {
            ArgumentChecker.CheckNotNull(page, "page");
            ArgumentChecker.CheckNotNull(tabItem, "tabItem");

            // The link is stored in both directions: the page in the tab's Tag, and the tab in the
            // page's taggable.
            tabItem.Tag = page;
            /* register page, if it is not already */
            if (!PageController.IsValidPageName(page.PageName))
                PageController.RegisterPage(page);
            // This replaces any TabItemTag set before, so a page maps to the tab item associated
            // last.
            PageController.GetPageTaggable(page.PageName).SetTag(new TabItemTag(tabItem));
        }
        /// <summary>
        /// Gets the tab page associated with the specified tab item.
        /// </summary>
        /// <param name="tabItem">The tab item to get the associated tab page for</param>
        public IPage GetPageForTabItem(TabItem tabItem)
        {
            /* get the tab page from the content or the tag of the tabItem */
            if (tabItem == null) return null;
            // A page used as the tab's Content takes precedence over one stored in Tag.
            if (tabItem.Content is IPage)
            {
                var page = (IPage)tabItem.Content;
                /* associate the tab item, if the tab item was not yet associated */
                if (GetTabItemForPage(page) != tabItem)
                    Associate(page, tabItem);
                return page;
            }
            else if (tabItem.Tag is IPage)
            {
                var page = (IPage)tabItem.Tag;
                /* associate the tab item, if the tab item was not yet associated */
                if (GetTabItemForPage(page) != tabItem)
                    Associate(page, tabItem);
                return page;
            }
            else return null;
        }
        /// <summary>
        /// Gets the tab item which is associated with the specified tab page.
        /// </summary>
        /// <param name="page">The tab page to get the associated tab item for</param>
        public TabItem GetTabItemForPage(IPage page)
        {
            // Unknown or unregistered pages yield null rather than throwing.
            if (page == null || !PageController.IsValidPageName(page.PageName)) return null;
            var tag = PageController.GetPageTaggable(page.PageName).GetTag<TabItemTag>();
            if (tag == null) return null;
            return tag.Item;
        }

        /// <summary>
        /// Defines a tag that is bound to a tab page and holds the tab item the page is bound to.
        /// </summary>
        private sealed class TabItemTag
        {
            /// <summary>
            /// Creates a new tag that is filled with the specified attributes.
            /// </summary>
            /// <param name="item">The tab item</param>
            public TabItemTag(TabItem item)
            {
                Item = item;
            }

            /// <summary>
            /// Gets the tab item that is tagged with the page.
            /// </summary>
            public TabItem Item { get; private set; }
        }
    }
}
