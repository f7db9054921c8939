/*
 * Combines boolean states into one that is true only while every part is true; the counting and
 * listening are inherited, and this type supplies only the rule.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.States
{
    public class ANDBooleanState : AbstractCombinedBooleanState<IBooleanState>
    {
        public ANDBooleanState( params IBooleanState[] states ) : base( states ) { }
        public ANDBooleanState( String name, params IBooleanState[] states ) : base( name, states ) { ArgumentChecker.CheckNotNull( name, "name" ); }

        public static ANDBooleanState Create( params IBooleanState[] states ) { return new ANDBooleanState( states ); }
		public static ANDBooleanState Create( String name, params IBooleanState[] states ) { return new ANDBooleanState( name, states ); }

        /// <summary>
        /// With no parts, 0 equals 0, so an empty AND is true.
        /// </summary>
        protected override Boolean CalculateValue( Int32 totalCount, Int32 enableCount ) { return enableCount == totalCount; } // all states must be true
    }
}
