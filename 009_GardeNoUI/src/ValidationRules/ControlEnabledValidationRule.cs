/*
 * Keeps a validation rule's IsEnabled in step with the IsEnabled state of the control it watches.
 * When the watched control is swapped, the handler moves from the old control to the new one and
 * the current state is copied at once.
 */
namespace GardeNo.UI.ValidationRules
{
    using System.Windows;
    using System.Windows.Controls;

    public abstract class ControlEnabledValidationRule : ControlValidationRule
    {
        public ControlEnabledValidationRule()
        { }

        public ControlEnabledValidationRule(Control control)
            : base(control)
        { }

        public ControlEnabledValidationRule(Control control, DependencyProperty dependencyProperty)
            : base(control, dependencyProperty)
        { }

        protected override void OnControlChanged(Control oldControl, Control newControl)
        {
            if (oldControl != null)
            {
                // Unhooking keeps a replaced control from still toggling this rule.
                oldControl.IsEnabledChanged -= ControlIsEnabledChanged;
            }

            if (newControl != null)
            {
                newControl.IsEnabledChanged += ControlIsEnabledChanged;
                // The event only reports later changes, so the present state is copied here.
                IsEnabled = Control.IsEnabled;
            }
        }

        protected void ControlIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            IsEnabled = (bool)e.NewValue;
        }
    }
}
