/*
 * User control that shows an information text in an inner flow document viewer, using a fixed
 * pattern tied to theme resource keys. Each new content string first has its variables replaced,
 * which turns the InfoIcon variable into a canvas image reference. FlowDocumentHelper then builds
 * the result into a document.
 */
using System.Windows;
using System.Windows.Controls;
using GardeNo.UI.Utilities;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.UI.Controls
{
	/// <summary>
	/// Interaction logic for InfoDescriptor.xaml
	/// </summary>
	public partial class InfoDescriptor : UserControl
	{
		/// <summary>
		/// In string.Format doubled braces give literal braces, so {{{0}}} yields a theme key
		/// wrapped in braces; the rest of the pattern goes to FlowDocumentHelper unchanged.
		/// </summary>
		private static string mPatternString = string.Format("%h2 {{%s Bold 20; Foreground @{{{0}}}; FontSize %d25}}{{%s}} %hp {{%s Normal 20; Foreground @{{{1}}}; FontSize %d15}}{{%c}} %hr {{Thickness %d3; Stroke @{{{2}}}}}", ThemeDictionaryKeys.FULLWINDOW_HEADER_TEXT_FOREGROUND_KEY, ThemeDictionaryKeys.FULLWINDOW_TEXT_FOREGROUND_KEY, ThemeDictionaryKeys.FULLWINDOW_LIGHT_BORDER_BACKGROUND_KEY);
		public const string INFO_ICON = "InfoIcon";

		public static readonly DependencyProperty DocumentContentProperty =
			DependencyProperty.Register("DocumentContent", typeof(string), typeof(InfoDescriptor),
			new UIPropertyMetadata(string.Empty, UpdatePresentation));


		public InfoDescriptor()
		{
			this.InitializeComponent();
		}

		private static void UpdatePresentation(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(d as InfoDescriptor).UpdatePresentation((string)e.NewValue);
		}

		public string DocumentContent
		{
			get { return (string)GetValue(DocumentContentProperty); }
			set { SetValue(DocumentContentProperty, value); }
		}

		private void UpdatePresentation(string newDocumentContent)
		{
			// Empty content leaves the earlier document showing, and so does a build failure,
			// which is swallowed below.
			if (!string.IsNullOrEmpty(newDocumentContent))
			{
				newDocumentContent = newDocumentContent.ReplaceVariables(BuiltInVariables.VARIABLE_START, BuiltInVariables.VARIABLE_END, (variable, controller) =>
				{
					if (variable.Name.Equals(INFO_ICON))
					{
						// Yields a brace-wrapped reference made of the canvas element type and the
						// icon category followed by 40 40; every other variable keeps its own
						// ReplaceString.
						return string.Format("{{{0}:{1} 40 40}}", ImageOrMediaEntry.TYPE_CANVAS_ELEMENT, ThemeImageResource.CATEGORY_LUPI_ICONS);
					}
					return variable.ReplaceString;
				}, null);
				try
				{
					this.mDocumentPresenter.Document = FlowDocumentHelper.BuildFromContentString(mPatternString, newDocumentContent);
				}
				catch
				{
				}
			}
		}
	}
}
