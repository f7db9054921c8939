using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace GardeNo.Transfer
{
    /// <summary>
    /// Redirects PropertyChanged events to onPropertyChnaged
    /// </summary>
    [Serializable]
    internal sealed class CollectionPropertyChangedRedirector
    {
        /// <summary>
        /// Property name format of the index based redirectors created by this class.
        /// </summary>
        public static readonly string INDEX_PROPERTY_FORMAT = "Item[{0}]";

        /// <summary>
        /// <see cref="PropertyDefinition.PropertyName"/> of the declaring <see cref="PropertyDefinition"/>.
        /// </summary>
        private readonly string propertyName;

        /// <summary>
        /// the delegate to call when propertyName changes;
        /// </summary>
        private readonly Action<string, string> onPropertyChanged;

        /// <summary>
        /// the property whose changes shall be redirected;
        /// </summary>
        private INotifyCollectionChanged currentValue;

        /// <summary>
        /// List of <see cref="PropertyChangedRedirector"/>s that are
        /// redirecting from items of <see cref="currentValue"/> to me.
        /// </summary>
        private readonly List<PropertyChangedRedirector> changeRedirectors = new List<PropertyChangedRedirector>();


        /// <summary>
        /// creates a CollectionPropertyChngedRedirector
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="onPropertyChanged">The delegate to call when propertyName changes.</param>
        public CollectionPropertyChangedRedirector(string propertyName, Action<string, string> onPropertyChanged)
        {
            ArgumentChecker.CheckNotNull(propertyName, nameof(propertyName));
            ArgumentChecker.CheckNotNull(onPropertyChanged, nameof(onPropertyChanged));

            this.propertyName = propertyName;
            this.onPropertyChanged = onPropertyChanged;
        }

        #region custom getters/setters

        /// <summary>
        /// Gets the <see cref="PropertyDefinition.PropertyName"/> of the declaring <see cref="PropertyDefinition"/>.
        /// </summary>
        /// <returns>
        /// The <see cref="PropertyDefinition.PropertyName"/> of the declaring <see cref="PropertyDefinition"/>.
        /// </returns>
        public string GetPropertyName()
        {
            return propertyName;
        }

        /// <summary>
        /// The delegate to call when propertyName changes.
        /// </summary>
        /// <returns>
        /// The delegate to call when propertyName changes.
        /// </returns>
        public Action<string, string> GetOnPropertyChanged()
        {
            return onPropertyChanged;
        }

        /// <summary>
        /// Fires the on <see cref="INotifyPropertyChanged.PropertyChanged"/>-event for a changed item
        /// of the collection.
        /// </summary>
        /// <param name="collectionPropertyName">
        /// Property name of the collection.
        /// </param>
        /// <param name="collectionPropertyItemName">
        /// Changed property name of the item of the collection.
        /// </param>
        private void OnItemPropertyChanged(string collectionPropertyName, string collectionPropertyItemName)
        {
            ArgumentChecker.CheckNotNull(collectionPropertyName, nameof(collectionPropertyName));
            ArgumentChecker.CheckNotNull(collectionPropertyItemName, nameof(collectionPropertyItemName));

            // Nested names are joined with '/', e.g. item property "Name" at index 2 arrives as
            // "Item[2]/Name" and is then prefixed by this collection's property name.
            FireOnItemPropertyChanged($"{collectionPropertyName}/{collectionPropertyItemName}");
        }

        /// <summary>
        /// Fires the on <see cref="INotifyPropertyChanged.PropertyChanged"/>-event for a changed item
        /// of the collection.
        /// </summary>
        /// <param name="collectionPropertyItemName">
        /// Changed property name of the item of the collection.
        /// </param>
        private void FireOnItemPropertyChanged(string collectionPropertyItemName)
        {
            if (onPropertyChanged != null)
            {
                onPropertyChanged.Invoke(GetPropertyName(), collectionPropertyItemName);
            }
        }

        /// <summary>
        /// Collection changed, hook or unhook to new or missed elements.
        /// </summary>
        /// <param name="sender">Changed <see cref="INotifyCollectionChanged"/>.</param>
        /// <param name="e">Event arguments.</param>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only a change in item count raises the count notification; replacing or moving items
            // keeps the count and is reported only through the per-index redirectors.
            int before = changeRedirectors.Count;
            UpdateChangeRedirectors();
            if (before != changeRedirectors.Count)
            {
                // Listeners receive the unformatted pattern "Item[{0}]" as a signal that the item
                // count changed, rather than a single index.
                FireOnItemPropertyChanged(INDEX_PROPERTY_FORMAT);
            }
        }

        /// <summary>
        /// Updates all change redirectors to fulfil the index order the collecion.
        /// </summary>
        private void UpdateChangeRedirectors()
        {
            var collection = GetIListCollection();

            // A null or empty collection releases every item redirector so no event handlers stay
            // attached to former items.
            if (collection is null || (collection.Count < 1))
            {
                lock (changeRedirectors)
                {
                    foreach (PropertyChangedRedirector redirector in changeRedirectors)
                    {
                        redirector.Dispose();
                    }
                    changeRedirectors.Clear();
                }
            }
            else
            {
                lock (changeRedirectors)
                {
                    // Redirectors are bound by position, not by item: the first minCount slots are
                    // rebound to whatever item now sits at that index and renamed to match it.
                    int minCount = Math.Min(changeRedirectors.Count, collection.Count);
                    for (int i = 0; i < minCount; i++)
                    {
                        if (collection[i] is INotifyPropertyChanged)
                        {
                            changeRedirectors[i].SetCurrentValue((INotifyPropertyChanged)collection[i]);
                        }
                        else
                        {
                            changeRedirectors[i].SetCurrentValue(null);
                        }
                        changeRedirectors[i].SetPropertyName(string.Format(INDEX_PROPERTY_FORMAT, i));
                    }

                    // Surplus redirectors are disposed before removal to detach them from items no
                    // longer in the collection.
                    if (collection.Count < changeRedirectors.Count)
                    {
                        for (int i = minCount; i < changeRedirectors.Count; i++)
                        {
                            changeRedirectors[i].Dispose();
                        }
                        changeRedirectors.RemoveRange(minCount, changeRedirectors.Count - minCount);
                    }
                    if (collection.Count > changeRedirectors.Count)
                    {
                        for (int i = minCount; i < collection.Count; i++)
                        {
                            // Each new slot is announced individually after being added, e.g.
                            // growing from 2 to 4 items fires "Item[2]" and "Item[3]".
                            PropertyChangedRedirector redirector = new PropertyChangedRedirector(string.Format(INDEX_PROPERTY_FORMAT, i), OnItemPropertyChanged);
                            if (collection[i] is INotifyPropertyChanged)
                            {
                                redirector.SetCurrentValue((INotifyPropertyChanged)collection[i]);
                            }
                            else
                            {
                                redirector.SetCurrentValue(null);
                            }
                            changeRedirectors.Add(redirector);
                            FireOnItemPropertyChanged(redirector.GetPropertyName());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the current <see cref="IList"/> of the observed <see cref="INotifyCollectionChanged"/> instance.
        /// </summary>
        private IList GetIListCollection()
        {
            // The observed value must also implement IList; a collection that only implements
            // INotifyCollectionChanged makes this cast throw.
            return (IList)currentValue;
        }

        /// <summary>
        /// Gets the current <see cref="INotifyCollectionChanged"/> value.
        /// </summary>
        public INotifyCollectionChanged Source { get => GetCurrentValue(); set => SetCurrentValue(value); }

        public INotifyCollectionChanged GetCurrentValue()
        {
            return currentValue;
        }

        /// <summary>
        /// Sets the current <see cref="INotifyCollectionChanged"/> value.
        /// </summary>
        /// <param name="newValue">The current <see cref="INotifyCollectionChanged"/> value.</param>
        public void SetCurrentValue(INotifyCollectionChanged newValue)
        {
            // Unhook from the previous collection first so it stops raising events here, then
            // rebuild all item redirectors for the new one.
            if (currentValue is not null)
            {
                currentValue.CollectionChanged -= OnCollectionChanged;
            }
            currentValue = newValue;
            if (currentValue is not null)
            {
                currentValue.CollectionChanged += OnCollectionChanged;
            }
            UpdateChangeRedirectors();
        }
        #endregion

    }
}
