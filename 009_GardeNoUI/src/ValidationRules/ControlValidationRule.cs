namespace GardeNo.UI.ValidationRules
{
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>
    /// A validation rule that belongs to a control. Given a dependency property, it adds itself to the binding of
    /// that property, so the control shows its errors. While IsEnabled is false every value is valid.
    /// </summary>
    public abstract class ControlValidationRule : ValidationRule
    {
        private Control _control;

        protected ControlValidationRule()
        {
            IsEnabled = true;
        }

        protected ControlValidationRule(Control control) : this()
        {
            Control = control;
        }

        protected ControlValidationRule(Control control, DependencyProperty dependencyProperty) : this(control)
        {
            Binding binding = BindingOperations.GetBinding(control, dependencyProperty);
            if (binding != null)
            {
                // Also checked when the model sets the value, not only when the user edits it.
                ValidatesOnTargetUpdated = true;
                binding.ValidationRules.Add(this);
            }
        }

        public Control Control
        {
            get { return _control; }
            set
            {
                Control old = _control;
                _control = value;
                OnControlChanged(old, value);
            }
        }

        public bool IsEnabled { get; set; }

        /// <summary>Called when Control is set, with the control before and after.</summary>
        protected virtual void OnControlChanged(Control oldControl, Control newControl)
        { }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            return IsEnabled ? ValidateIfEnabled(value, cultureInfo) : ValidationResult.ValidResult;
        }

        protected abstract ValidationResult ValidateIfEnabled(object value, CultureInfo cultureInfo);
    }
}
