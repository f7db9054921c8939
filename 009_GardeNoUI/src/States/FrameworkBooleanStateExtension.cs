/*
 * Binds WPF element properties and command can-execute checks to an IBooleanState. Every binding
 * reads the state's Value property one way, optionally through a value converter, so changes in
 * the state flow to the element and never back.
 */
namespace GardeNo.UI.States {
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Controls;
    using GardeNo.States;


    public static class FrameworkBooleanStateExtension {
        /// ---------------------------------------------------------------------
        private static readonly BooleanToVisibilityConverter _booleanToVisibilityConverter = new BooleanToVisibilityConverter();


        /// ---------------------------------------------------------------------
        public static void BindEnabledToState(this FrameworkElement element, IBooleanState booleanState) {
            // IsEnabled is a bool, so the state's Value can be bound to it directly without a
            // converter.
            BindToState(element, UIElement.IsEnabledProperty, null, booleanState);
        }
        /// ---------------------------------------------------------------------
        public static void BindVisibilityToState(this FrameworkElement element, IBooleanState booleanState) {
            // The WPF BooleanToVisibilityConverter maps true to Visible and false to Collapsed, so
            // the element leaves the layout entirely while the state is false.
            BindToState(element, UIElement.VisibilityProperty, _booleanToVisibilityConverter, booleanState);
        }
        /// ---------------------------------------------------------------------
        public static void BindToState(this FrameworkElement element, DependencyProperty property, IBooleanState booleanState) {
            BindToState(element, property, null, booleanState);
        }
        /// ---------------------------------------------------------------------
        public static void BindToState(this FrameworkElement element, DependencyProperty property, IValueConverter converter, IBooleanState booleanState) {
            // Binds to the state object's "Value" property by name. The element only updates if
            // the state raises change notification for that property.
            Binding binding = new Binding("Value") {
                Source = booleanState, Mode = BindingMode.OneWay
            };
            if (converter != null) {
                binding.Converter = converter;
            }
            element.SetBinding(property, binding);
        }
        /// ---------------------------------------------------------------------
        public static void CanExecuteRoutedEventHandler(this IBooleanState state, object sender, CanExecuteRoutedEventArgs e) {
            // Usable as a CanExecute handler for a command binding, so the command is enabled
            // exactly while the state is true.
            e.CanExecute = state.Value;
        }
    }
}
