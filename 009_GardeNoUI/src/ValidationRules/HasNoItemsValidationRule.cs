/*
 * Reports an ItemsControl as invalid while it has no items, attaching the error to its ItemsSource
 * binding so WPF shows it on the control. Validate runs the rule and then either clears or sets
 * that binding's error.
 */
namespace GardeNo.UI.ValidationRules
{
    using System.Globalization;
    using System.Threading;
    using System.Windows.Controls;

    using GardeNo.UI.Resources;

    public class HasNoItemsValidationRule : ControlEnabledValidationRule
    {
        public HasNoItemsValidationRule(ItemsControl control) : base(control)
        { }

        public ItemsControl ItemsControl
        {
            get
            {
                return (ItemsControl)Control;
            }
        }

        public void Validate()
        {
            // The value is null because the check reads the control directly rather than a bound
            // value.
            var validationResult = Validate(null, Thread.CurrentThread.CurrentUICulture);
            var bindingExpression = ItemsControl.GetBindingExpression(ItemsControl.ItemsSourceProperty);

            if (validationResult == ValidationResult.ValidResult)
            {
                Validation.ClearInvalid(bindingExpression);
                return;
            }

            // The error is attached by hand with this rule as its source, since no binding update
            // produced it.
            Validation.MarkInvalid(bindingExpression, new ValidationError(this, bindingExpression, validationResult.ErrorContent, null));
        }

        protected override ValidationResult ValidateIfEnabled(object value, CultureInfo cultureInfo)
        {
            // HasItems is read live, so an emptied or refilled collection changes the result on
            // the next call.
            if (ItemsControl.HasItems)
            {
                return ValidationResult.ValidResult;
            }

            return new ValidationResult(false, ValidationMessageResources.HasNoItemsValidationRule_Empty);
        }
    }
}
