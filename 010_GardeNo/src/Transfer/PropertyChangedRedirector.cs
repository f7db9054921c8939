/*
 * Forwards PropertyChanged events from a single observed object to a callback, tagging each with
 * this redirector's current name so the receiver knows which child changed. SetCurrentValue
 * detaches from the old source before attaching to the new one, so at most one source is
 * subscribed at a time. Dispose detaches by setting no source, and SetPropertyName lets the owner
 * rename a redirector when item indexes shift.
 */
using GardeNo.Utilities;
using System;
using System.ComponentModel;

namespace GardeNo.Transfer
{
    /// <summary>
    /// Redirects PropertyChanged events to onPropertyChnaged
    /// </summary>
    [Serializable]
    internal sealed class PropertyChangedRedirector : IDisposable
    {
        /// <summary>
        /// Name of the property.
        /// </summary>
        private string propertyName;

        /// <summary>
        /// Delegate of the <see cref="AbstractDeepTO"/> property.
        /// </summary>
        private readonly Action<string, string> onPropertyChanged;

        /// <summary>
        /// current value;
        /// </summary>
        private INotifyPropertyChanged currentValue;

        /// <summary>
        /// Creates a new <see cref="PropertyChangedRedirector"/>.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="onPropertyChanged">Delegate of the <see cref="AbstractDeepTO"/> property.</param>
        public PropertyChangedRedirector(string propertyName, Action<string, string> onPropertyChanged)
        {
            ArgumentChecker.CheckNotNull(propertyName, nameof(propertyName));
            ArgumentChecker.CheckNotNull(onPropertyChanged, nameof(onPropertyChanged));

            this.propertyName = propertyName;
            this.onPropertyChanged = onPropertyChanged;
        }

        public void Dispose()
        {
            // After this the source no longer calls HandlePropertyChanged, so no further callbacks
            // are forwarded.
            SetCurrentValue(null);
        }

        /// <summary>
        /// A new name only affects events forwarded afterwards; the subscription to the source is
        /// left as it is.
        /// </summary>
        internal void SetPropertyName(string propertyName)
        {
            ArgumentChecker.CheckNotNull(propertyName, nameof(propertyName));
            this.propertyName = propertyName;
        }

        #region custom getter/setters

        public string GetPropertyName()
        {
            return propertyName;
        }

        public Action<string, string> GetOnPropertyChanged()
        {
            return onPropertyChanged;
        }

        private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (onPropertyChanged != null)
            {
                // The callback gets this redirector's name and the source's changed property, e.g.
                // ("Item[2]", "Name") when the item at index 2 changes its Name.
                onPropertyChanged.Invoke(GetPropertyName(), e.PropertyName);
            }
        }

        public INotifyPropertyChanged Source { get => GetCurrentValue(); set => SetCurrentValue(value); }

        public INotifyPropertyChanged GetCurrentValue()
        {
            return currentValue;
        }

        public void SetCurrentValue(INotifyPropertyChanged newValue)
        {
            // Removing first means re-setting the same object leaves exactly one handler attached
            // rather than two.
            if (currentValue is not null)
            {
                currentValue.PropertyChanged -= HandlePropertyChanged;
            }
            currentValue = newValue;
            if (currentValue is not null)
            {
                currentValue.PropertyChanged += HandlePropertyChanged;
            }
        }
        #endregion

    }
}
