/*
 * Negation of a conditional boolean state that also pulls its value. Besides reacting to the
 * source's StateChanged through its base, it re-reads the source on each access of Value through
 * PreValueAccess. It reports the source's Reason unless its own reason is set.
 */
namespace GardeNo.States
{
    public class NOTConditionalBooleanState : NOTBooleanState, IConditionalBooleanState
    {
        #region Constructor

        public NOTConditionalBooleanState(IConditionalBooleanState state)
            : base(state)
        {
        }

        public NOTConditionalBooleanState(string name, IBooleanState state)
            : base(name, state)
        { }

        /// <summary>
        /// Hides the base Create, so a conditional source yields this conditional type.
        /// </summary>
        public static new NOTConditionalBooleanState Create(IConditionalBooleanState state)
        {
            return new NOTConditionalBooleanState(state);
        }

        public static NOTConditionalBooleanState Create(string name, IConditionalBooleanState state)
        {
            return new NOTConditionalBooleanState(name, state);
        }

        #endregion
        #region Public properties

        public new IConditionalBooleanState Source
        {
            // Null for the name constructor if the given state is not conditional.
            get { return base.Source as IConditionalBooleanState; }
        }

        #endregion

        #region Private methods

        #region Implementation of IConditionalBooleanState

        public void Check()
        {
            Check(false);
        }

        private void Check(bool checkActual)
        {
            // checkActual is passed to the source, so a read with checkActual true also asks the
            // source to refresh before negating.
            if (Source != null) SetValue(!Source.GetValue(checkActual));
        }
        
        protected override void PreValueAccess(bool currentState, bool checkActual)
        {
            Check(checkActual);
        }

        private string reason;
        public string Reason
        {
            // An explicitly set reason takes priority; otherwise the source's reason is reported.
            get { return reason != null ? reason : Source.Reason; }
            set { reason = value;                      }
        }

        #endregion
        
        #endregion
    }
}
