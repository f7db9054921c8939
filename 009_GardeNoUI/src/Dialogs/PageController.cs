using System;
using System.Collections.Generic;
using System.Linq;
using GardeNo.Component;
using GardeNo.UI.Dialogs.Services;
using GardeNo.Utilities;

namespace GardeNo.UI.Dialogs {

	/// <summary>
	/// The default implementation of the IPageController.
	/// </summary>
	public class PageController : ServiceLocator, IPageController	{

		/// <summary>
		/// A delegate to report changes for a specific page.
		/// </summary>
		public delegate void OnProgressChangedDelegate(IPage page, double progressValue, ProgressState progressState);

		/// <summary>
		/// Delegate to report a new title for a specific page.
		/// </summary>
		public delegate void OnTitleChangedDelegate(IPage page, string title);

		/// <summary>
		/// The maximum number of last shown pages, that are stored in memory, in order to go back with ShowLastPage.
		/// </summary>
		public const int MAX_PAGE_HISTORY = 1000;

		/// <summary>
		/// The last entry is the current page. The list holds at most MAX_PAGE_HISTORY names, and
		/// the oldest are dropped first.
		/// </summary>
		private readonly List<string> _pageNameHistory = new List<string>();
		private readonly Dictionary<string, Taggable> _pageDictionary = new Dictionary<string, Taggable>();
		/// <summary>
		/// Set after HideCurrentPage hides a page, so the next ShowPage of that same page shows it
		/// again instead of returning without doing anything.
		/// </summary>
		private bool _forcePageShow;

		private OnPageSwitchDelegate _onPageSwitch;
		private Action _onCloseApplication;


        /// <summary>
        /// Fired when the pages is switched and after the new page was build.
        /// </summary>
        public event OnPageSwitchDelegate OnPageSwitch {
			add { _onPageSwitch = (OnPageSwitchDelegate) Delegate.Combine(_onPageSwitch, value); }
			remove { _onPageSwitch = (OnPageSwitchDelegate) Delegate.Remove(_onPageSwitch, value); }
		}

		public event Action OnCloseApplication {
			add { _onCloseApplication = (Action) Delegate.Combine(_onCloseApplication, value); }
			remove { _onCloseApplication = (Action) Delegate.Remove(_onCloseApplication, value); }
		}

        /// <summary>
        /// Registers a page with this page controller.
        /// </summary>
        /// <param name="page">The page to register</param>
        public void RegisterPage(IPage page) {
			// Page names must be unique; a duplicate throws before any state is changed.
			ArgumentChecker.CheckNotNull(page, "page");
			ArgumentChecker.CheckNotNull(page.PageName, "page.PageName");

			lock (this) {


				if (_pageDictionary.ContainsKey(page.PageName)) {
					throw new ArgumentException(String.Format("Page '{0}' already registered.", page.PageName));
				}

				Taggable pageTaggable = new Taggable();
				_pageDictionary.Add(page.PageName, pageTaggable);
				pageTaggable.SetTag(page);

			}
			// Initialize and service registration run outside the lock; a service implemented by
			// the page is registered with the page itself as the implementation.
			page.Initialize(this);

			foreach (Type serviceType in ServiceHelper.GetServices(page.GetType()))
			{
				RegisterService(serviceType, page);
			}
		}

        /// <summary>
        /// Returns the page object, that is registered to this page name.
        /// </summary>
        public IPage GetPage(string pageName) {
			lock (this) {
				CheckPageName(pageName);
				return _pageDictionary[pageName].GetTag<IPage>();
			}
		}

        /// <summary>
        /// Returns the taggable for a specific page. Models the page as data object.
        /// </summary>
        /// <param name="pageName"></param>
        public ITaggable GetPageTaggable(string pageName) {
            lock (this) {
                CheckPageName(pageName);
                return _pageDictionary[pageName];
            }
        }

        /// <summary>
        /// Returns tru if a page is registered with this name.
        /// </summary>
        /// <param name="pageName">The name of the page</param>
        public bool IsValidPageName(string pageName) {
			ArgumentChecker.CheckNotNull(pageName, "pageName");
			lock (this) {
			    return _pageDictionary.ContainsKey(pageName);
			}
		}

		private void CheckPageName(string pageName) {
			if (!IsValidPageName(pageName)) {
				ArgumentChecker.Fail("The pagename '{0}' is not a registered pagename.", pageName);
			}
		}

        /// <summary>
        /// The name of the currently shown page.
        /// </summary>
        public string CurrentPageName {
		    get {
		        lock (this) {
		            if (_pageNameHistory.Count < 1) {
                        return null;
                    }
		            return _pageNameHistory[_pageNameHistory.Count - 1];
		        }
		    }
		}

        /// <summary>
        /// The currently shwon page.
        /// </summary>
        public IPage CurrentPage {
			get {
				lock (this) {
					string currentPageName = CurrentPageName;
					if (currentPageName == null) return null;
					return GetPage(currentPageName);
				}
			}
		}

        /// <summary>
        /// Returns the name of a page from the history of pages shown by ShowPage(...).
        /// </summary>
        /// <param name="index">Index. Zero is the current page name, one the page name before it.</param>
        public string GetLastPageName(int index) {
			ArgumentChecker.CheckRange(index, 0, int.MaxValue, "index");
			lock (this) {
				// Index 0 maps to the last entry, e.g. with 3 entries index 1 gives entry 1. Going
				// past the start returns null instead of throwing.
				index = _pageNameHistory.Count - index - 1;
				if (index < 0) {
					return null;
				}
			    return _pageNameHistory[index];
			}
		}

		/// <summary>
		/// Shows the last page. Returns true if showing the page was allowed by the page. False on error, for example the first page was shown yet. 
		/// </summary>
		public bool ShowLastPage() {
			string pageName;
			lock (this) {
				pageName = GetLastPageName(1);
				if (pageName == null) {
					return false;
				}
			}
			// ShowPage asks and hides the current page and adds the previous page again; only then
			// are the current and the previous entry before it removed. If ShowPage is refused, the
			// history stays as it was.
			if (!ShowPage(pageName)) {
				return false;
			}
			lock (this) {
				_pageNameHistory.RemoveAt(_pageNameHistory.Count - 2);
				_pageNameHistory.RemoveAt(_pageNameHistory.Count - 2);
			}
			return true;
		}

        /// <summary>
        /// Shows the page that is registered with the given pagename.
        /// </summary>
        /// <param name="pageName">The name of the page</param>
        /// <param name="parameters">Parameters to pass to the page.</param>
        public bool ShowPage(string pageName, params object[] parameters) {
			IPage nextPage = GetPage(pageName);
			IPage lastPage = CurrentPage;

			// Showing the current page again only runs Show and the switch event when a hide has
			// been forced; either way it reports success.
			if (lastPage == nextPage) {
				if (_forcePageShow) {
					_forcePageShow = false;
					nextPage.Show(parameters);
                    if (_onPageSwitch != null)
                        _onPageSwitch(nextPage, parameters, lastPage);
				}
				return true;
			}
			// The current page can veto the switch; the history only grows once the switch is
			// accepted.
			if (lastPage == null || lastPage.RequestHide(pageName)) {
				if (lastPage != null) {
					lastPage.Hide();
				}
				lock (this) {
					_pageNameHistory.Add(pageName);
					if (_pageNameHistory.Count > MAX_PAGE_HISTORY) {
						_pageNameHistory.RemoveRange(0, _pageNameHistory.Count - MAX_PAGE_HISTORY);
					}
				}
				_forcePageShow = false;
				nextPage.Show(parameters);
				if (_onPageSwitch != null)
					_onPageSwitch(nextPage, parameters, lastPage);
				return true;
			}

			return false;
		}

        /// <summary>
        /// Hides the current page if an request is send. Does nothing if the page returns false.
        /// </summary>
        /// <returns>Returns true if the current page was hided, otherwise return false.</returns>
        public bool HideCurrentPage() {
			IPage page = CurrentPage;
			if (page == null) {
				return true;
			}
			// The page stays last in the history while hidden, so CurrentPage still returns it.
			if (page.RequestHide(null)) {
				if (!_forcePageShow) {
					page.Hide();
					_forcePageShow = true;
					if (_onPageSwitch != null)
						_onPageSwitch(null, new object[0], page);
				}
				return true;
			}
			return false;
		}

        /// <summary>
        /// Request all pages before application close.
        /// 
        /// If one page returns false, the application shouldn't close.
        /// </summary>
        /// <returns>False, if the applicaiton is not allowed to close, return true otherwise.</returns>
        public bool RequestCloseApplication() {
			// The pages are copied under the lock so RequestClose handlers run without holding it.
			// The first refusal stops the loop, so later pages are not asked.
			Taggable[] taggables;
			IPage[] pages;

			lock (this) {
				taggables = _pageDictionary.Values.ToArray();
				pages = new IPage[taggables.Length];
				for (int i = 0; i < taggables.Length; i++) {
					pages[i] = taggables[i].GetTag<IPage>();
				}
			}

			foreach (IPage page in pages) {
				if (!page.RequestClose()) {
					return false;
				}
			}

			return true;
		}

        /// <summary>
        /// Asks all pages whether the application may close and, if all agree, closes the pages.
        /// 
        /// The pages are unregistered and the shut down handlers are run before return.
        /// </summary>
        /// <returns>True if the application was allowed to close.</returns>
        public bool CloseApplication() {
			Taggable[] taggables;
			IPage[] pages;
			lock (this) {
				taggables = _pageDictionary.Values.ToArray();
				pages = new IPage[taggables.Length];
				for (int i = 0; i < taggables.Length; i++) {
					pages[i] = taggables[i].GetTag<IPage>();
				}
			}

			foreach (IPage page in pages) {
				if (!page.RequestClose()) {
					return false;
				}
			}

			// Every page is closed only after all pages agreed, and the dictionary is then
			// emptied, so the controller has no registered pages afterwards.
			foreach (IPage page in pages) {
				page.Close();
			}
			lock (this) {
				_pageDictionary.Clear();
			}

			if (_onCloseApplication != null) {
				_onCloseApplication();
			}
			
			return true;
		}

        /// <summary>
        /// Only interfaces that ServiceHelper accepts as service interfaces can be registered;
        /// anything else throws ArgumentException.
        /// </summary>
        protected override void CheckServicePreconditions(Type serviceType, object implementation)
        {
            if (!serviceType.IsInterface)
            {
                throw new ArgumentException("Parameter 'serviceType' doesn't specify an interface.");
            }
            if (!ServiceHelper.IsServiceInterface(serviceType))
            {
                throw new ArgumentException(
                    "Parameter 'serviceType' must extend IService and not must have the attribute 'NoneServiceAttribute'.");
            }
        }
    }
}
