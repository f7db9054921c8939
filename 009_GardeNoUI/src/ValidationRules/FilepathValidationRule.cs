/*
 * Validates a file path text with checks in a fixed order and returns the first failure: empty
 * text, invalid characters, an absolute path where none is allowed, then too many folders. Each
 * message comes from ValidationMessageResources.
 */
namespace GardeNo.UI.ValidationRules
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;

    using GardeNo.UI.Resources;

    /// <summary>
    /// Checks a file path: not empty unless allowed, only valid path characters, absolute only if allowed, and at most
    /// MaxPathDepth folders deep (0 = no limit).
    /// </summary>
    public class FilepathValidationRule : ControlEnabledValidationRule
    {
        public FilepathValidationRule(Control control, DependencyProperty dependencyProperty)
            : base(control, dependencyProperty)
        {
            // Both flags default to true, so a new rule rejects only invalid characters until
            // callers make it stricter.
            IsEmptyAllowed = true;
            IsAbsolutePathAllowed = true;
        }

        public bool IsEmptyAllowed { get; set; }
        public bool IsAbsolutePathAllowed { get; set; }
        /// <summary>
        /// A value of zero or below turns the depth check off.
        /// </summary>
        public int MaxPathDepth { get; set; }

        protected override ValidationResult ValidateIfEnabled(object value, CultureInfo cultureInfo)
        {
            string path = value as string;
            if (string.IsNullOrEmpty(path))
            {
                return IsEmptyAllowed ? ValidationResult.ValidResult : new ValidationResult(false, ValidationMessageResources.FilepathValidationRule_Empty);
            }
            bool rooted;
            try
            {
                // Throwing here lets a bad character and any ArgumentException from IsPathRooted
                // share the one catch and its Invalid message.
                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) throw new ArgumentException(path);
                rooted = Path.IsPathRooted(path);
            }
            catch (ArgumentException)
            {
                return new ValidationResult(false, ValidationMessageResources.FilepathValidationRule_Invalid);
            }
            if (rooted && !IsAbsolutePathAllowed)
            {
                return new ValidationResult(false, ValidationMessageResources.FilepathValidationRule_Absolute);
            }
            // Depth counts the non-empty names split on either separator, so doubled or trailing
            // separators add nothing. For example, "C:\a\b" gives "C:", "a" and "b", which is 3
            // and fails when MaxPathDepth is 2.
            if (MaxPathDepth > 0 && path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length > MaxPathDepth)
            {
                // The limit is formatted into the message using the culture passed in for
                // validation.
                return new ValidationResult(false, string.Format(cultureInfo, ValidationMessageResources.FilepathValidationRule_MaxDepth, MaxPathDepth));
            }
            return ValidationResult.ValidResult;
        }
    }
}
