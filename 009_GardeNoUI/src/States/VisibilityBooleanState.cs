/*
 * Boolean state that is true while a control's Visibility equals one chosen value. It follows
 * UIElement.VisibilityProperty through the base class and compares on every change.
 */
namespace GardeNo.UI.States {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using GardeNo.Utilities;


    public class VisibilityBooleanState : AbstractDependencyPropertyBooleanState {
        /// ---------------------------------------------------------------------
        private Control _control;
        /// ---------------------------------------------------------------------
        private Visibility _visibility;


        /// ---------------------------------------------------------------------
        public VisibilityBooleanState(Control control, Visibility visibility) {
            ArgumentChecker.CheckNotNull(control, "control");
            Control    = control;
            // Both Control and the target Visibility must be set before registering, because the
            // handler runs immediately and compares the two.
            Visibility = visibility;
            RegisterForDependencyProperty(control, UIElement.VisibilityProperty, delegate(object d, EventArgs e) {
                // Tests exact equality, so with a target of Visible both Hidden and Collapsed give
                // false, and with a target of Collapsed a Hidden control also gives false.
                SetValue( Control.Visibility == Visibility );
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
        /// ---------------------------------------------------------------------
        public Visibility Visibility {
            get {
                return _visibility;
            }
            private set {
                _visibility = value;
            }
        }
    }
}
