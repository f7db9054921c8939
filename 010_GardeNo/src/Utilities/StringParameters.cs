using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GardeNo.Utilities.Extensions;
using GardeNo.Utilities;

namespace GardeNo.Utilities
{
    /// <summary>
    /// Spezialisierter Nachrichten Container
    /// </summary>
    /// <remarks>
    /// Nachricht als parametrisierte Stringverbindung: Nachricht{Parameter:Wert,Parameter:Wert,Parameter:Wert}
    /// </remarks>
    public class StringParameters : IKeyValueAccessor, IEquatable<StringParameters>
    {
        private string m_message;

        private readonly Dictionary<string, string> _bag = new Dictionary<string, string>();
        private VariableResolveDelegate[] _variableResolvers = new VariableResolveDelegate[] { };

        /// <summary>
        /// Create empty container
        /// </summary>
        public StringParameters() { }

        /// <summary>
        /// Create container
        /// </summary>
        /// <param name="message">required message</param>
        public StringParameters(string message)
        {
            ArgumentChecker.CheckNotNull(message, "message");
            this.m_message = message;
        }

        /// <summary>
        /// General message indexer to access inner message
        /// </summary>
        /// <param name="variableName">required message via index name</param>
        /// <returns>required message</returns>
        public string this[string variableName]
        {
            get
            {
                ArgumentChecker.CheckNotNull(variableName, "variableName");
                lock (_bag)
                {
                    return _bag.ContainsKey(variableName) ? _bag[variableName] : null;
                }
            }
            set
            {
                ArgumentChecker.CheckNotNull(variableName, "variableName");
                lock (_bag)
                {
                    if (value == null)
                    {
                        _bag.Remove(variableName);
                    }
                    else
                    {
                        if (_bag.ContainsKey(variableName))
                        {
                            _bag[variableName] = value;
                        }
                        else
                        {
                            _bag.Add(variableName, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Message value
        /// </summary>
        public string Message
        {
            get { return m_message; }
            set { m_message = value; }
        }

        /// <summary>
        /// Number of arguments
        /// </summary>
        public int Count
        {
            get { return _bag.Count; }
        }

        /// <summary>
        /// Clear argument list
        /// </summary>
        public void ClearVariables()
        {
            _bag.Clear();
        }

        /// <summary>
        /// Variable resolving delegate; 
        /// </summary>
        /// <param name="variableName">is the required variable</param>
        /// <param name="variableValue">is the current value of the variable</param>
        /// <param name="stringParameters">is the container asking for the value</param>
        /// <returns></returns>
        public delegate object VariableResolveDelegate(
            string variableName,
            string variableValue,
            StringParameters stringParameters);

        /// <summary>
        /// Variable resolving delegate for single variable; 
        /// </summary>
        /// <param name="variableValue">is the current value of the variable</param>
        /// <param name="stringParameters">is the container asking for the value</param>
        /// <returns></returns>
        public delegate object SingleVariableResolveDelegate(
            string variableValue,
            StringParameters stringParameters);

        /// <summary>
        /// Variable resolvers
        /// </summary>
        public event VariableResolveDelegate Resolvers
        {
            add
            {
                _variableResolvers = _variableResolvers.Add(value, -1);
            }
            remove
            {
                _variableResolvers = _variableResolvers.Remove(value);
            }
        }

        /// <summary>
        /// Add a singe variable to resolve
        /// </summary>
        /// <param name="variableName">is the name of the variable to resolve</param>
        /// <param name="resolver">is the single variable resolver</param>
        public void AddVariableResolver(string variableName, SingleVariableResolveDelegate resolver)
        {
            ArgumentChecker.CheckNotNull(variableName, "variableName");
            Resolvers += (name, value, sp) =>
                name.Equals(variableName) ? resolver(value, sp) : value;
        }

        /// <summary>
        /// Generate StringParamters from parameter string
        /// <seealso cref="ToParameterString"/>
        /// </summary>
        /// <param name="source">with format: Message{Param1:Value1,Param2:Value2,...}</param>
        public static StringParameters FromParameterString(string source)
        {
            var sp = new StringParameters();
            sp.ReadFromParameterString(source);
            return sp;
        }

        /// <summary>
        /// Check if source has parameter format (mutiple variables in braces)
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static bool IsParameterString(string source)
        {
            ArgumentChecker.CheckNotNull(source, "source");

            int ix;
            ix = source.IndexOf(ComSettings.StringParameterPara1, StringComparison.InvariantCultureIgnoreCase);
            ix = source.EndsWith(ComSettings.StringParameterPara2) ? ix : -1;

            return ix >= 0;
        }

        /// <summary>
        /// Parse message and parameters for ParameterMessage Format
        /// </summary>
        /// <param name="source">Format: Message{Param1:Value1,Param2:Value2,...}</param>
        public void ReadFromParameterString(string source)
        {
            ArgumentChecker.CheckNotNull(source, "source");
            int ix;
            ix = source.IndexOf(ComSettings.StringParameterPara1, StringComparison.InvariantCultureIgnoreCase);
            ix = source.EndsWith(ComSettings.StringParameterPara2) ? ix : -1;

            if (ix <= 0)
            {
                m_message = source;
            }
            else
            {
                m_message = source.Substring(0, ix);
                var sources = source.Substring(ix + 2, source.Length - ix - 3).SplitSegmentsOutsideBraces(",");
                int defaultparameter = 0;
                lock (_bag)
                {
                    foreach (var s in sources)
                    {
                        ix = s.IndexOf('=');
                        if (ix < 0)
                        {
                            this[defaultparameter.ToString()] = s.Trim();
                        }
                        else
                        {
                            this[s.Substring(0, ix)] =
                                s.Substring(ix + 1).Trim().UnquoteString('"', '\\');
                        }
                        defaultparameter++;
                    }
                }
            }
        }

        /// <summary>
        /// Make parameter string from parameters
        /// <seealso cref="FromParameterString"/>
        /// </summary>
        /// <returns></returns>
        public string ToParameterString()
        {
            StringBuilder sb = new StringBuilder();

            lock (_bag)
            {
                sb.Append(m_message);
                sb.Append(ComSettings.StringParameterPara1);
                foreach (var skey in _bag.Keys)
                {
                    sb.Append(skey);
                    sb.Append('=');
                    sb.Append(this[skey].QuoteString('"', '\\'));
                    sb.Append(',');
                }
            }

            if (sb[sb.Length - 1] == ',')
            {
                sb.Length = sb.Length - 1;
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Format text with this object as replace parameter
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public string Format(string message)
        {
            ArgumentChecker.CheckNotNull(message, "message");

            TextVariableReplacer v =
                TextVariableReplacer.FromText(
                message,
                null,
                ComSettings.StringParameterPara1,
                ComSettings.StringParameterPara2, "=", ",");
            v.RegisterKeyValueAccessor(this);
            v.IgnoreErrors = true;
            v.FallBackFunctionName = "kill";

            return v.ReplacedText;
        }


        /// <summary>
        /// Variable resolving
        /// </summary>
        /// <param name="variableName">is the name of the variable</param>
        /// <param name="variableValue">is the current value of the variable, this is the default value if resolver not resolves</param>
        /// <returns>object with variable else null</returns>
        protected object ResolveVariable(string variableName, string variableValue)
        {
            if (_variableResolvers != null)
            {
                foreach (var resolver in _variableResolvers)
                {
                    var value = resolver(variableName, variableValue, this);
                    if (value != null && !value.Equals(variableValue))
                    {
                        return value;
                    }
                }
            }
            return variableValue;
        }

        public bool Equals(StringParameters other)
        {
            var oStringParameters = other as StringParameters; ;
            if (oStringParameters == null) return false;
            if (ReferenceEquals(this, oStringParameters))
            {
                return true;
            }

            return
                string.Equals(m_message, oStringParameters.m_message) &&
                Count == oStringParameters.Count &&
                _bag.Keys.All(k => Equals(this[k], oStringParameters[k]));
        }

        public override string ToString()
        {
            return this.GetType().Name + "_" + ToParameterString() + "_";
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((StringParameters)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((m_message != null ? m_message.GetHashCode() : 0) * 397) ^ Count;
            }
        }

        public bool ContainsKey(string key)
        {
            ArgumentChecker.CheckNotNull(key, "key");
            return GetValue(key) != null;
        }

        public object GetValue(string key)
        {
            ArgumentChecker.CheckNotNull(key, "key");
            return ResolveVariable(key, this[key]);
        }
    }
}
