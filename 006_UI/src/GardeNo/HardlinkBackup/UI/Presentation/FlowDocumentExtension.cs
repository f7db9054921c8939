using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace GardeNo.HardlinkBackup.UI.Presentation
{
    /// <summary>Hyperlink and focus helpers for the flow documents the pages show.</summary>
    internal static class FlowDocumentExtension
    {
        /// <summary>Calls the handler when any hyperlink of the document is clicked.</summary>
        public static void SubscribeToAllHyperlinks(this FlowDocument document, RoutedEventHandler handler)
        {
            foreach (Hyperlink link in Descendants(document).OfType<Hyperlink>())
                link.Click += handler;
        }

        /// <summary>Sets Focusable on the document and on every element in it.</summary>
        public static void SetFocusable(this FlowDocument document, bool focusable)
        {
            foreach (FrameworkContentElement element in Descendants(document).OfType<FrameworkContentElement>())
                element.Focusable = focusable;
        }

        private static IEnumerable<object> Descendants(object element)
        {
            yield return element;
            if (!(element is DependencyObject d)) yield break;
            foreach (object child in LogicalTreeHelper.GetChildren(d))
                foreach (object o in Descendants(child))
                    yield return o;
        }
    }
}
