/*
 * Boolean state that is true while a TextBox holds no visible text. It recomputes its value on
 * each TextChanged event and unsubscribes from that event in its finalizer.
 */
namespace GardeNo.UI.States {
    using System.Windows.Controls;
    using GardeNo.Utilities;
    using GardeNo.States;


    public class TextBoxEmptyBooleanState : AbstractBooleanState {
        /// ---------------------------------------------------------------------
        private TextBox textBox;


        /// ---------------------------------------------------------------------
        public TextBoxEmptyBooleanState(TextBox textBox) {
            ArgumentChecker.CheckNotNull(textBox, "textBox");
            TextBox = textBox;
            // The event subscription gives the text box a strong reference to this state, so the
            // state lives at least as long as the text box.
            textBox.TextChanged += textBox_TextChanged;
            // Sets the initial value from the text already present. The null arguments are fine
            // because the handler ignores them.
            textBox_TextChanged(null, null);
        }

        /// ---------------------------------------------------------------------
        ~TextBoxEmptyBooleanState() {
            TextBox.TextChanged -= textBox_TextChanged;
        }


        /// ---------------------------------------------------------------------
        private void textBox_TextChanged(object d, TextChangedEventArgs e) {
            // Whitespace-only text counts as empty, so "   " gives true and " a " gives false.
            SetValue(string.IsNullOrWhiteSpace(TextBox.Text));
        }


        /// ---------------------------------------------------------------------
        public TextBox TextBox {
            get {
                return textBox;
            }
            private set {
                textBox = value;
            }
        }
    }
}
