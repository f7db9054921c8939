using System;
using System.Collections.Generic;
using GardeNo.States;
using GardeNo.Utilities;

namespace GardeNo.UI.Dialogs {
	
	/// <summary>
	/// A boolean state that gets true if a specific page is shown.
	/// 
	/// <p>
	///  Un-/Registers to the page controller event.
	/// </p>
	/// 
	/// <p>
	///  Needs to be disposed to assure garbage collection.
	/// </p>
	/// </summary>
	public class OnPageVisibleBooleanState : AbstractBooleanState {

		/// <summary>
		/// Reads of this set in CheckState happen inside the same lock taken by AddPageName and
		/// RemovePageName.
		/// </summary>
		private readonly HashSet<string> _observedPageNames = new HashSet<string>();
		private readonly IPageController _pageController;
        private readonly bool _enabledOnPage;

        /// <summary>
        /// Instantiert ein neues OnPageVisibleBooleanState mit den gegebenen Parametern.
        /// </summary>
        /// <param name="pageController">Zuständiger Page Controller</param>
        /// <param name="pageNames">Die Liste der Seiten, bei denen diese Klasse den Wert True annehmen soll.</param>
        public OnPageVisibleBooleanState(IPageController pageController,params string[] pageNames) : this(pageController, true, pageNames){}

		/// <summary>
		/// With enableOnPage false the value is inverted: false on the watched pages and true
		/// elsewhere. When no page is current, the value is always !enableOnPage.
		/// </summary>
		public OnPageVisibleBooleanState(IPageController pageController, bool enableOnPage = true, params string[] pageNames) {
			ArgumentChecker.CheckNotNull(pageController, "pageController");
			
            this._pageController = pageController;
		    this._enabledOnPage = enableOnPage;
			for (int i = 0; i < pageNames.Length; i++ )
			{
				ArgumentChecker.CheckNotNull(pageNames[i], "pageNames[" + i + "]");
				AddPageName(pageNames[i]);
			}
			// Subscribing keeps this instance reachable from the controller until Dispose removes
			// the handler.
			pageController.OnPageSwitch += OnPageSwitch;
			CheckState();
		}

		public override void Dispose()
		{
			_pageController.OnPageSwitch -= OnPageSwitch;
			base.Dispose();
		}

		/// <summary>
		/// Returns the page controller.
		/// </summary>
		public IPageController PageController
		{
			get { return _pageController; }
		}
		
		/// <summary>
		/// Adds a page name to the list of watched pages. 
		/// </summary>
		/// <param name="pageName"></param>
		public void AddPageName(string pageName) {
			lock (this) {
				if (!_observedPageNames.Contains(pageName)) {
					_observedPageNames.Add(pageName);
				}
			}
			CheckState();
		}

		/// <summary>
		/// Removes a page name from the list of watched pages.
		/// </summary>
		/// <param name="pageName"></param>
		public void RemovePageName(string pageName) {
			lock (this) {
				_observedPageNames.Remove(pageName);
			}
			CheckState();
		}

		private void OnPageSwitch(IPage page, object[] parameters, IPage fromPage)
		{
			CheckState();
		}

		/// <summary>
		/// Tests if the current page is one of the watched pages.
		/// </summary>
		private void CheckState() {
			string pageName = _pageController.CurrentPageName;
            if (pageName == null) {
                SetValue(!_enabledOnPage);
            } else {
                bool observed;
                lock (this) {
                    observed = _observedPageNames.Contains(pageName);
                }
                SetValue(observed ? _enabledOnPage : !_enabledOnPage);
            }

		}
	}
}
