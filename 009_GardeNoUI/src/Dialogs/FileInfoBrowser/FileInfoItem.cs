/*
 * Wraps one file-system entry as a bindable row for the tree and the list, adding a display name,
 * a valid/invalid flag and a nullable checked state. MakeInvalid and MakeValid flip the flag, call
 * the OnValidateChanged hook that subclasses override, and then announce every property derived
 * from validity. The checked state raises a notification only when SetIsChecked reports a change,
 * which lets subclasses handle notification themselves.
 */
using System;
using GardeNo.IO.FileInfo;
using GardeNo.Transfer;
using GardeNo.UI.Resources;
using GardeNo.Utilities;

namespace GardeNo.UI.Dialogs.FileInfoBrowser
{
    public class FileInfoItem : AbstractTO
    {
        private readonly String? name;
        private IFileInfo? fileInfo;
        private Boolean invalid;
        private Boolean? isChecked;

        /// <summary>
        /// A null entry is allowed: Name, Path and the date and size texts then fall back to empty
        /// values, but the base FileType dereferences the entry and needs an override for that
        /// case.
        /// </summary>
        public FileInfoItem(IFileInfo? fileInfo, String? name = null)
        {
            this.name = name;
            this.fileInfo = fileInfo;
            this.invalid = false;
        }

        public String Name
        {
            get
            {
                // An explicit name wins; otherwise the last path segment of the entry is shown, or
                // an empty string when there is no entry.
                return name ?? (fileInfo is null ? String.Empty : PathUtilities.GetFileName(fileInfo.FilePath, true));
            }
        }
        public IFileInfo? FileInfo
        {
            get
            {
                return fileInfo;
            }
        }
        public virtual FileType FileType
        {
            get
            {
                return fileInfo!.FileType;
            }
        }
        public String? Path
        {
            get
            {
                return fileInfo?.FilePath;
            }
        }

        public Boolean IsValid
        {
            get
            {
                return !invalid;
            }
        }

        public void MakeInvalid()
        {
            // Repeated calls are ignored, so the hook and the notifications run only on the change
            // from valid to invalid.
            if (!this.invalid)
            {
                this.invalid = true;
                // The hook runs before the property notifications, so bindings see the state after
                // a subclass has rebuilt its children.
                OnValidateChanged(false);
                FirePropertyChanged(nameof(IsValid));
                FirePropertyChanged(nameof(IsValidFolder));
                FirePropertyChanged(nameof(IsValidFile));
                FirePropertyChanged(nameof(IsInvalidFolder));
                FirePropertyChanged(nameof(IsInvalidFile));
            }
        }

        /// <summary>
        /// Unlike MakeInvalid, this always runs the hook and the notifications, even when the item
        /// is already valid, and it replaces the wrapped entry with the new one.
        /// </summary>
        public void MakeValid(IFileInfo fileInfo)
        {
            ArgumentChecker.CheckNotNull(fileInfo, nameof(fileInfo));

            this.fileInfo = fileInfo;
            this.invalid = false;
            OnValidateChanged(true);
            FirePropertyChanged(nameof(IsValid));
            FirePropertyChanged(nameof(IsValidFolder));
            FirePropertyChanged(nameof(IsValidFile));
            FirePropertyChanged(nameof(IsInvalidFolder));
            FirePropertyChanged(nameof(IsInvalidFile));
        }

        protected virtual void OnValidateChanged(Boolean valid)
        {

        }

        public Boolean IsFolder
        {
            get
            {
                return FileType.IsDirectory();
            }
        }

        public Boolean IsFile
        {
            get
            {
                return FileType.IsFile();
            }
        }

        public Boolean IsValidFolder
        {
            get
            {
                return this.IsFolder && IsValid;
            }
        }

        public Boolean IsValidFile
        {
            get
            {
                return this.IsFile && IsValid;
            }
        }

        public Boolean IsInvalidFolder
        {
            get
            {
                return this.IsFolder && !IsValid;
            }
        }

        public Boolean IsInvalidFile
        {
            get
            {
                return this.IsFile && !IsValid;
            }
        }

        public String ModificationDateString
        {
            get
            {
                // Formatted with the date format from the resources; empty when there is no entry.
                return fileInfo?.Attributes.ModificationTime.ToString(CommonResources.Output_DateTime) ?? String.Empty;
            }
        }
        public String FileSizeString
        {
            get
            {
                return fileInfo == null ? string.Empty : fileInfo.Length.ConvertByteToByteUnitString();
            }
        }

        public Boolean? IsChecked 
        {
            get
            {
                return isChecked;
            }
            set
            {
                // The notification fires here only when SetIsChecked returns true; an override
                // that returns false must raise its own notification.
                if (SetIsChecked(value))
                {
                    FirePropertyChanged(nameof(IsChecked));
                }
            }
        }

        protected virtual Boolean SetIsChecked(Boolean? value)
        {
            // Equal values, including null compared with null, count as no change.
            if (value == isChecked)
            {
                return false;
            }
            else
            {
                isChecked = value;
                return true;
            }
        }
    }
}
