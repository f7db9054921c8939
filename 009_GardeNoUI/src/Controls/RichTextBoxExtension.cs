/*
 * Attached two-way Text property that mirrors the plain text of a RichTextBox document. Setting
 * the property replaces the whole document with that text, and edits in the box are written back
 * to the property. A shared change lock, checked and entered per box, keeps each direction from
 * re-triggering the other.
 */
using GardeNo.UI.Utilities;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace GardeNo.UI.Controls
{
	/// <summary>
	/// Creates a bindable text property for the RichTextBox. Otherwise it is not possible
	/// to bind to the 'Text' property of the RichTextBox.
	/// </summary>
	public static class RichTextBoxExtension
	{
		private static readonly ChangeLock mChangeLock = new ChangeLock();

		public static readonly DependencyProperty TextProperty =
			DependencyProperty.RegisterAttached("Text", typeof(string), typeof(RichTextBoxExtension),
				new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextPropertyChanged));

		private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			RichTextBox textBox = (RichTextBox)d;
			// The TextChanged hook is attached here, so a box pushes edits back only after its
			// Text property has been set at least once. Removing the handler before adding it
			// keeps exactly one subscription.
			if (textBox != null && !mChangeLock.IsAcquired(textBox))
			{
				using (mChangeLock.Enter(textBox))
				{
					textBox.TextChanged -= TextBoxTextChanged;
					var newValue = e.NewValue as string;
					// Assigning plain text to the whole range drops any existing formatting.
					new TextRange(textBox.Document.ContentStart, textBox.Document.ContentEnd).Text = newValue == null ? string.Empty : newValue;
					textBox.TextChanged += TextBoxTextChanged;
				}
			}
		}

		private static void TextBoxTextChanged(object d, RoutedEventArgs e)
		{
			RichTextBox textBox = (RichTextBox)d;
			if (textBox.Document != null && !mChangeLock.IsAcquired(textBox))
			{
				// SetText runs inside the lock, so the OnTextPropertyChanged it triggers does not
				// rewrite the document.
				using (mChangeLock.Enter(textBox))
				{
					// 'Text' Property was set in Extension Method below.
					SetText(textBox, new TextRange(textBox.Document.ContentStart, textBox.Document.ContentEnd).Text);
				}
			}
		}

		public static string GetText(DependencyObject dp)
		{
			return dp.GetValue(TextProperty) as string;
		}

		public static string GetText(this RichTextBox box)
		{
			return box.GetValue(TextProperty) as string;
		}

		public static void SetText(DependencyObject dp, string value)
		{
			dp.SetValue(TextProperty, value);
		}

		public static void SetText(this RichTextBox box, string value)
		{
			box.SetValue(TextProperty, value);
		}
	}
}
