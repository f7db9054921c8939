/*
 * Image that shows its greyed-out form except while the mouse is over it. Entering calls
 * UndoGreyOut, leaving calls GreyOut, and every new Source is greyed out at once by replaying the
 * leave handler.
 */
using GardeNo.UI.Utilities;
using System.Windows;
using System.Windows.Controls;

namespace GardeNo.UI.Controls
{
	public class MouseOverColoredImage : Image
	{
		/// <summary>
		/// Set only while an enter or leave handler runs; Source changes made during that time do
		/// not trigger another grey-out.
		/// </summary>
		private bool mAllowUndoOrSetGreyOut;

		static MouseOverColoredImage()
		{
			SourceProperty.OverrideMetadata(typeof(MouseOverColoredImage), new FrameworkPropertyMetadata(null, OnImageSourceChanged));
		}

		private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var me = d as MouseOverColoredImage;
			if ( me != null && !me.mAllowUndoOrSetGreyOut )
			{
				me.OnMouseLeave(null);
			}
		}

		protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
		{
			this.mAllowUndoOrSetGreyOut = true;
			try
			{
				base.OnMouseEnter(e);
				this.UndoGreyOut();
			}
			finally
			{
				// finally clears the flag even if a handler throws, otherwise later Source changes
				// would never be greyed out.
				this.mAllowUndoOrSetGreyOut = false;
			}
		}

		protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
		{
			this.mAllowUndoOrSetGreyOut = true;
			try
			{
				base.OnMouseLeave(e);
				this.GreyOut();
			}
			finally
			{
				this.mAllowUndoOrSetGreyOut = false;
			}
		}
	}
}
