/*
 * Reads and writes properties of an object graph through reflection, addressed by a dot-separated
 * path such as "Address.Street". The public path methods split the path and walk every segment but
 * the last with the private GetPropertyValue. They then pass the reached object and its runtime
 * type to SetPropertyValue or SetPropertyValueAsString, or read the last segment as well. Each
 * single step looks the name up with Type.GetProperty, so each segment must be a public property
 * name and matches case-sensitively. FindPropertyPath works the other way round: it searches an
 * object graph depth-first for a name and returns the path that reaches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GardeNo.Utilities.Properties;

namespace GardeNo.Utilities
{
    /// <summary>
    /// Utility class providing methods to set and get a property of a value object, identified through a (hierarchical) property path. Properties are accessed using .Net naming conventions.
    /// </summary>
    public static class PropertyHelper
    {
        /// <summary>
        /// Sets a property on a value object, identified by the path ("." as path separator).
        /// </summary>
        /// <param name="value">value object, must not be null.</param>
        /// <param name="path">Path identifying the property. Path parts are separated by dots (e.g.: "Address.Street.Length")</param>
        /// <param name="propertyValue">Property value. Must be of appropriate type.</param>
        public static void SetProperty(object value, string path, object propertyValue) {
            // Only the path is checked through ArgumentChecker; a null root object gets its own
            // message that names the path that failed.
            ArgumentChecker.CheckNotNull(path, "path");
            if (value == null) {
                throw new ArgumentException(String.Format(Resources.PropertyUtilities_PathFailedOnNullValue, path));
            }
            // For "Address.Street.Length" the loop reads Address and then Street, and the last
            // segment, Length, is set on the Street object; a one-segment path skips the loop and
            // sets the property on value itself.
            string[] propertyPathItems = path.Split ('.');
            object prevValue = null;
            for (int i = 0; i < propertyPathItems.Length - 1; ++i) {
                // This can only be reached from the second pass on, when the previous segment's
                // property held null, so propertyPathItems[i - 1] is the segment that produced the
                // null and prevValue is the object it was read from.
                if (value == null) {
                    throw new ArgumentException(String.Format(Resources.PropertyUtilities_PathFailedOnNullProperty, propertyPathItems [i], propertyPathItems [i - 1], prevValue));
                }
                prevValue = value; 
                value = GetPropertyValue(value, propertyPathItems [i]);
            }
            if (value == null) {
                throw new ArgumentException(String.Format(Resources.PropertyUtilities_PathFailedOnNullProperty, propertyPathItems [propertyPathItems.Length - 1], propertyPathItems [propertyPathItems.Length - 2], prevValue));
            }
            // The runtime type of the reached object is used, so a property declared only on a
            // derived class is still found.
            SetPropertyValue (value, value.GetType (), propertyPathItems [propertyPathItems.Length - 1], propertyValue);
        }

        /// <summary>
        /// Sets a property on a value object, identified by the path ("." as path separator). The property value is a string, therefore the method may work with numbers and enums, too.
        /// </summary>
        /// <param name="value">value object, must not be null.</param>
        /// <param name="path">Path identifying the property. Path parts are separated by dots (e.g.: "Address.Street.Length")</param>
        /// <param name="propertyValue">Property value as string. Must be of appropriate type.</param>
        public static void SetPropertyAsStringValue(object value, string path, string propertyValue) {
            // The walk is the same as in SetProperty; only the last step differs, converting the
            // string to the property's type.
            ArgumentChecker.CheckNotNull(path, "path");
            if (value == null) {
                throw new ArgumentException(String.Format(Resources.PropertyUtilities_PathFailedOnNullValue, path));
            }
            string[] propertyPathItems = path.Split ('.');
            object prevValue = null;
            for (int i = 0; i < propertyPathItems.Length - 1; ++i) {
                if (value == null) {
                    throw new ArgumentException(String.Format(Resources.PropertyUtilities_PathFailedOnNullProperty, propertyPathItems [i], propertyPathItems [i - 1], prevValue));
                }
                prevValue = value; 
                value = GetPropertyValue(value, propertyPathItems [i]);
            }
            if (value == null) {
                throw new ArgumentException(String.Format(Resources.PropertyUtilities_PathFailedOnNullProperty, propertyPathItems [propertyPathItems.Length - 1], propertyPathItems [propertyPathItems.Length - 2], prevValue));
            }
            SetPropertyValueAsString (value, value.GetType (), propertyPathItems [propertyPathItems.Length - 1], propertyValue);
        }

        /// <summary>
        /// Gets a property from a value object, identified by the path ("." as path separator).
        /// </summary>
        /// <returns>The property.</returns>
        /// <param name="value">value object from which the property is fetched. If null, an exception is raised, unless the property name is nuill or empty - then the value as is is returned (i.e. null).</param>
        /// <param name="path">Path identifying the property. Path parts are separated by dots (e.g.: "Address.Street.Length").</param>
        /// <param name="returnNullIfNotExisting">
        /// If <c>true</c> the method returns null (and does not raise an exception) if the property does not exist.<br/>
        /// If <c>false</c> an exception is raised. Applies to all types of propety names, with the exception of null or empty names (both lead to null as value, independently of <c>returnNullIfNotExisting</c>).
        /// </param>
        public static object GetProperty(object value, string path, bool returnNullIfNotExisting = false) {
                        // A null or empty path returns value unchanged, even when value is null,
                        // because this test comes before the null check.
                        if (string.IsNullOrEmpty (path)) {
                                return value;
                        }
                        if (value == null) {
                                throw new ArgumentException(String.Format(Resources.PropertyUtilities_PathFailedOnNullValue, path));
                        }
                        string[] propertyPathItems = path.Split ('.');
                        object prevValue = null;
                        // Unlike the setters, this loop reads every segment, including the last
                        // one.
                        for (int i = 0; i < propertyPathItems.Length; ++i) {
                                if (value == null) {
                                        throw new ArgumentException(String.Format(Resources.PropertyUtilities_PathFailedOnNullProperty, propertyPathItems [i], propertyPathItems [i - 1], prevValue));
                                }
                                prevValue = value; 
                                // returnNullIfNotExisting only shields a missing last segment: for
                                // "A.B.C" where A's object has no B, this returns null for B, and
                                // the next pass throws the null-property error for C.
                                value = GetPropertyValue(value, propertyPathItems [i], returnNullIfNotExisting);
                        }
                        return value;
                }

                /// <summary>
                /// Finds a property with the specified name in the specified value's properties, its sub-properties and so on. 
                /// </summary>
                /// <returns>The <code>String</code> representing the path of properties to access the property, or <code>null</code> if the property was not found.</returns>
                /// <param name="value">Value, must not be null.</param>
                /// <param name="name">Name of the property to find, must not be null.</param>
                /// <param name="ignoreCase">If <code>false</code>, only exact matching properties are found.</param>
                /// <param name="recurse">If <code>true</code>, sub-properties of the specified value are inspects; sub-properties may contain sub-sub-properties, and so on.</param>
                /// <param name="rootPath">Starting path, null by default, must not be empty.</param>
                public static String FindPropertyPath(Object value, String name, bool ignoreCase = true, bool recurse = true, string rootPath = null) {
                        return FindPropertyPath (value, name, ignoreCase, recurse, rootPath, new List<object> ());
                }

                private static String FindPropertyPath(Object value, String name, bool ignoreCase, bool recurse, string rootPath, List<object> visited) {
                        // A null or empty name ends the search with no result, and so does a null
                        // object, which includes a null sub-property reached by recursion.
                        if (string.IsNullOrEmpty (name) || value == null) {
                                return null;
                        }
                        // An object already searched is not searched again, so reference cycles end.
                        if (visited.Any (v => ReferenceEquals (v, value))) {
                                return null;
                        }
                        visited.Add (value);

			// Properties are visited in the order GetProperties returns them, and the first hit
			// wins depth-first: if Address comes before Name and Address itself has a Name,
			// searching "Name" returns "Address.Name" rather than the top-level "Name".
			var valueProperties = value.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
			foreach (var valueProperty in valueProperties) {
				// ignoreCase chooses between the current culture's case-insensitive and
				// case-sensitive comparisons, so by default "name" matches Name.
				if (valueProperty.Name.Equals(name, ignoreCase ?  StringComparison.CurrentCultureIgnoreCase :  StringComparison.CurrentCulture)) {
					if (!String.IsNullOrEmpty (rootPath)) {
						return rootPath + "." + valueProperty.Name;
					} else {
						return valueProperty.Name;
					}
                                } else if (recurse &&
                                            !valueProperty.PropertyType.IsPrimitive &&
                                            !valueProperty.PropertyType.IsEnum &&
                                            !valueProperty.IsSpecialName &&
                                            valueProperty.PropertyType != typeof(Type) &&
                                            !valueProperty.PropertyType.IsArray &&
                                            valueProperty.PropertyType != typeof(string)) {
                                        // recurse into sub-object   
                                        try {
                                                // The conditions above keep the search out of
                                                // primitives, enums, strings, arrays, Type values
                                                // and special-name properties. Exceptions from
                                                // getters, such as indexers read without an index,
                                                // fall into the empty catch, and the property counts
                                                // as a non-match.
                                                var subValue = valueProperty.GetValue (value, null);
                                                // A property that returns the object it belongs to
                                                // is skipped, which stops the simplest
                                                // self-reference from recursing endlessly.
                                                if (subValue != value) {
                                                        // The sub-path is built as rootPath plus "." plus
                                                        // the property name, so a match three levels down
                                                        // comes back as "A.B.C".
                                                        string subResult = FindPropertyPath (
                                                                                   subValue, name, ignoreCase, true,
							           String.IsNullOrEmpty (rootPath) ? valueProperty.Name : rootPath + "." + valueProperty.Name, visited);
                                                        if (subResult != null) {
                                                                return subResult;
                                                        }
                                                }
                                        } catch {}
                                }
			}
			// No property at this level or below matched; a recursive caller then goes on with its
			// next property.
			return null;
		}

                private static object GetPropertyValue(object value, string propertyName, bool returnNullIfNotExisting = false) {
			// The object's runtime type is used here; the public overload below takes the type
			// from the caller instead.
			ArgumentChecker.CheckNotNull(propertyName, "propertyName");
			if (value == null) {
				throw new ArgumentException(String.Format(Resources.PropertyUtilities_PathFailedOnNullValue, propertyName));
			}
			var valueType = value.GetType();
			return GetPropertyValue(value, valueType, propertyName, returnNullIfNotExisting);
		}

		/// <summary>
		/// Gets the property value.
		/// </summary>
		/// <returns>The property value.</returns>
		/// <param name="value">Value object.</param>
		/// <param name="valueType">Value object type.</param>
		/// <param name="propertyName">Property name. If null or empty, the method returns the value as is and ignores returnNullIfNotExisting.</param>
		/// <param name="returnNullIfNotExisting">If <c>true</c> the method returns null (and does not raise an exception) if the property does not exist.<br/>
		/// If <c>false</c> an exception is raised. Applies to all types of propety names, with the exception of null or empty names (both lead to null as value, independently of <c>returnNullIfNotExisting</c>).
		/// <returns>Returns the property, or raises an exception if it does not exist.</returns>
		public static object GetPropertyValue(object value, Type valueType, string propertyName, bool returnNullIfNotExisting = false) {
			// The lookup runs on valueType, not on value's runtime type, so passing a base type
			// limits it to what that type declares or inherits; Type.GetProperty throws
			// AmbiguousMatchException when more than one property has the name.
			ArgumentChecker.CheckNotNull(valueType, "valueType");
			var valueProperty = valueType.GetProperty(propertyName);
			if (valueProperty != null) {
				return valueProperty.GetValue(value, null);
			} else if (returnNullIfNotExisting) {
				return null;
			} else {
				throw new ArgumentException(String.Format(Resources.PropertyUtilities_PropertyNotExisting, propertyName, valueType.FullName));
			}
		}
		/// <summary>
		/// Sets the property value.
		/// </summary>
		/// <param name="value">Value object.</param>
		/// <param name="valueType">Value type.</param>
		/// <param name="propertyName">Property name.</param>
		/// <param name="propertyValue">Property value.</param>
		public static void SetPropertyValue(object value, Type valueType, string propertyName, object propertyValue) {
			ArgumentChecker.CheckNotNull(valueType, "valueType");
			// Only public properties are found, and names are compared case-sensitively; a
			// property without a public setter makes SetValue throw.
			var valueProperty = valueType.GetProperty(propertyName);
			if (valueProperty != null) {
				valueProperty.SetValue(value, propertyValue, null);
			} else {
				throw new ArgumentException(String.Format(Resources.PropertyUtilities_PropertyNotExisting, propertyName, valueType.FullName));
			}
		}
		/// <summary>
		/// Sets the property value as a string. 
		/// If the property is of type string, the string passed is the value to set (no conversion occurs), else the conversion is made - for basic types and enumerations.
		/// </summary>
		/// <param name="value">Value object.</param>
		/// <param name="valueType">Value type.</param>
		/// <param name="propertyName">Property name.</param>
		/// <param name="propertyValue">Property value as string.</param>
		public static void SetPropertyValueAsString(object value, Type valueType, string propertyName, string propertyValue) {
			ArgumentChecker.CheckNotNull(valueType, "valueType");
			var valueProperty = valueType.GetProperty(propertyName);
			if (valueProperty != null) {
				object actualPropertyValue = null;
				// The string is converted according to the property's declared type: "Green" or
				// "green" into an enum property yields that member, because Enum.Parse ignores
				// case here, and "42" into an int property becomes 42 through Convert.ChangeType.
				Type targetType = Nullable.GetUnderlyingType(valueProperty.PropertyType) ?? valueProperty.PropertyType;
				if (valueProperty.PropertyType == typeof(string)) {
					actualPropertyValue = propertyValue;
				} else if (targetType != valueProperty.PropertyType && String.IsNullOrEmpty(propertyValue)) {
					actualPropertyValue = null;
				} else if (targetType.IsEnum) {
					actualPropertyValue = Enum.Parse(targetType, propertyValue, true);
				} else if (targetType == typeof(Guid)) {
					actualPropertyValue = new Guid(propertyValue);
				} else if (typeof(IConvertible).IsAssignableFrom(targetType)) {
					// Convert.ChangeType uses the current culture, so text such as "1.5" is read
					// according to that culture's decimal separator.
					actualPropertyValue = Convert.ChangeType(propertyValue, targetType);
				}
				// For a type that is neither string, enum, Guid nor IConvertible (or a nullable
				// of these), actualPropertyValue stays null, and null is what gets set.
				valueProperty.SetValue(value, actualPropertyValue, null);
			} else {
				throw new ArgumentException(String.Format(Resources.PropertyUtilities_PropertyNotExisting, propertyName, valueType.FullName));
			}
		}
	}
}
