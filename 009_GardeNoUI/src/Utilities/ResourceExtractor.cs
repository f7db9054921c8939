/*
 * Lists the localized elements of a XAML file whose name ends in ".lang.xaml", writing them to a
 * text file beside it. The entry point checks the argument and passes the path to
 * ExtractLocalizedResources. That method opens the output file, loads the XML and walks every node
 * recursively. Any element with an attribute value containing "{Localize" gets one line joining
 * its Key to that attribute's name. If that element has no Key, it gets an error line instead.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Windows;

namespace GardeNo.UI.Utilities
{
    public class ResourceExtractor
    {
        [STAThread]
        private static void AutoMain(string[] args)
        {
            // The check needs ".lang.xaml" at the end of the path.
            if (args.Length > 0 && args[0].EndsWith(".lang.xaml"))
            {
                ExtractLocalizedResources(args[0]);
            }
            else
            {
                MessageBox.Show("You must specify a .lang.xaml file", "Resource Extractor", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        public static void ExtractLocalizedResources(string xamlFile)
        {
            // The output name is cut at the first ".lang", so "Strings.lang.xaml" gives
            // "Strings_variables.txt".
            int pointDelimiter = xamlFile.IndexOf(".lang");
            // The writer is created before the try, so the finally closes it even when loading or
            // walking the XML throws.
            TextWriter writer = new StreamWriter(xamlFile.Substring(0, pointDelimiter) + "_variables.txt");
            try
            {
                XmlDocument xamlDocument = new XmlDocument();
                // With no resolver, external references such as a DTD are not fetched while
                // loading.
                xamlDocument.XmlResolver = null;
                xamlDocument.Load(xamlFile);
                ExtractLocalizedElements(xamlDocument, writer);
                writer.Flush();
            }
            finally
            {
                writer.Close();
            }
        }

        private static void ExtractLocalizedElements(XmlNode node, TextWriter writer)
        {
            XmlAttribute attribute;
            bool localizationFound = false;
            string objectName;
            bool foundKey = false;
            string keyName = string.Empty;
            objectName = string.Empty;
            if (node.Attributes != null)
            {
                if (node.Attributes.Count > 0)
                {
                    IEnumerator enumerator = node.Attributes.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        attribute = (XmlAttribute)enumerator.Current;
                        // If several attributes hold "{Localize", only the last one's name is
                        // kept, so each element yields at most one line.
                        if (attribute.Value.Contains("{Localize"))
                        {
                            localizationFound = true;
                            objectName = attribute.Name;
                        }
                        else
                        {
                            // LocalName drops the prefix, so "x:Key" matches as well as a plain
                            // "Key".
                            if (attribute.LocalName.Equals("Key"))
                            {
                                foundKey = true;
                                keyName = attribute.Value;
                            }
                        }
                    }

                    // For example, x:Key="Title" with Text="{Localize ...}" writes "Title_Text".
                    if (localizationFound & foundKey)
                    {
                        writer.WriteLine(keyName + "_" + objectName);
                    }
                    else
                    {
                        if (localizationFound)
                        {
                            writer.WriteLine("/!\\ ERROR /!\\ + " + objectName + " for " + node.Name);
                        }
                    }
                }
            }

            // Children are visited depth-first, so output lines follow document order.
            if (node.HasChildNodes)
            {
                foreach (object child in node.ChildNodes)
                {
                    ExtractLocalizedElements((XmlNode)child, writer);
                }
            }
        }
    }
}
