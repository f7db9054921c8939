/*
 * Keeps a transfer object's property values in an array indexed by
 * PropertyDefinition.PropertyIndex, created on first access and filled from each definition's
 * default value. Values whose declared type reports changes are stored inside redirectors that
 * pass inner changes on as "Property.SubProperty" notifications, and GetPropertyValue unwraps them
 * again. CopyFrom, Clone, Clear, ToString, Equals and GetHashCode each walk the definitions of the
 * runtime type and read or write through GetPropertyValue and SetPropertyValue. Reads and writes
 * of the array happen under lock(this).
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text;
using GardeNo.Logging;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.Transfer
{

    /// <summary>A <see cref="AbstractTO">transportable object</see> that supports paths and copying</summary>
    [Serializable]
    [DataContract]
    public class AbstractDeepTO : AbstractTO, ICloneable
    {
        /// <summary>
        /// Slot i holds the value of the definition with PropertyIndex i, either as is or wrapped
        /// in a redirector; null until the first read or write.
        /// </summary>
        private object[] propertyValues;

        /// <summary>Default constructor</summary>
        protected AbstractDeepTO()
        {
        }

        /// <summary>
        /// On first use, sizes the array to the type's definitions and fills every slot with its
        /// prepared default. Later, an index past the end grows the array to the larger of the
        /// definition count and index + 1; existing slots are copied, and only new slots below the
        /// definition count get defaults. Example: length 3, five definitions and index 4 give
        /// length 5, with slots 3 and 4 defaulted.
        /// </summary>
        private void EnsureArraySize(int index)
        {
            // Callers already hold this lock; it is reentrant, so taking it again here does not
            // block.
            lock (this)
            {
                if (propertyValues == null)
                {
                    PropertyDefinition[] propertyDefinitions = PropertyDefinition.GetAllPropertyDefinitions(GetType());
                    propertyValues = new object[propertyDefinitions.Length];
                    for (int i = 0; i < propertyDefinitions.Length; i++)
                        propertyValues[i] = PrepareValue(propertyDefinitions[i].DefaultValue, propertyDefinitions[i]);
                }
                else if (propertyValues.Length <= index)
                {
                    Logger.Debug("Enlarge propertyValue array for {0} from size {1} to {2}", GetType(), propertyValues.Length, index + 1);
                    PropertyDefinition[] propertyDefinitions = PropertyDefinition.GetAllPropertyDefinitions(GetType());
                    object[] newPropertyValues = new object[Math.Max(propertyDefinitions.Length, index + 1)];
                    Array.Copy(propertyValues, 0, newPropertyValues, 0, propertyValues.Length);
                    for (int i = propertyValues.Length; i < propertyDefinitions.Length; i++)
                        newPropertyValues[i] = PrepareValue(propertyDefinitions[i].DefaultValue, propertyDefinitions[i]);
                    propertyValues = newPropertyValues;
                }
            }
        }

        /// <summary>
        /// Counts allocated slots, which is 0 before any property was read or written, so loops
        /// over it skip an untouched object.
        /// </summary>
        private int PropertyCount
        {
            get
            {
                if (propertyValues != null)
                    return propertyValues.Length;
                return 0;
            }
        }

        /// <summary>Copy all values from the other object</summary>
        /// <param name="other">Object from which the values are taken. This must be the same type as the target object (or a subtype) </param>
        /// <param name="propertySelector">Optional property selector. Only properties are copied whose names return <c>true</c> for <paramref name="propertySelector"/></param>
        public void CopyFrom(AbstractDeepTO other, Func<string, bool> propertySelector = null)
        {
            ArgumentChecker.CheckNotNull(other, "other");
            // One type must be the other or derive from it; when other is the base type,
            // definitions it does not own are skipped below.
            ArgumentChecker.CheckTrue(GetType().IsInstanceOfType(other) || other.GetType().IsInstanceOfType(this), "Cannot copy values between incompatible types");
            if (this == other)
                return;
            foreach (PropertyDefinition propertyDefinition in PropertyDefinition.GetAllPropertyDefinitions(GetType()))
            {
                if (!other.IsValidPropertyDefinition(propertyDefinition))
                    continue;
                if (propertySelector != null && !propertySelector(propertyDefinition.PropertyName))
                    continue;
                object thisValue = GetPropertyValue(propertyDefinition);
                object otherValue = other.GetPropertyValue(propertyDefinition);
                // Identical references, including two nulls, are skipped; otherwise copying a list
                // onto itself would clear it before its elements are read.
                if (thisValue == otherValue)
                    continue;
                CopyPropertyValue(thisValue, otherValue, propertyDefinition);
            }
        }

        /// <summary>
        /// Keeps existing instances where it can. A nested transfer object of exactly the same
        /// runtime type copies the values into itself, and a non-array list is emptied and refilled
        /// with element clones, so whoever holds these instances keeps seeing them. Any other case,
        /// including a null on either side or differing runtime types, stores a clone of the source
        /// value. Example: Address A here and Address B in the source leave A in place, now holding
        /// B's values.
        /// </summary>
        private void CopyPropertyValue(object value, object copyFromValue, PropertyDefinition propertyDefinition)
        {
            if (value != null && copyFromValue != null)
            {
                if (typeof(AbstractDeepTO).IsAssignableFrom(propertyDefinition.PropertyType) && value.GetType() == copyFromValue.GetType())
                {
                    ((AbstractDeepTO)value).CopyFrom((AbstractDeepTO)copyFromValue);
                    return;
                }
                if (!propertyDefinition.PropertyType.IsArray && typeof(IList).IsAssignableFrom(propertyDefinition.PropertyType))
                {
                    IList currentList = (IList)value;
                    IList otherList = (IList)copyFromValue;
                    currentList.Clear();
                    foreach (object listElement in otherList)
                        currentList.Add(CloneValue(listElement));
                    return;
                }
            }
            // Only this path goes through SetPropertyValue and its change notifications for the
            // property itself.
            SetPropertyValue(propertyDefinition, ClonePropertyValue(propertyDefinition, copyFromValue));
        }

        /// <summary>Create a clone of the instance.</summary>
        /// <returns>The clone</returns>
        public virtual object Clone()
        {
            // MemberwiseClone copies the field holding the array, so the clone gets a fresh empty
            // array; otherwise both objects would share slots and redirectors. The clone's
            // listeners are cleared before it is refilled, so the change events raised by the
            // SetPropertyValue calls below reach nobody.
            AbstractDeepTO clone = (AbstractDeepTO)MemberwiseClone();
            if (propertyValues != null)
                clone.propertyValues = new object[propertyValues.Length];
            clone.ClearListeners();
            foreach (PropertyDefinition propertyDefinition in PropertyDefinition.GetAllPropertyDefinitions(GetType()))
            {
                object value = GetPropertyValue(propertyDefinition);
                // Each value is cloned by ClonePropertyValue and stored through SetPropertyValue,
                // which wraps it in new redirectors bound to the clone.
                clone.SetPropertyValue(propertyDefinition, ClonePropertyValue(propertyDefinition, value));
            }
            return clone;
        }

        /// <summary>Clone a property value</summary>
        /// <param name="propertyDefinition">Property definition of the value</param>
        /// <param name="value">Value to be cloned</param>
        /// <returns>The clone</returns>
        protected virtual object ClonePropertyValue(PropertyDefinition propertyDefinition, object value)
        {
            if (value == null)
                return null;
            // The case is chosen by the declared property type, not by the value's runtime type.
            // ICloneable covers arrays too, so an int[] property gets a shallow Array.Clone. An
            // IList property type gets a new list of the value's runtime type, built through its
            // parameterless constructor and filled with CloneValue results. Any other value is
            // shared as is.
            if (typeof(ICloneable).IsAssignableFrom(propertyDefinition.PropertyType))
                return ((ICloneable)value).Clone();
            if (typeof(IList).IsAssignableFrom(propertyDefinition.PropertyType))
            {
                // A new list of the value's own type takes the cloned elements, so neither the
                // list nor the definition's default value is shared.
                IList clonedList = (IList)Activator.CreateInstance(value.GetType());
                foreach (object listElement in (IList)value)
                    clonedList.Add(CloneValue(listElement));
                return clonedList;
            }
            return value;
        }

        /// <summary>
        /// Clones an ICloneable element through its own Clone; other elements are returned as is,
        /// so they end up shared between the lists.
        /// </summary>
        private static object CloneValue(object value)
        {
            if (value == null)
                return null;
            if (value is ICloneable)
                return ((ICloneable)value).Clone();
            if (value.GetType().IsArray)
            {
                bool cloneable = typeof(ICloneable).IsAssignableFrom(value.GetType().GetElementType());
                object[] arrayValue = (object[])value;
                object[] targetArray = (object[])Array.CreateInstance(arrayValue.GetType().GetElementType(), arrayValue.Length);
                for (int i = 0; i < arrayValue.Length; i++)
                {
                    if (arrayValue[i] != null && cloneable)
                        targetArray[i] = ((ICloneable)arrayValue[i]).Clone();
                    else
                        targetArray[i] = arrayValue[i];
                }
                return targetArray;
            }
            return value;
        }

        /// <summary>Set all property values to null or to the default value of the property definition</summary>
        public virtual void Clear()
        {
            // Nested transfer objects and lists are emptied in place, so the instances survive.
            // Every other property, and a nested object or list that is null, is set back to its
            // definition default through SetPropertyValue, which raises change events.
            foreach (PropertyDefinition propertyDefinition in PropertyDefinition.GetAllPropertyDefinitions(GetType()))
            {
                object value = this.GetPropertyValue<object>(propertyDefinition);
                if (value != null && typeof(AbstractDeepTO).IsAssignableFrom(propertyDefinition.PropertyType))
                    ((AbstractDeepTO)value).Clear();
                else if (value != null && typeof(IList).IsAssignableFrom(propertyDefinition.PropertyType))
                    ((IList)value).Clear();
                else
                    SetPropertyValue(propertyDefinition, propertyDefinition.DefaultValue);
            }
        }

        /// <summary>Deletes all contained listeners</summary>
        public override void ClearListeners()
        {
            // Clears this object's listeners, then those of every nested transfer object in an
            // allocated slot, looking through a PropertyChangedRedirector to its Source. Slots
            // that were never allocated are not visited.
            lock (this)
            {
                base.ClearListeners();
                if (this.propertyValues != null)
                    for (int i = 0; i < PropertyCount; i++)
                    {
                        object value = this.propertyValues[i];
                        if (value != null)
                        {
                            if (value is PropertyChangedRedirector)
                                value = ((PropertyChangedRedirector)value).Source;
                            if (value is AbstractTO)
                                ((AbstractTO)value).ClearListeners();
                        }
                    }
            }
        }

        /// <summary>Sets the property with the given propertyDefinition</summary>
        protected void SetPropertyValue(PropertyDefinition propertyDefinition, object value)
        {
            ArgumentChecker.CheckNotNull(propertyDefinition, "propertyDefinition");
            // The definition must belong to this type or a base type, and a non-null value must
            // fit the property type; null is accepted for any property.
            ArgumentChecker.CheckTrue(propertyDefinition.OwningType.IsAssignableFrom(GetType()), "To call method SetPropertyValue(PropertyDefinition, object) the property definition must be of the type of this object or below");
            if (value != null)
                ArgumentChecker.CheckTrue(propertyDefinition.PropertyType.IsInstanceOfType(value), "The given value must be of the property type or below");
            int index = propertyDefinition.PropertyIndex;
            object oldValue;
            lock (this)
            {
                EnsureArraySize(index);
                // A slot that already holds a redirector keeps it and only swaps its Source, so
                // the redirector created for this slot goes on forwarding sub-changes; any other
                // slot gets the value prepared afresh. In all three branches the old value
                // reported is the unwrapped one.
                object oldWatchedValue = propertyValues[index];
                if (oldWatchedValue is CollectionPropertyChangedRedirector)
                {
                    CollectionPropertyChangedRedirector oldRedirector = (CollectionPropertyChangedRedirector)oldWatchedValue;
                    oldValue = oldRedirector.Source;
                    oldRedirector.Source = (INotifyCollectionChanged)value;
                }
                else if (oldWatchedValue is PropertyChangedRedirector)
                {
                    PropertyChangedRedirector oldRedirector = (PropertyChangedRedirector)oldWatchedValue;
                    oldValue = oldRedirector.Source;
                    oldRedirector.Source = (INotifyPropertyChanged)value;
                }
                else
                {
                    oldValue = propertyValues[index];
                    propertyValues[index] = PrepareValue(value, propertyDefinition);
                }
            }
            // Notifications run after the lock is released, so handlers can read or write this
            // object without running under its lock.
            OnPropertyChanged(propertyDefinition.PropertyName, oldValue, value);
            // Properties computed from this one get their own change event, with names taken from
            // DependentPropertyNames.
            FireDependendPropertyChanged(propertyDefinition);
        }

        /// <summary>Fires a property changed event for all property names dependend on the given definition</summary>
        protected void FireDependendPropertyChanged(PropertyDefinition propertyDefinition)
        {
            ArgumentChecker.CheckNotNull(propertyDefinition, "propertyDefinition");
            foreach (string propertyName in propertyDefinition.DependentPropertyNames)
                FirePropertyChanged(propertyName);
        }

        /// <summary>
        /// Wrapping depends on the declared type, so a null value still gets a redirector with a
        /// null Source, and a later set only swaps that Source. A type that is both a list and
        /// INotifyCollectionChanged gets the collection redirector; otherwise an
        /// INotifyPropertyChanged type gets the property redirector. Both report through
        /// OnSubPropertyChanged under this property's name.
        /// </summary>
        private object PrepareValue(object value, PropertyDefinition propertyDefinition)
        {
            if (typeof(INotifyCollectionChanged).IsAssignableFrom(propertyDefinition.PropertyType) && typeof(IList).IsAssignableFrom(propertyDefinition.PropertyType))
            {
                CollectionPropertyChangedRedirector propertyValue = new CollectionPropertyChangedRedirector(propertyDefinition.PropertyName, OnSubPropertyChanged);
                propertyValue.Source = (INotifyCollectionChanged)value;
                return propertyValue;
            }
            if (typeof(INotifyPropertyChanged).IsAssignableFrom(propertyDefinition.PropertyType))
            {
                PropertyChangedRedirector propertyValue = new PropertyChangedRedirector(propertyDefinition.PropertyName, OnSubPropertyChanged);
                propertyValue.Source = (INotifyPropertyChanged)value;
                return propertyValue;
            }
            return value;
        }

        /// <summary>Fires an event for a property change</summary>
        /// <param name="propertyName">Name of the changed property</param>
        /// <param name="oldValue">Old value of the property (can be null)</param>
        /// <param name="newValue">New value of the property (can be null)</param>
        protected virtual void OnPropertyChanged(string propertyName, object oldValue, object newValue)
        {
            // The old and new values are dropped here; only the name reaches the base
            // notification, and overrides may use the values.
            ArgumentChecker.CheckNotNull(propertyName, "propertyName");
            OnPropertyChanged(propertyName);
        }

        private void OnSubPropertyChanged(string propertyName, string subPropertyName)
        {
            ArgumentChecker.CheckNotNull(propertyName, "propertyName");
            ArgumentChecker.CheckNotNull(subPropertyName, "subPropertyName");
            // Joins the two names with a dot, for example Address and City into Address.City, and
            // raises that as a change of this object.
            OnPropertyChanged(propertyName + '.' + subPropertyName);
        }

        /// <summary>check if property definition is valid for this object</summary>
        /// <param name="propertyDefinition">property definition</param>
        /// <returns><c>true</c> if the property is valid for this instance</returns>
        protected bool IsValidPropertyDefinition(PropertyDefinition propertyDefinition)
        {
            ArgumentChecker.CheckNotNull(propertyDefinition, "propertyDefinition");
            // True when the definition's owning type is this object's type or a type it derives
            // from or implements.
            return propertyDefinition.OwningType.IsAssignableFrom(GetType());
        }

        /// <summary>Retrieves the property value for the given property definition</summary>
        /// <typeparam name="T">Required type for the value (if the value ist not of this type, <c>null</c> is returned)</typeparam>
        /// <param name="propertyDefinition">Defines the property of the current instance the value should be retrieved for</param>
        protected T GetPropertyValue<T>(PropertyDefinition propertyDefinition)
        {
            // A null slot gives default(T), for example 0 for int; any other value is cast
            // directly to T.
            object value = GetPropertyValue(propertyDefinition);
            if (value == null)
                return default(T);
            return (T)value;
        }

        /// <summary>Returns the current property value for the given property definition</summary>
        protected internal object GetPropertyValue(PropertyDefinition propertyDefinition)
        {
            ArgumentChecker.CheckNotNull(propertyDefinition, "propertyDefinition");
            ArgumentChecker.CheckTrue(propertyDefinition.OwningType.IsAssignableFrom(GetType()), "Can only use PropertyDefinitions of the type of this class or below");
            int index = propertyDefinition.PropertyIndex;
            lock (this)
            {
                EnsureArraySize(index);
                // Redirectors never leave this method; callers get the wrapped Source, or null
                // when the redirector has none.
                if (propertyValues[index] == null)
                    return null;
                if (propertyValues[index] is CollectionPropertyChangedRedirector)
                {
                    if (((CollectionPropertyChangedRedirector)propertyValues[index]).Source == null)
                        return null;
                    return ((CollectionPropertyChangedRedirector)propertyValues[index]).Source;
                }
                if (propertyValues[index] is PropertyChangedRedirector)
                {
                    if (((PropertyChangedRedirector)propertyValues[index]).Source == null)
                        return null;
                    return ((PropertyChangedRedirector)propertyValues[index]).Source;
                }
                return propertyValues[index];
            }
        }

        #region Object member overrides

        /// <summary>ToString method</summary>
        /// <returns>A string (in one line) that presents the object</returns>
        public override string ToString()
        {
            // Single-line form with no indentation.
            return this.ToString(false, null);
        }

        /// <summary>ToString method</summary>
        public string ToString(bool propertyPerLine, Indent indent)
        {
            // Writes the full type name, then name=value pairs for the allocated slots, separated
            // by commas inside brackets, such as My.Type[Name=Bob,Age=3]; before any slot exists
            // the result is My.Type[]. Values are formatted by ElementToString one indent level
            // deeper.
            StringBuilder resultBuilder = new StringBuilder();
            Indent nextIndent = null;
            if (indent != null)
            {
                if (indent.StartWithIndent)
                    resultBuilder.Append(indent.BuildIndent());
                nextIndent = indent.IncrementLevel().DontStartWithIndent();
            }
            resultBuilder.Append(GetType().FullName);
            resultBuilder.Append('[');
            PropertyDefinition[] propertyDefinitions = PropertyDefinition.GetAllPropertyDefinitions(GetType());
            for (int i = 0; i < PropertyCount; i++)
            {
                if (i > 0)
                    resultBuilder.Append(',');
                if (nextIndent != null)
                    resultBuilder.Append(nextIndent.BuildIndent(propertyPerLine));
                resultBuilder.Append(propertyDefinitions[i].PropertyName);
                resultBuilder.Append('=');
                resultBuilder.Append(ElementToString(GetPropertyValue(propertyDefinitions[i]), propertyPerLine, nextIndent));
            }
            if (propertyPerLine && indent != null)
                resultBuilder.Append(indent.BuildIndent(true));
            resultBuilder.Append(']');
            return resultBuilder.ToString();
        }

        /// <summary>
        /// Null prints as (null), and arrays print as braces around their elements, each formatted
        /// by this method. Nested transfer objects use their own ToString with the same indent, and
        /// anything else uses ToString. Example: an int[] of 1 and 2 prints {1,2} on one line.
        /// </summary>
        private string ElementToString(object value, bool propertyPerLine, Indent indent)
        {
            StringBuilder resultBuilder = new StringBuilder();
            if (indent != null && indent.StartWithIndent)
                resultBuilder.Append(indent.BuildIndent());
            if (value == null)
                resultBuilder.Append("(null)");
            else if (value.GetType().IsArray)
            {
                // The elements are copied into an object array, so arrays of value types are boxed.
                object[] array = new object[((Array)value).Length];
                ((Array)value).CopyTo(array, 0);
                // An empty array prints {} with no line break, even in per-line mode.
                if (array.Length == 0)
                    resultBuilder.Append("{}");
                else
                {
                    resultBuilder.Append('{');
                    Indent arrayIndent;
                    if (propertyPerLine)
                    {
                        resultBuilder.AppendLine();
                        arrayIndent = indent == null ? null : indent.IncrementLevel().DoStartWithIndent();
                    }
                    else
                        arrayIndent = indent == null ? null : indent.IncrementLevel().DontStartWithIndent();
                    resultBuilder.Append(array.ToString(ae => this.ElementToString(ae, propertyPerLine, arrayIndent), propertyPerLine ? ",\r\n" : ","));
                    resultBuilder.Append(indent == null || !propertyPerLine ? (object)'}' : indent.BuildIndent(true, "}"));
                }
            }
            else if (value is AbstractDeepTO)
                resultBuilder.Append(((AbstractDeepTO)value).ToString(propertyPerLine, indent == null ? null : indent.DontStartWithIndent()));
            else
                resultBuilder.Append(value.ToString());
            return resultBuilder.ToString();
        }

        /// <summary>overridden equals method</summary>
        public override bool Equals(object obj)
        {
            return Equals(obj, null);
        }

        /// <summary>Like the standard Equals method but also accepts a propertySelector to be applied on the objects</summary>
        /// <param name="obj">The object to test for equals</param>
        /// <param name="propertySelector">Optional property selector. Only properties are tested whose names return <c>true</c> for <paramref name="propertySelector"/></param>
        /// <returns><c>true</c> if obj is not null and its properties equal the properties of the current instance</returns>
        public bool Equals(object obj, Func<string, bool> propertySelector)
        {
            if (obj == null)
                return false;
            if (this == obj)
                return true;
            // Runtime types must match exactly, so a subtype never equals a base instance with the
            // same values, even though CopyFrom accepts that pair.
            if (obj.GetType() != this.GetType())
                return false;

            AbstractDeepTO other = (AbstractDeepTO)obj;
            
            // Every definition is compared, not just the allocated slots; reading an unallocated
            // slot allocates the array on both objects and yields the defaults.
            PropertyDefinition[] propertyDefinitions = PropertyDefinition.GetAllPropertyDefinitions(GetType());
            for (int index = 0; index < propertyDefinitions.Length; index++)
            {
                if (propertySelector == null || propertySelector(propertyDefinitions[index].PropertyName))
                {
                    object value = GetPropertyValue(propertyDefinitions[index]);
                    object otherValue = other.GetPropertyValue(propertyDefinitions[index]);
                    if (!PropertyValueEquals(propertyDefinitions[index], value, otherValue))
                        return false;
                }
            }
            return true;
        }

        /// <summary>Test if two property values are equal</summary>
        protected virtual bool PropertyValueEquals(PropertyDefinition propertyDefinition, object value1, object value2)
        {
            // This calls the static object.Equals, which is true for the same reference, for two
            // nulls, or when value1.Equals(value2). Enumerable property types then fall back to
            // element comparison, so two separate List<int> holding 1 and 2 are equal.
            if (Equals(value1, value2))
                return true;
            return value1 != null && value2 != null && typeof(IEnumerable).IsAssignableFrom(propertyDefinition.PropertyType) && EnumerableEquals((IEnumerable)value1, (IEnumerable)value2);
        }

        /// <summary>Tests the equals-condition for two <c>IEnumerable</c>s (i.e. each item in first <c>IEnumerable</c> is equal to corresponding item in the second <c>IEnumerable</c>)</summary>
        /// <param name="enum1">First <c>IEnumerable</c></param>
        /// <param name="enum2">Second <c>IEnumerable</c></param>
        /// <returns><c>true</c> if both are equal</returns>
        protected static bool EnumerableEquals(IEnumerable enum1, IEnumerable enum2)
        {
            // Both enumerators advance in step; a length difference or an element that fails
            // object.Equals returns false. Example: {1,2} against {1,2,3} ends with hasNext1 false
            // and hasNext2 true. Elements are compared with Equals only, not recursively, and an
            // InvalidOperationException during enumeration counts as unequal.
            IEnumerator enumerator1 = enum1.GetEnumerator();
            IEnumerator enumerator2 = enum2.GetEnumerator();
            bool hasNext1 = true;
            bool hasNext2 = true;
            try
            {
                while (hasNext1 & hasNext2)
                {
                    hasNext1 = enumerator1.MoveNext();
                    hasNext2 = enumerator2.MoveNext();
                    if (hasNext1 != hasNext2)
                        return false;
                    if (hasNext1 && !object.Equals(enumerator1.Current, enumerator2.Current))
                        return false;
                }
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Overridden getHashcode method</summary>
        public override int GetHashCode()
        {
            int hash = 0;
            // The hash covers the unwrapped property values as Equals sees them, and changes
            // whenever the values change. Enumerables other than strings count as 0, because
            // Equals compares them element by element. 397 is the multiplier, so with two slots
            // the result is (h0*397)^h1.
            PropertyDefinition[] propertyDefinitions = PropertyDefinition.GetAllPropertyDefinitions(GetType());
            for (int i = 0; i < propertyDefinitions.Length; i++)
            {
                object value = GetPropertyValue(propertyDefinitions[i]);
                // Multiplication binds tighter than ^, so this is (hash * 397) ^ slotHash, and the
                // first slot gives just its own hash.
                hash = hash * 397 ^ (value == null || (value is IEnumerable && !(value is string)) ? 0 : value.GetHashCode());
            }
            return hash;
        }

        #endregion
    }
}
