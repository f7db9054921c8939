/*
 * Conditional form of the AND combination: it is true only while every conditional part is true.
 * It is recomputed from the parts on each value access. It can give a reason, taken either from an
 * explicit setting or from one of its parts.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.States
{
	public class ANDConditionalBooleanState : AbstractCombinedBooleanState<IConditionalBooleanState>, IConditionalContainerBooleanState
	{
	    private String __reason = null; // bleibt null, wenn keine Begruendung explizit gesetzt wird.
        public ANDConditionalBooleanState( params IConditionalBooleanState[] states ) : base( states ) { }
        public ANDConditionalBooleanState( String name, params IConditionalBooleanState[] states ) : base( name, states ) { ArgumentChecker.CheckNotNull( name, "name" ); }
		
		public static ANDConditionalBooleanState Create( params IConditionalBooleanState[] states ) { return new ANDConditionalBooleanState( states ); }
		public static ANDConditionalBooleanState Create( String name, params IConditionalBooleanState[] states ) { return new ANDConditionalBooleanState( name, states ); }
		
		protected override Boolean CalculateValue( Int32 totalCount, Int32 enableCount ) { return enableCount == totalCount; } // all states must be true
				
		/// <summary>
		/// Recomputes before each value access, passing checkActual through to every part's
		/// GetValue.
		/// </summary>
		protected override void PreValueAccess( Boolean currentState, Boolean checkActual ) { Check( checkActual ); }

	    public String Reason
	    {
	        get
	        {
	            // An explicitly set reason wins. Otherwise the Reason of the first part whose
	            // Value equals the AND's value is returned: a false part, which makes the AND
	            // false, or else the first true part; null if there is none.
	            if ( __reason == null )
	            {
	                Boolean value = Value;
	                for ( Int32 i = 0; i < Count; i++ )
	                    if ( this[i].Value == value )
	                        return this[i].Reason;
	            }
	            return __reason;
	        }
	        set
	        {
	            __reason = value;
	        }
	    }
	}
}
