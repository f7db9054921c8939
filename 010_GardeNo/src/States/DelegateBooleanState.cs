/*
 * Boolean state that mirrors another boolean state. Setting Source unsubscribes from the old
 * source, subscribes to the new one and copies its value at once. After that, StateChanged from
 * the source copies each new value, and each read of Value also pulls the source's current value.
 * Without a source, the value falls back to defaultValue.
 */
using System;
using GardeNo.Utilities;

namespace GardeNo.States
{
    public class DelegateBooleanState : AbstractBooleanState
    {
        #region Fields

        private IBooleanState source;
        private Boolean       defaultValue;

        #endregion

        #region Implementation of AbstractState properies

        protected override void PreValueAccess(bool currentState, bool checkActual)
        {
            // The source reference is read under the lock and queried outside it, so the source's
            // own GetValue, with checkActual passed through, is not called while this lock is
            // held.
            IBooleanState source;

            lock (this)
            {
                source = this.source;
            }

            if (source != null) SetValue(source.GetValue(checkActual));
        }

        #endregion


        #region Constructors and Destructors

        public DelegateBooleanState()
            : this(null, false)
        { }

        public DelegateBooleanState(IBooleanState source = null, Boolean defaultValue = false)
            : base(null, defaultValue)
        {
            this.defaultValue = defaultValue;

            this.Source = source;
        }

        public DelegateBooleanState(string name, IBooleanState source = null, Boolean defaultValue = false)
            : base(name, defaultValue)
        {
            // Runs after the base constructor, so a null name throws here instead of being
            // replaced by a generated one.
            ArgumentChecker.CheckNotNull(name, "name");

            this.defaultValue = defaultValue;

            this.Source = source;
        }

        #endregion

        public override void Dispose()
        {
            // Clearing Source unsubscribes from it and resets the value to defaultValue. That
            // reset can raise one last StateChanged before the base clears all listeners.
            this.Source = null;

            base.Dispose();
        }

        #region Properties

        public IBooleanState Source
        {
            get {
                lock (this)
                {
                    return this.source;
                }
            }
            set {
                // The getter and PreValueAccess lock the same object, so they wait until the swap
                // and the initial SetValue are done.
                lock (this)
                {
                    if (this.source != null) this.source.StateChanged -= Source_StateChanged;

                    this.source = value;

                    if (this.source != null)
                    {
                        this.source.StateChanged += Source_StateChanged;

                        SetValue(this.source.Value);
                    }
                    else
                    {
                        SetValue(this.defaultValue);
                    }
                }
            }
        }

        #endregion

        private void Source_StateChanged(IBooleanState state)
        {
            SetValue(state.Value);
        }
    }
}
