/*
 * Supplies the labels, watermark and include/exclude state texts that make the shared
 * FilterControl edit a directory filter.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace GardeNo.HardlinkBackup.UI.Presentation.Controls
{
    /// <summary>
    /// FilterControl for directory filters
    /// </summary>
    public sealed class DirectoryFilterControl : FilterControl
    {
        public DirectoryFilterControl()
        {
        }

        /// <summary>
        /// The base constructor calls this, so it runs before any code in this class's constructor.
        /// </summary>
        protected override void InitTexts()
        {
            LabelText.Text = SourceDirectoryPageResources.DirectoryFilterPatternLabelText();
            TextboxHelper.SetWatermark(WatermarkBox, SourceDirectoryPageResources.DirectoryFilterPatternTextBoxWatermark());
        }

        protected override string GetIncludedLabel()
        {
            return SourceDirectoryPageResources.DirectoryFilterIncludeModeText();
        }

        protected override string GetExcludedLabel()
        {
            return SourceDirectoryPageResources.DirectoryFilterExcludeModeText();
        }
    }
}
