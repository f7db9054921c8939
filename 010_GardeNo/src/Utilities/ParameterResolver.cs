using GardeNo.Utilities.Extensions;
using System;

namespace GardeNo.Utilities
{
    /// <summary>
    /// Allows to resolve a parameter that was defined along with a variable or function
    /// </summary>
    public class ParameterResolver
    {
        /// <summary>
        /// Holds an unresolved parameter text; the actual value is computed only on request,
        /// through the replacer that created it.
        /// </summary>
        private readonly TextVariableReplacer textReplacer;
        private readonly string parameterString;
        private readonly StringVariable currentElement;
        private readonly IStringReplacementController controller;

        internal ParameterResolver(TextVariableReplacer textReplacer, string parameterString,
            StringVariable currentElement, IStringReplacementController controller)
        {
            ArgumentChecker.CheckNotNull(textReplacer, "textReplacer");
            ArgumentChecker.CheckNotNull(parameterString, "parameterString");

            this.textReplacer = textReplacer;
            this.parameterString = parameterString;
            this.currentElement = currentElement;
            this.controller = controller;
        }

        /// <summary>
        /// Gets the resolved the total parameter string
        /// </summary>
        public String ParameterAsString
        {
            get { return this.parameterString; }
        }

        /// <summary>
        /// Gets the resolved parameter value
        /// </summary>
        /// <remarks>The parameters might contain arithmetic expression, variables etc.
        /// This method will resolve the parameter and return the actual parameter value.</remarks>
        public Object ResolveParmeter()
        {
            // Resolution runs again on every call; nothing is cached.
            return this.textReplacer.EvaluateExpression(this.parameterString, this.currentElement, this.controller, true);
        }
    }
}
