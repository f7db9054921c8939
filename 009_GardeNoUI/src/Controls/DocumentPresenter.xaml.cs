/*
 * Flow document viewer whose document is rebuilt from a pattern string and a content string
 * whenever either of them, or the hyperlink switch, changes. All three properties share one change
 * callback, which passes both strings to FlowDocumentHelper and, if requested, turns on hyperlinks
 * in the result. Empty content or a failing build leaves the document already shown in place.
 */
using System.Windows;
using System.Windows.Controls;
using GardeNo.UI.Utilities;

namespace GardeNo.UI.Controls
{
    /// <summary>
    /// Interaktionslogik für DocumentPresenter.xaml
    /// </summary>
    public partial class DocumentPresenter : FlowDocumentScrollViewer
    {
        /// <summary>
        /// The default pattern comes from FlowDocumentHelper; changing only the pattern rebuilds
        /// nothing while the content is empty.
        /// </summary>
        public static readonly DependencyProperty DocumentPatternProperty =
            DependencyProperty.Register("DocumentPattern", typeof(string), typeof(DocumentPresenter),
            new UIPropertyMetadata(FlowDocumentHelper.DEFAULT_FLOWDOCUMENT_PATTERN, UpdatePresentation));

        public static readonly DependencyProperty DocumentContentProperty =
            DependencyProperty.Register("DocumentContent", typeof(string), typeof(DocumentPresenter),
            new UIPropertyMetadata(string.Empty, UpdatePresentation));

        public static readonly DependencyProperty EnableHyperlinksProperty =
            DependencyProperty.Register("EnableHyperlinks", typeof(bool), typeof(DocumentPresenter),
            new UIPropertyMetadata(true, UpdatePresentation));


        public DocumentPresenter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shared callback for all three properties; it reads the current values from the instance
        /// rather than from e.NewValue, so it does not matter which property changed.
        /// </summary>
        private static void UpdatePresentation(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as DocumentPresenter).UpdatePresentation();
        }

        public string DocumentPattern
        {
            get { return (string)GetValue(DocumentPatternProperty); }
            set { SetValue(DocumentPatternProperty, value); }
        }

        public string DocumentContent
        {
            get { return (string)GetValue(DocumentContentProperty); }
            set { SetValue(DocumentContentProperty, value); }
        }

        public bool EnableHyperlinks
        {
            get { return (bool)GetValue(EnableHyperlinksProperty); }
            set { SetValue(EnableHyperlinksProperty, value); }
        }

        private void UpdatePresentation()
        {
            // Clearing the content does not clear the viewer.
            if ( !string.IsNullOrEmpty(DocumentContent))
            {
                try
                {
                    // If the build throws, Document keeps its previous value; if only enabling
                    // hyperlinks throws, the new document stays shown without them. Both failures
                    // are swallowed.
                    Document = FlowDocumentHelper.BuildFromContentString(DocumentPattern, DocumentContent);
                    if (EnableHyperlinks)
                    {
                        FlowDocumentHelper.EnableHyperlinks(Document);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
