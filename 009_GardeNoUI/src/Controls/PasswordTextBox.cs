/*
 * Text box that displays one mask character per password character while keeping the real text in
 * Password. Each edit is replayed onto Password from the change list, and setting Password
 * rewrites Text as a run of PasswordChar. The selfupdate flag stops these two paths from
 * triggering each other.
 */
using System.Windows;
using System.Windows.Controls;
using System.Text;

namespace GardeNo.UI.Controls
{
	public class PasswordTextBox : TextBox
	{
		private bool selfupdate;

		public static readonly DependencyProperty PasswordProperty =
			DependencyProperty.Register("Password", typeof(string), typeof(PasswordTextBox),
				new UIPropertyMetadata(null, PasswordPropertyChanged));

		public static readonly DependencyProperty PasswordCharProperty =
			DependencyProperty.Register("PasswordChar", typeof(char), typeof(PasswordTextBox),
				new UIPropertyMetadata('●'));

		public PasswordTextBox()
		{
			TextChanged += new TextChangedEventHandler(PasswordTextBoxTextChanged);
		}

		private void PasswordTextBoxTextChanged(object sender, TextChangedEventArgs e)
		{
			if (selfupdate)
				return;

			selfupdate = true;

			// At this point Text still holds the freshly typed real characters, because masking
			// happens only when Password is set below. Example: with Password "abc" and Text
			// "●●●", typing x at offset 1 gives Text "●x●●", one change at offset 1 adding 1, and
			// Password "axbc".
			var text = Text ?? string.Empty;
			var tbpassword = Password ?? string.Empty;

			foreach (var change in e.Changes)
			{
				if (change.RemovedLength > 0)
				{
					tbpassword = tbpassword.Remove(change.Offset, change.RemovedLength);
				}
				if (change.AddedLength > 0)
				{
					var added = text.Substring(change.Offset, change.AddedLength);
					tbpassword = tbpassword.Insert(change.Offset, added);
				}
			}

			// Setting Password re-masks Text through PasswordPropertyChanged.
			Password = tbpassword;

			selfupdate = false;
		}

		public static void PasswordPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((PasswordTextBox)d).PasswordPropertyChanged((string)e.NewValue);
		}

		private void PasswordPropertyChanged(string newPassword)
		{
			string text;
			if (newPassword != null)
				text = Fill(PasswordChar, newPassword.Length);
			else
				text = string.Empty;

			selfupdate = true;

			// Replacing Text resets the caret and selection, so they are saved here and put back,
			// which keeps the caret after the character just typed.
			var caretIndex = CaretIndex;
			var selectionStart = SelectionStart;
			var selectionLength = SelectionLength;
			this.Text = text;
			CaretIndex = caretIndex;
			SelectionStart = selectionStart;
			SelectionLength = selectionLength;

			selfupdate = false;
		}

		private static string Fill(char chr, int len)
		{
			StringBuilder builder = new StringBuilder(len);
			for (int i = 0; i < len; ++i)
				builder.Append(chr);

			return builder.ToString();
		}

		public string Password
		{
			get { return (string)GetValue(PasswordProperty); }
			set { SetValue(PasswordProperty, value); }
		}

		public char PasswordChar
		{
			get { return (char)GetValue(PasswordCharProperty); }
			set { SetValue(PasswordCharProperty, value); }
		}
	}
}
