using System.Windows.Controls;
using GardeNo.States;

namespace GardeNo.UI.Dialogs.Wizard
{
    /// <summary>
    /// Leads through a list of wizard pages that edit one data object of type T, in the frame of a wizard dialog.
    /// </summary>
    public interface IWizardController<T>
    {
        string WizardTitle { get; set; }
        Image WizardIcon { get; set; }
        IWizardPage<T> CurrentPage { get; }
        Frame Frame { get; }
        bool Complete { get; }
        void SetDialog(IWizardDialog dialog);
        void AddPage(IWizardPage<T> page);
        bool NavigateNext();
        bool NavigatePrevious();
        bool Finish();
        /// <summary>Shows the first page with the data object and the dialog.</summary>
        void StartWizard(T dataObject);
    }

    /// <summary>
    /// The window of a wizard: a frame for the pages, the three navigation buttons, title and icon; Display shows or hides it.
    /// </summary>
    public interface IWizardDialog
    {
        Frame Frame { get; }
        Button NavigatePrevious { get; }
        Button NavigateNext { get; }
        Button NavigateFinish { get; }
        string WizardTitle { get; set; }
        Image WizardIcon { get; set; }
        bool Display { get; set; }
    }

    /// <summary>
    /// A page of a wizard. OnNext and OnPrevious return the name of the page to go to, "Default" for the following or
    /// preceding one, or null to stay; the Show* states enable the navigation buttons.
    /// </summary>
    public interface IWizardPage<T>
    {
        string PageName { get; }
        /// <summary>The page's content, shown in the wizard's frame.</summary>
        object Page { get; }
        IBooleanState ShowNavigatePrevious { get; }
        IBooleanState ShowNavigateNext { get; }
        IBooleanState ShowNavigateFinish { get; }
        void InitPage(IWizardController<T> controller, T dataObject, bool forward);
        string OnNext();
        string OnPrevious();
        bool OnFinish();
        /// <summary>The data object as this page left it, handed to the next page.</summary>
        T GetResult();
    }
}
