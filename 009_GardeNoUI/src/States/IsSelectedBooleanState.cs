/*
 * Boolean state that is true while a given TabItem is selected. It subscribes to
 * IsSelectedProperty through the base class and re-reads IsSelected on every change.
 */
namespace GardeNo.UI.States {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using GardeNo.Utilities;


    public class IsSelectedBooleanState : AbstractDependencyPropertyBooleanState {
        /// ---------------------------------------------------------------------
        private TabItem _control;
        /// ---------------------------------------------------------------------
        private Visibility _visibility;


        /// ---------------------------------------------------------------------
        public IsSelectedBooleanState(TabItem control) {
            ArgumentChecker.CheckNotNull(control, "control");
            // Control must be assigned before registering, because the registration calls the
            // handler immediately and the handler reads Control.IsSelected.
            Control = control;
            RegisterForDependencyProperty(control, TabItem.IsSelectedProperty, delegate(object d, EventArgs e) {
                SetValue( Control.IsSelected );
            });
        }


        /// ---------------------------------------------------------------------
        public TabItem Control {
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
