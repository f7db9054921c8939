/*
 * Boolean state that is true while a control has no WPF validation errors. It follows the attached
 * Validation.HasError property through the base class.
 */
namespace GardeNo.UI.States {
    using System.Windows;
    using System.Windows.Controls;
    using GardeNo.Utilities;


    public class IsValidBooleanState : AbstractDependencyPropertyBooleanState {
        /// ---------------------------------------------------------------------
        private Control _control;


        /// ---------------------------------------------------------------------
        public IsValidBooleanState(Control control) {
            ArgumentChecker.CheckNotNull(control, "control");
            // Control is set first because the registration runs the handler at once, and the
            // handler reads it.
            Control = control;
            RegisterForDependencyProperty(control, Validation.HasErrorProperty, delegate(object d, System.EventArgs e) {
                // Inverts HasError, so a control with no validation errors gives true and one with
                // any error gives false.
                SetValue(! Validation.GetHasError(Control));
            });
        }


        /// ---------------------------------------------------------------------
        public Control Control {
            get {
                return _control;
            }
            private set {
                _control = value;
            }
        }
    }
}
