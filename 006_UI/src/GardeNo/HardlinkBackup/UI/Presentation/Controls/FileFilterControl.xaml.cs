/*
 * Supplies the file-filter labels, watermark and include/exclude state texts for the shared
 * FilterControl.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace GardeNo.HardlinkBackup.UI.Presentation.Controls
{
    /// <summary>
    /// FilterControl for file filters
    /// </summary>
    public sealed class FileFilterControl : FilterControl
    {
        public FileFilterControl()
        {
        }

        /// <summary>
        /// Runs from the base constructor, before this class's constructor body.
        /// </summary>
        protected override void InitTexts()
        {
            LabelText.Text = SourceDirectoryPageResources.FileFilterPatternLabelText();
            TextboxHelper.SetWatermark(WatermarkBox, SourceDirectoryPageResources.FileFilterPatternTextBoxWatermark());
        }

        protected override string GetIncludedLabel()
        {
            return SourceDirectoryPageResources.FileFilterIncludeModeText();
        }

        protected override string GetExcludedLabel()
        {
            return SourceDirectoryPageResources.FileFilterExcludeModeText();
        }
    }
}
