using System;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text;

namespace GardeNo.Utilities
{
    /// <summary>Class for resolving string resources for objects.
    /// Resolving method shall be used dependent on type.</summary>
    /// <remarks>By convention, messages explaining a thrown condition shall be named by type name, 
    /// while messages informing a caller about unusual conditions shall contain a prefix.
    /// Values of enumeration types are resolved specifically.</remarks>
    public class ObjectLocalizer : IKeyValueAccessor
    {
        private readonly ResourceManager[] resourceManagers;
        private readonly CultureInfo cultureInfo;

        /// <summary>Creates a new instance.</summary>
        /// <param name="cultureInfo">Default culture info to use.</param>
        /// <param name="resourceManagers">Resource managers to use for resolving.</param>
        public ObjectLocalizer(CultureInfo cultureInfo, params ResourceManager[] resourceManagers)
        {
            // The managers are queried in array order and the first non-null string wins.
            this.resourceManagers = resourceManagers;
            this.cultureInfo = cultureInfo;
        }

        /// <summary>Creates a new instance using the current thread culture for language.</summary>
        /// <param name="resourceManagers">Resource managers to use for resolving.</param>
        public ObjectLocalizer(params ResourceManager[] resourceManagers)
            : this((CultureInfo)null, resourceManagers)
        {
        }

        /// <summary>Gets the culture info.</summary>
        public CultureInfo CultureInfo
        {
            get { return this.cultureInfo; }
        }

        /// <summary>Creates a copy of this instance using a new culture info.</summary>
        /// <param name="cultureInfo">Culture info to use.</param>
        /// <returns>Copy of this instance using a new culture info.</returns>
        public ObjectLocalizer Copy(CultureInfo cultureInfo)
        {
            ArgumentChecker.CheckNotNull(cultureInfo, "cultureInfo");
            return new ObjectLocalizer(cultureInfo, this.resourceManagers);
        }

        /// <summary>Gets a local string from an object.</summary>
        /// <param name="value">Object to use for resource.</param>
        /// <param name="postfix">Optional postfix to add behind the given (type or enumeration) name.</param>
        /// <param name="fallbackMessage">Object to use if resource did not contain a matching value.</param>
        /// <returns>String resource value</returns>
        public String LocalizeObject(Object value, String postfix = null, String fallbackMessage = null)
        {
            String localName = GetLocalNameOfObject(value, postfix);
            return FormatMessage(localName ?? fallbackMessage ?? (value == null ? null : value.ToString()), value);
        }

        /// <summary>Gets the local name of a given Objects.</summary>
        /// <param name="value">Object to use for the name.</param>
        /// <param name="postfix">Optional postfix to add behind the given (type or enumeration) name.</param>
        /// <returns>Localized name of the given object or null.</returns>
        private String GetLocalNameOfObject(Object value, String postfix)
        {
            // A null value yields null, so LocalizeObject falls back to fallbackMessage and then
            // to "null".
            if (value == null)
            {
                return null;
            }
            if (postfix == null)
            {
                postfix = String.Empty;
            }
            Type type = value.GetType();
            String resourceKey;
            if (type.IsEnum)
            {
                // Enum keys are TypeName+postfix.MemberName, for example "Color.Red" with no
                // postfix; GetResourceValue turns the dot into "_".
                resourceKey = type.Name + postfix + '.' + Enum.GetName(type, value);
            }
            else if (typeof(ICodedException).IsAssignableFrom(type))
            {
                // Coded exceptions are looked up by their Id and ignore the postfix.
                resourceKey = ((ICodedException)value).Id;
            }
            else
            {
                resourceKey = value.ToString() + postfix;
            }
            
            // If the specific key is missing, the type name plus postfix is tried; if that is
            // missing too, null is returned and the caller uses the fallback or the raw ToString text.
            if(GetResourceValue(resourceKey, cultureInfo) == null)
            {
                resourceKey = type.Name + postfix;
                if (GetResourceValue(resourceKey, cultureInfo) == null)
                {
                    return null;
                }
            }
            Object objValue = GetResourceValue(resourceKey, cultureInfo);
            if (objValue != null)
            {
                return objValue.ToString();
            }
            else
            {
                return null;
            }
        }

        /// <summary>Creates a formatted Message from a template message and an object providing the variables.</summary>
        /// <param name="message">Template message</param>
        /// <param name="target">Object providing values for variables of template message.</param>
        /// <returns>Formatted message</returns>
        public String FormatMessage(String message, Object target)
        {
            if (message == null)
            {
                return "null";
            }
            // Placeholders have the form {$name} with arguments in parentheses; unknown ones are
            // left alone because errors are ignored.
            TextVariableReplacer replacer = TextVariableReplacer.FromText(
                message, target, "{$", "}", "(", ")");
            replacer.RegisterKeyValueAccessor(this);
            replacer.IgnoreErrors = true;
            replacer.FallBackFunctionName = "FormatMessage";
            // The target is registered after this localizer, so both serve as sources of variable
            // values.
            if (target is IKeyValueAccessor)
            {
                replacer.RegisterKeyValueAccessor((IKeyValueAccessor)target);
            }
            return replacer.ReplacedText;
        }

        /// <summary>Gets a resource value.</summary>
        /// <param name="resourceKey">Key of resource.</param>
        /// <param name="cultureInfo">Culture info for resource.</param>
        /// <returns>Resource value</returns>
        public String GetResourceValue(String resourceKey, CultureInfo cultureInfo = null)
        {
            ArgumentChecker.CheckNotNull(resourceKey, "resourceKey");
            if (cultureInfo == null)
            {
                cultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
            }

            // Dots and pluses are not allowed in keys, since
            // this collides with namespaces
            resourceKey = resourceKey.Replace('.', '_');
            resourceKey = resourceKey.Replace('+', '_');

            foreach (ResourceManager rm in this.resourceManagers)
            {
                try
                {
                    String result = rm.GetString(resourceKey, cultureInfo);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        bool IKeyValueAccessor.ContainsKey(string key)
        {
            return this.GetResourceValue(key, this.cultureInfo) != null;
        }

        object IKeyValueAccessor.GetValue(string key)
        {
            return this.GetResourceValue(key, this.cultureInfo);
        }
    }
}
