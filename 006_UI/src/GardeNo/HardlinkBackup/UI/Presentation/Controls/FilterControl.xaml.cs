/*
 * Edits one path filter entry from the DataContext, toggling include or exclude, removing it or
 * choosing its path again, while subclasses supply the texts.
 */
using System.Windows;
using System.Windows.Controls;
using GardeNo.HardlinkBackup.UI.DialogCore;

namespace GardeNo.HardlinkBackup.UI.Presentation.Controls
{
    /// <summary>
    /// Base class for a filter control of an arbitrary type of filter.
    /// </summary>
    public abstract partial class FilterControl : UserControl
    {
        protected FilterControl()
        {
            InitializeComponent();
            // InitTexts is a virtual call made during base construction, so subclass overrides
            // must not rely on their own constructor having run.
            InitTexts();
        }

        /// <summary>
        /// A null data context leaves the previous state text in place.
        /// </summary>
        private void OnChangeDataContext(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (BasicFilterInstance != null)
            {
                StateText.Text = BasicFilterInstance.Include ? GetIncludedLabel() : GetExcludedLabel();
            }
        }

        private PathGrowEntry BasicFilterInstance
        {
            get { return (PathGrowEntry)DataContext; }
        }

        /// <summary>
        /// Needs a data context; with none, the first access throws NullReferenceException.
        /// </summary>
        private void OnToggleInclude(object sender, RoutedEventArgs e)
        {
            BasicFilterInstance.Include = !BasicFilterInstance.Include;
            StateText.Text = BasicFilterInstance.Include ? GetIncludedLabel() : GetExcludedLabel();
        }

        /// <summary>
        /// The entry performs the removal itself; this control only forwards the click.
        /// </summary>
        private void OnRemove(object sender, RoutedEventArgs e)
        {
            BasicFilterInstance.Remove();
        }

        private void OnReset(object sender, RoutedEventArgs e)
        {
            BasicFilterInstance.ChoosePath();
        }

        protected abstract void InitTexts();
        protected abstract string GetIncludedLabel();
        protected abstract string GetExcludedLabel();
    }
}
