/*
 * Converts an HTML-like XML string into a XAML string whose root is a StackPanel that holds a
 * TextBlock. ConvertHtmlToXaml reads the input with an XmlTextReader, writes through an
 * XmlTextWriter into a StringBuilder, and hands both to WriteFlowDocument. WriteHtmlContent and
 * WriteHtmlTag then recurse through the element tree, mapping known tag names to XAML element
 * names. WriteHtmlBodyTag turns attributes into XAML attributes, or into text collected in one
 * shared StringBuilder that is later written as a Margin attribute. Passing a null writer makes
 * the recursion skip a subtree while still advancing the reader.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Xml;

namespace GardeNo.UI.HTMLConverter
{
	/// <summary>
	/// Converter from Html to Xaml.
	/// </summary>
	internal static class HtmlConverter {
		/// <summary>
		/// Passes true, so the input is taken as a complete document and is not wrapped.
		/// </summary>
		internal static string ConvertHtmlToXamlDefault(string html) {
			return HtmlConverter.ConvertHtmlToXaml(html, true);
		}

		internal static string ConvertHtmlToXaml(string html, bool asFlowDocument) {
			// Wrapping gives WriteFlowDocument the html root it requires; with true, the string
			// must already begin with an html element, or the result is empty.
			if(!asFlowDocument) {
				html = "<html><body>" + html + "</body></html>";
			}

			// Create reader for the Html string
			XmlTextReader xmlReader = new XmlTextReader(new System.IO.StringReader(html));
			// With no resolver, external DTDs and entities are not fetched while reading.
			xmlReader.XmlResolver = null;

			// Write Xaml output into a string buffer
			StringBuilder buffer = new StringBuilder(100);
			XmlTextWriter xamlWriter = new XmlTextWriter(new System.IO.StringWriter(buffer));

			// Convert Html to Xaml
			bool success = WriteFlowDocument(xmlReader,xamlWriter);
			// The buffer is still empty in this case, because the check fails before any element
			// is started.
			if(!success) {
				return string.Empty;
			}

			return buffer.ToString();
		}

		/// <summary>
		/// Writes the Xaml root elements and converts the html element into them.
		/// </summary>
		private static bool WriteFlowDocument(XmlTextReader xmlReader, XmlTextWriter xamlWriter) {
			// Initialize reader
			if(!GoToNextElement(xmlReader)) {
				return false;
			}

			// The root must be named exactly "html", with the same case; any other first node
			// makes the conversion fail.
			if(xmlReader.NodeType != XmlNodeType.Element || xmlReader.Name != "html") {
                return false;
            }

			// This one builder is passed down the whole recursion and carries pending margin text
			// from an element's attributes to the point where its first child is written.
			StringBuilder htmlElementAttributes = new StringBuilder();

			xamlWriter.WriteStartElement("StackPanel"); 
			xamlWriter.WriteStartElement("TextBlock");

			// Reads the html element's own attributes while the TextBlock start tag is still open,
			// so attributes written directly land on that TextBlock.
			WriteHtmlBodyTag(xmlReader, xamlWriter, htmlElementAttributes);

			WriteHtmlContent(xmlReader, xamlWriter, htmlElementAttributes);

			xamlWriter.WriteEndElement(); // TextBlock
			xamlWriter.WriteEndElement(); // StackPanel

			return true;
		}

		/// <summary>
		/// Converts the attributes of the current element to Xaml.
		/// </summary>
		private static void WriteHtmlBodyTag(XmlTextReader xmlReader, XmlTextWriter xamlWriter, StringBuilder htmlElementAttributes)
		{
			// Clears text left by the previous element, so each element starts with only its own
			// values.
			htmlElementAttributes.Remove(0,htmlElementAttributes.Length);
			if(!xmlReader.HasAttributes) {
				return;
			}

			// Set by leftmargin or rightmargin; it adds one trailing space after all appended
			// values.
			bool insideAttingStrings = false;

			// Each mapped value is either appended to the builder or written at once onto the open
			// XAML start tag; the loop visits the attributes in document order.
			while(xmlReader.MoveToNextAttribute()) {
				string propertyValue = null;

				switch(xmlReader.Name) {
						case "text":
							propertyValue = "Foreground=\"" + ConvertSizeString(xmlReader.Value) + "\"";
							break;
						case "bgcolor":
							propertyValue = "Background=\"" + ConvertSizeString(xmlReader.Value) + "\"";
							break;
						case "alink":
							propertyValue = "ActiveLinkColor=\"" + xmlReader.Value + "\"";
							break;
						case "vlink":
							propertyValue = "VisitedLinkColor=\"" + xmlReader.Value + "\"";
							break;
						case "link":
							propertyValue = "LinkColor=\"" + xmlReader.Value + "\"";
							break;
						case "leftmargin":
							// For example, leftmargin="10,20" appends "\"20,10\"" after passing
							// through ExtractMarginData.
							propertyValue = "\"" + ExtractMarginData(xmlReader.Value) + "\"";
							insideAttingStrings = true;
							break;
						case "rightmargin":
							propertyValue = "\"" + ConvertSizeString(xmlReader.Value) + "\"";
							insideAttingStrings = true;
							break;
						case "topmargin":
							propertyValue = "\"" + ExtractMarginData(xmlReader.Value) + "\"";
							break;
						case "bottommargin":
							propertyValue = "\"" + ExtractMarginData(xmlReader.Value) + "\"";
							break;
						case "topmargine":
							propertyValue = "\"" + xmlReader.Value + "\"";
							break;
						case "bottommargine":
							propertyValue = "\"" + xmlReader.Value + "\"";
							break;
						case "leftmargine":
							propertyValue = "\"" + xmlReader.Value.ToLower() + "\"";
							break;
						case "rightmargine":
							propertyValue = "\"" + xmlReader.Value.ToLower() + "\"";
							break;
						case "class":
							propertyValue = "w:r";
							break;
						case "src":
							// Attributes can be written only while a start tag is open, which
							// holds because callers invoke this right after WriteStartElement.
							xamlWriter.WriteAttributeString("Source", xmlReader.Value);
							break;
						case "alt":
							xamlWriter.WriteAttributeString("ToolTip", xmlReader.Value);
							break;
						case "href":
							// Backslashes become forward slashes, so "a\b.htm" is written as
							// "a/b.htm".
							xamlWriter.WriteAttributeString("Tag", xmlReader.Value.Replace("\\", "/"));
							break;
						case "id":
							xamlWriter.WriteAttributeString("Uid", xmlReader.Value);
							break;
						default:
							break;
				}

				if(propertyValue != null)
				{
					htmlElementAttributes.Append(propertyValue);
				}
			}

			if(insideAttingStrings)
			{
				htmlElementAttributes.Append(" ");
			}
			// Returns the reader from the attributes to the element, so the following
			// IsEmptyElement and Read act on the element itself.
			xmlReader.MoveToElement();
		}

        private static string ConvertSizeString(string size) {
            // A value starting with "-" keeps the minus and the characters after it, so
            // "-12px" stays "-12px".
            if (size.StartsWith("-")) {
                size = "-" + size.Substring(1);
            }
            return size;
        }

        /// <summary>
        /// Splits on commas, rounds each piece up, and turns unparsable pieces into "0". With four
        /// pieces the first moves to the end: "1.2,3.7,5,8" gives 2,4,5,8 and then "4,5,8,2". One
        /// piece returns the input unchanged, and three or five or more pieces keep only the first
        /// rounded value.
        /// </summary>
        private static string ExtractMarginData(string size) {
            string value = null;
            String[] cm = size.Split(new Char[] { ',' });
            for (int i = 0; i < cm.Length; i++) {
                double attV = 0;
                // TryParse uses the current culture's number format.
                if (double.TryParse(cm[i], out attV))
                    cm[i] = Math.Ceiling(attV).ToString();
                else
                    cm[i] = "0";
            }
            switch (cm.Length) {
                case 1:
                    value = size;
                    break;
                case 2:
                    value = cm[1] + "," + cm[0];
                    break;
                case 4:
                    value = cm[1] + "," + cm[2] + "," + cm[3] + "," + cm[0];
                    break;
                default:
                    value = cm[0];
                    break;
            }

            return value;
        }

		/// <summary>
		/// Read and convert the content of Html element being currently pointed by xmlReader.
		/// </summary>
		private static void WriteHtmlContent(XmlTextReader xmlReader, XmlTextWriter xamlWriter, StringBuilder htmlElementAttributes)
		{
			bool blockAttributesAreWritten = false;
			// An empty element such as <br/> has no children and no end tag, so reading on here
			// would consume the siblings of the element.
			if(xmlReader.IsEmptyElement)
			{
				if(xamlWriter != null && htmlElementAttributes.Length > 0)
				{
					xamlWriter.WriteAttributeString("Margin",htmlElementAttributes.ToString());
					htmlElementAttributes.Remove(0,htmlElementAttributes.Length);
				}
				return;
			}

			// The loop stops on this element's EndElement and leaves the reader there, so the
			// caller resumes after it; it also stops at end of input.
			while((HtmlConverter.GoToNextElement(xmlReader)) && (xmlReader.NodeType != XmlNodeType.EndElement))
			{
					switch(xmlReader.NodeType)
					{
						case XmlNodeType.Element:
							// A name containing "a:w" goes to ReadUnknownTag, which writes no
							// output for that subtree.
							if(xmlReader.Name.Contains("a:w")) {
								ReadUnknownTag(xmlReader,htmlElementAttributes);
							} else {
								// The pending margin must be written before the child's start tag
								// closes the current one; after that, attributes can no longer be
								// added to it.
								if(xamlWriter != null && !blockAttributesAreWritten && htmlElementAttributes.Length > 0)
								{
									xamlWriter.WriteAttributeString("Margin",htmlElementAttributes.ToString());
									htmlElementAttributes.Remove(0,htmlElementAttributes.Length);
								}
								blockAttributesAreWritten = true;
								WriteHtmlTag(xmlReader,xamlWriter,htmlElementAttributes);
							}
								break;
						// Unlike the element branch, this branch and the text branch write the
						// pending margin without clearing the builder.
						case XmlNodeType.Comment:
							if(xamlWriter != null)
							{
								if(!blockAttributesAreWritten && htmlElementAttributes.Length > 0)
								{
									xamlWriter.WriteAttributeString("Margin",htmlElementAttributes.ToString());
								}

								xamlWriter.WriteComment(xmlReader.Value);
							}
							blockAttributesAreWritten = true;
							break;

						case XmlNodeType.Text:
						case XmlNodeType.CDATA:
						case XmlNodeType.SignificantWhitespace:
							if(xamlWriter != null) 
							{
								if(!blockAttributesAreWritten && htmlElementAttributes.Length > 0)
								{
									xamlWriter.WriteAttributeString("Margin",htmlElementAttributes.ToString());
								}

								string textValue = xmlReader.Value;
								// One leading or trailing space is written as a non-breaking space
								// entity, so " ab " becomes &#xA0;ab&#xA0;.
								if(textValue.StartsWith(" "))
								{
									xamlWriter.WriteCharEntity('\u00A0');
									textValue = textValue.Substring(1);
								}

								if(textValue.EndsWith(" "))
								{
									textValue = textValue.Substring(0,textValue.Length-1);
									xamlWriter.WriteString(textValue);
									xamlWriter.WriteCharEntity('\u00A0');
								}
								else
								{
									xamlWriter.WriteString(textValue);
								}
							}
							blockAttributesAreWritten = true;
							break;

						default:
							break;
					}
			}
		}

		private static void ReadUnknownTag(XmlTextReader xmlReader, StringBuilder insideAttibs)
		{
            // Records "w:r" in the pending text when the name ends with it, then consumes the
            // subtree with a null writer so its content produces nothing.
            if (insideAttibs != null && xmlReader.Name.EndsWith("w:r"))
			{
				insideAttibs.Append("w:r");
			}
			WriteHtmlContent(xmlReader,null,null);
		}

		/// <summary>
		/// Reads children and attributes of html element.
		/// Depending on element type writes construct elements 
		/// to xaml writers output
		/// </summary>
		private static void WriteHtmlTag(XmlTextReader xmlReader, XmlTextWriter xamlWriter, StringBuilder insideAttibs)
		{
			// A null writer means skip mode: the children are read only to move the reader past
			// this element.
			if(xamlWriter == null)
			{
				WriteHtmlContent(xmlReader, null, null);
				return;
			}
			string xamlElementName = null;

			string htmlElementName = xmlReader.Name;

			// The body's content belongs to the TextBlock already opened for the html element.
			if(htmlElementName == "body") {
				// The body's own attributes are not converted here; only its children are.
				WriteHtmlContent(xmlReader, xamlWriter, insideAttibs);
				return;
			}

			// Names not listed here leave the element name null, and the whole subtree is skipped,
			// including its text.
			switch(htmlElementName)
			{
				// Recognize some elements
				case "p":
					xamlElementName = "TextBlock";
					break;
				case "a":
					xamlElementName = "TextBlock";
					break;
				case "align":
					xamlElementName = "TextBlock";
					break;
				case "table":
					xamlElementName = "TextBlock";
					break;
				case "thead":
					xamlElementName = "TextBlock";
					break;
				case "section":
					xamlElementName = "TextBlock";
					break;
				case "row":
					xamlElementName = "TextBlock";
					break;
				case "view":
					xamlElementName = "TextBlock";
					break;
				case "cell":
					xamlElementName = "StackPanel";
					break;
				case "head":
					xamlElementName = "TextBlock";
					break;
				case "ul":
                    xamlElementName = "TextBlock"; 
                    break;
				case "li":
                    xamlElementName = "ListItem";
					break;
				case "br":
					xamlElementName = "LineBreak";
					break;
				case "img":
					string width = xmlReader.GetAttribute("width");
					// An img with no width, or with one of the listed width values, becomes a
					// Path; any other width gives an Image.
					if(width == null || width == "toolbox" || width == "positionarrow" || width == "0" || width == "17" || width == "30")
					{
						xamlElementName = "Path";
					}
					else
					{
						xamlElementName = "Image";
					}
						
					break;
				case "form":
					xamlElementName = "DataBlock";
					break;
				case "input":
					xamlElementName = "DataBlock";
					break;
				case "textarea":
					xamlElementName = "DataBlock";
					break;
				default:
					xamlElementName = null;
					break;
			}

			if(xamlElementName != null) {
				// Order matters: open the element, write its attributes, then its content, then
				// close it.
				xamlWriter.WriteStartElement(xamlElementName);

                // Convert attributes
                WriteHtmlBodyTag(xmlReader, xamlWriter, insideAttibs);

				WriteHtmlContent(xmlReader, xamlWriter, insideAttibs);

				xamlWriter.WriteEndElement();
			} else {
				WriteHtmlContent(xmlReader, null, null);
			}
		}

		/// <summary>
		/// Advances xmlReader to a next element.
		/// Returns false if cannot advance anymore.
		/// </summary>
		private static bool GoToNextElement(XmlReader xmlReader)
		{
			// Skips nodes such as the XML declaration, processing instructions and document type.
			// Whitespace is kept only where xml:space="preserve" is in scope; false means end of
			// input.
			bool success = xmlReader.Read();

			while((success) && // EOF
                  (xmlReader.NodeType != XmlNodeType.Element) &&
                  (xmlReader.NodeType != XmlNodeType.EndElement) &&
                  (xmlReader.NodeType != XmlNodeType.Text) &&
                  (xmlReader.NodeType != XmlNodeType.CDATA) && 
                  (xmlReader.NodeType != XmlNodeType.SignificantWhitespace) &&
                  (xmlReader.NodeType != XmlNodeType.Comment) &&
                  ((xmlReader.NodeType != XmlNodeType.Whitespace || xmlReader.XmlSpace != XmlSpace.Preserve)))
			{
				success = xmlReader.Read();
			} 

            return (success);
		}

        
	} //HtmlConverter
}
