namespace GardeNo.Utilities
{
    /// <summary> 
    /// Represents an result value along with the parameters that were passed along 
    /// to retrieve the value.
    /// </summary> 
    /// <typeparam name="TV"> 
    /// Type of the result value. 
    /// </typeparam> 
    /// <typeparam name="TP"> 
    /// Type of the parameters. 
    /// </typeparam> 
    /// <remarks>
    /// This type supports the .NET Framework infrastructure and is not intended to be used directly from your code. 
    /// </remarks> 
    public sealed class ParameterValue<TV, TP>
    {
        private TV value;
        private TP parameter;

        /// <summary> 
        /// Initializes a new instance of the <see cref="ParameterValue&lt;TV, TP&gt;"/> class. 
        /// </summary> 
        /// <param name="value">
        /// Result value. 
        /// </param>
        /// <param name="parameter">
        /// Parameter.
        /// </param>
        public ParameterValue(TV value, TP parameter)
        {
            this.Value = value;
            this.Parameter = parameter;
        }

        /// <summary> 
        /// Gets the result value. 
        /// </summary> 
        public TV Value
        {
            get
            {
                return this.value;
            }
            private set
            {
                this.value = value;
            }
        }

        /// <summary> 
        /// Gets the parameter values. 
        /// </summary> 
        public TP Parameter
        {
            get
            {
                return this.parameter;
            }
            private set
            {
                this.parameter = value;
            }
        }
    }
}
