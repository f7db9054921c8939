using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace GardeNo.Utilities
{
    /// <summary>Xml resource resolver for local resources.</summary>
    public class LocalRessourceXmlResolver : XmlUrlResolver
    {
        private readonly Assembly resourceAssembly;
        private string ressourceNameSpace;

        /// <summary>Creates a new instance.</summary>
        public LocalRessourceXmlResolver()
            : this(Assembly.GetCallingAssembly(), null)
        {
        }

        /// <summary>Creates a new instance.</summary>
        /// <param name="nameSpace">Namespace to use for all ressources if not
        /// specified by alias.</param>
        public LocalRessourceXmlResolver(String nameSpace)
            : this(Assembly.GetCallingAssembly(), null)
        {
            ressourceNameSpace = nameSpace;
        }

        /// <summary>Creates a new instance.</summary>
        /// <param name="resourceAssembly">Assembly that contains ressources.</param>
        public LocalRessourceXmlResolver(Assembly resourceAssembly)
            : this(resourceAssembly, null)
        {
        }

        /// <summary>Creates a new instance.</summary>
        /// <param name="resourceAssembly">Assembly that contains ressources.</param>
        /// <param name="nameSpace">Namespace to use for all ressources if not
        /// specified by alias.</param>
        public LocalRessourceXmlResolver(Assembly resourceAssembly, String nameSpace)
        {
            ArgumentChecker.CheckNotNull(resourceAssembly, "resourceAssembly");
            this.resourceAssembly = resourceAssembly;
            this.ressourceNameSpace = nameSpace;
        }

        private Dictionary<String, String> ressourceAliases = new Dictionary<string, string>();

        /// <summary>Sets an alias for a ressource.</summary>
        /// <param name="localName">Local name of ressource</param>
        /// <param name="resourceName">name of resource (incl. namespace) in ressource assembly.</param>
        public void SetResourceAlias(String localName, String resourceName)
        {
            ArgumentChecker.CheckNotNull(localName, "localName");
            ArgumentChecker.CheckNotNull(resourceName, "resourceName");
            // Dictionary.Add throws if the same local name is aliased twice.
            ressourceAliases.Add(localName, resourceName);
        }

        /// <summary>Gets or sets the resource namespace.</summary>
        public String ResourceNameSpace
        {
            get { return this.ressourceNameSpace; }
            set { this.ressourceNameSpace = value; }
        }

        /// <summary>Gets a local ressource as stream</summary>
        /// <param name="absoluteUri">Fully qualified URI that identifies the resource to 
        /// access.</param>
        /// <param name="role">URI that specifies the role of the current URI in the XML 
        /// processing.</param>
        /// <param name="ofObjectToReturn">Type of the Object to return.</param>
        /// <returns>Stream with resource content.</returns>
        public override object GetEntity(Uri absoluteUri, String role, Type ofObjectToReturn)
        {
            String path = absoluteUri.LocalPath;
            // Only the last path segment is used as the resource key; backslash is tried first,
            // then forward slash.
            Int32 index = path.LastIndexOf('\\');
            if (index < 0)
            {
                index = path.LastIndexOf('/');
            }
            if (index >= 0)
            {
                path = path.Substring(index + 1);
            }
            String ressourceName = GetRessourceName(path);
            if (ressourceName != null)
            {
                return resourceAssembly.GetManifestResourceStream(ressourceName);
            }
            else
            {
                // Names that match no resource fall back to normal URL resolution, for example
                // from disk or the web.
                return base.GetEntity(absoluteUri, role, ofObjectToReturn);
            }
        }

        private String GetRessourceName(String localname)
        {
            if (ressourceAliases.ContainsKey(localname))
            {
                localname = ressourceAliases[localname];
            }

            // With a namespace set the match is exact; an alias is prefixed as well, so an alias
            // must not carry the namespace itself.
            if (ressourceNameSpace != null)
            {
                localname = ressourceNameSpace + '.' + localname;
                if (resourceAssembly.GetManifestResourceNames().Contains(localname))
                {
                    return localname;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Without a namespace the first manifest name equal to the local name, or ending in
                // '.' followed by the local name, wins; order follows the assembly's resource
                // list.
                foreach (String name in resourceAssembly.GetManifestResourceNames())
                {
                    if(name == localname || name.EndsWith("." + localname))
                    {
                        return name;
                    }
                }
            }
            return null;
        }
    }
}
