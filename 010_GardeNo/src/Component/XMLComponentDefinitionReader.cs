/*
 * Loads component definitions from component.xml documents into the supplied manager, either from
 * embedded resources of an assembly or from a file. Both paths end in InternalRead, which
 * validates against a DTD and walks the component elements. ReadComponent then registers each id
 * with the manager and adds the component-part types it resolves from a load assembly. Any
 * validation error, duplicate id or unresolvable type throws, and definitions created before the
 * failure stay registered.
 */
#region

using GardeNo.Utilities;
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;

#endregion

namespace GardeNo.Component
{
    public class XMLComponentDefinitionReader
    {
        public const string COMPONENT_XML_FILENAME = "component.xml";

        private readonly ComponentDefinitionManager _componentDefinitionManager;

        public XMLComponentDefinitionReader(ComponentDefinitionManager componentDefinitionManager)
        {
            ArgumentChecker.CheckNotNull(componentDefinitionManager, "componentDefinitionManager");
            _componentDefinitionManager = componentDefinitionManager;
        }

        public void ReadComponentDefintionsFromAssembly(string assemblyName)
        {
            ArgumentChecker.CheckNotNull(assemblyName, "assemblyName");
            ReadComponentDefintionsFromAssembly(Assembly.Load(assemblyName));
        }

        public void ReadComponentDefintionsFromAssembly(Assembly assembly)
        {
            ArgumentChecker.CheckNotNull(assembly, "assembly");
            foreach (string name in assembly.GetManifestResourceNames())
            {
                // Matching is by suffix, so both a namespace-prefixed resource such as
                // "X.component.xml" and one named "mycomponent.xml" are read.
                if (name.EndsWith(COMPONENT_XML_FILENAME))
                {
                    using (Stream resourceStream = assembly.GetManifestResourceStream(name))
                    {
                        InternalRead(resourceStream, assembly);
                    }
                }
            }
        }

        /// <summary>
        /// When loadAssembly is null, InternalRead picks the assembly used to resolve type names.
        /// </summary>
        public void Read(string fileName, Assembly loadAssembly = null)
        {
            ArgumentChecker.CheckNotNull(fileName, "fileName");
            // The stream is disposed once reading ends, so the file is closed right away.
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                InternalRead(fileStream, loadAssembly);
            }
        }

        private void InternalRead(Stream stream, Assembly loadAssembly)
        {
            ArgumentChecker.CheckNotNull(stream, "stream");
            if (loadAssembly == null)
            {
                // GetEntryAssembly can return null, for example when called from unmanaged code.
                // In that case, the assembly containing this reader is used.
                loadAssembly = Assembly.GetEntryAssembly();
                if (loadAssembly == null)
                {
                    loadAssembly = Assembly.GetExecutingAssembly();
                }
            }
            XmlReaderSettings settings = new XmlReaderSettings();
            // DTD processing must be allowed, otherwise a document with a DOCTYPE is rejected
            // before validation can run.
            settings.ProhibitDtd = false;
            settings.ValidationType = ValidationType.DTD;
            // The handler throws, so the first validation problem aborts the whole read.
            settings.ValidationEventHandler += DtdValidationEventHandler;

            // The resolver is built for this class's namespace, and the DTD's system identifier is
            // registered under the alias component_1.0.dtd.
            LocalRessourceXmlResolver resourceResolver = new LocalRessourceXmlResolver(GetType().Namespace);
            resourceResolver.SetResourceAlias(@"http://components.example/DTD/component_1.0.dtd", "component_1.0.dtd");
            settings.XmlResolver = resourceResolver;
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                reader.Read();
                if (reader.ReadToFollowing("components"))
                {
                    if (reader.ReadToFollowing("component"))
                    {
                        while (reader.IsStartElement())
                        {
                            if (reader.IsStartElement("component"))
                            {
                                ReadComponent(reader, loadAssembly);
                                // ReadComponent has consumed the component's children. This call
                                // moves on to the next component sibling; when there is none, the
                                // loop ends because the reader no longer sits on a start element.
                                reader.ReadToNextSibling("component");
                            }
                        }
                        reader.Read();
                    }
                }
            }
        }

        private void ReadComponent(XmlReader reader, Assembly loadAssembly)
        {
            // A duplicate id makes CreateComponentDefintion throw an ArgumentException, which
            // stops the read.
            string id = reader.GetAttribute("id");
            ComponentDefinition componentDefinition = _componentDefinitionManager.CreateComponentDefintion(id);
            do
            {
                reader.Read();
                if (reader.IsStartElement())
                {
                    if (reader.Name.Equals("component-part"))
                    {
                        string runtimeTypeName = reader.GetAttribute("type");
                        // The type name is resolved only in the load assembly. With throwOnError
                        // set to true, a missing type throws instead of adding null.
                        componentDefinition.AddComponentPart(loadAssembly.GetType(runtimeTypeName, true));
                    }
                }
                else
                {
                    // The first node that is not a start element, normally the component's end
                    // tag, ends this component.
                    return;
                }
            } while (!reader.EOF);
            // The document ended before the component was closed.
            throw new Exception("Unexpected end-of-file occured!");
        }

        private static void DtdValidationEventHandler(object sender, ValidationEventArgs args)
        {
            throw new Exception("Validation error: " + args.Message);
        }
    }
}
