/*
 * Rejects text that is null, empty or only whitespace when AllowEmpty is false. A value that is
 * not a string counts as empty here.
 */
namespace GardeNo.UI.ValidationRules
{
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;

    using GardeNo.UI.Resources;

    /// <summary>
    /// Checks a text input; empty text is an error unless AllowEmpty. The message names the control.
    /// </summary>
    public class StringValidationRule : ControlEnabledValidationRule
    {
        public StringValidationRule(Control control, DependencyProperty dependencyProperty)
            : base(control, dependencyProperty)
        {
            AllowEmpty = true;
        }

        public bool AllowEmpty { get; set; }

        protected override ValidationResult ValidateIfEnabled(object value, CultureInfo cultureInfo)
        {
            if (!AllowEmpty && string.IsNullOrWhiteSpace(value as string))
            {
                // The message is formatted with the control's name, or with null when no control
                // is set.
                return new ValidationResult(false, string.Format(cultureInfo, ValidationMessageResources.StringValidationRule_Empty, Control?.Name));
            }
            return ValidationResult.ValidResult;
        }
    }
}
