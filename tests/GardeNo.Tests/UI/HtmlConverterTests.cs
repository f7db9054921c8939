/*
 * Converts small HTML snippets and compares the XAML text that comes back. Paragraphs become
 * nested TextBlocks inside a StackPanel, and br becomes LineBreak. Links keep their target in Tag.
 * Margin attributes are rewritten. The default entry point only converts input that has an html
 * root.
 */
using GardeNo.UI.HTMLConverter;
using Xunit;

namespace GardeNo.Tests.UI
{
    /// <summary>The HTML to XAML converter: elements, attributes, margins and the html root rule.</summary>
    public class HtmlConverterTests
    {
        [Fact]
        public void FragmentBecomesNestedTextBlocks()
        {
            // With false as the second argument, a bare fragment without an html element still
            // converts.
            Assert.Equal("<StackPanel><TextBlock><TextBlock>Hello<LineBreak />world</TextBlock></TextBlock></StackPanel>",
                HtmlConverter.ConvertHtmlToXaml("<p>Hello<br/>world</p>", false));
        }

        [Fact]
        public void DocumentWithoutHtmlRootGivesNothing()
        {
            // The default conversion gives an empty string for a fragment, and gives a StackPanel
            // only once the html root is present.
            Assert.Equal(string.Empty, HtmlConverter.ConvertHtmlToXamlDefault("<p>Hello</p>"));
            Assert.StartsWith("<StackPanel>", HtmlConverter.ConvertHtmlToXamlDefault("<html><p>Hello</p></html>"));
        }

        [Fact]
        public void LinksKeepTheirTargetWithForwardSlashesAndUnknownElementsAreDropped()
        {
            string xaml = HtmlConverter.ConvertHtmlToXaml("<a href=\"docs\\help.htm\">Help</a><span>gone</span>", false);
            // The backslash in href comes out as a forward slash in Tag, and span is dropped
            // together with its text.
            Assert.Contains("<TextBlock Tag=\"docs/help.htm\">Help</TextBlock>", xaml);
            Assert.DoesNotContain("gone", xaml);
        }

        [Fact]
        public void MarginsAreRoundedUpAndReordered()
        {
            string xaml = HtmlConverter.ConvertHtmlToXaml("<p topmargin=\"1.2,3\">x</p>", false);
            // Traced: in "1.2,3" the 1.2 is rounded up to 2 and the two values swap places, which
            // gives 3,2.
            Assert.Contains("Margin=\"&quot;3,2&quot;\"", xaml);
        }

        [Fact]
        public void NegativeOneDigitMarginIsKept()
        {
            string xaml = HtmlConverter.ConvertHtmlToXaml("<p rightmargin=\"-5\">x</p>", false);
            Assert.Contains("Margin=\"&quot;-5&quot; \"", xaml);
        }
    }
}
