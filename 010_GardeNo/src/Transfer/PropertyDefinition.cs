using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace GardeNo.Transfer
{
    /// <summary>
    /// Anything that needs to fully support property definitions.
    /// </summary>
    public class PropertyDefinition
    {
        /// <summary>
        /// The empty constant list temporary <see cref="PropertyDefinition"/>s.
        /// </summary>
        [IgnoreDataMember]
        private static readonly PropertyDefinition[] EMPTY_DEFINITIONS = Array.Empty<PropertyDefinition>();

        /// <summary>
        /// The synchronization delegate of this class.
        /// </summary>
        private static readonly object classLockObject = new object();

        /// <summary>
        /// Protected assignment of property definitions and their owning types.
        /// </summary>
        private static readonly Dictionary<Type, PropertyDefinition[]> owningPropertyDefinitions = new Dictionary<Type, PropertyDefinition[]>();

        /// <summary>
        /// <see cref="PropertyName"/> of this definition.
        /// </summary>
        private readonly string propertyName;

        /// <summary>
        /// <see cref="PropertyName"/> of dependent properties of this definition.
        /// </summary>
        private readonly string[] dependentProperties;

        /// <summary>
        /// Type of this definition.
        /// </summary>
        private readonly Type propertyType;

        /// <summary>
        /// Type of the <see cref="AbstractDeepTO"/> owning this definition.
        /// </summary>
        private readonly Type owningType;

        /// <summary>
        /// Local index of this <see cref="PropertyDefinition"/> in <see cref="owningPropertyDefinitions"/>.
        /// </summary>
        private readonly int localIndex;

        /// <summary>
        /// Cached value of the global index.
        /// </summary>
        private int cachedIndex = -1;

        /// <summary>
        /// Factory method creating the default value.
        /// </summary>
        private readonly Delegate defaultValueFactoryMethod;

        /// <summary>
        /// Creates a new <see cref="PropertyDefinition"/>.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="propertyType">Type of the property value.</param>
        /// <param name="owningType">Type of the <see cref="AbstractDeepTO"/>.</param>
        /// <param name="defaultValueFactoryMethod">
        /// An optional delegate that invokes the factory-method creating the
        /// default value. This delegate is used every time when <see cref="DefaultValue"/>
        /// is requested. If omitted the default value of the property type will be assumed.
        /// </param>
        /// <param name="dependentProperties">
        /// An optional list of dependent properties.
        /// </param>
        private PropertyDefinition(string propertyName, Type propertyType, Type owningType, Delegate defaultValueFactoryMethod = null, params string[] dependentProperties)
        {

            // Each new instance registers itself in the static table; the constructor is private
            // so registration only happens through Register.
            ArgumentChecker.CheckNotNull(propertyName, nameof(propertyName));
            ArgumentChecker.CheckNotNull(propertyType, nameof(propertyType));
            ArgumentChecker.CheckNotNull(owningType, nameof(owningType));
            if (defaultValueFactoryMethod is not null)
            {
                // DefaultValue calls the factory with no arguments through DynamicInvoke, so any
                // parameter would make that call fail.
                ArgumentChecker.CheckTrue(defaultValueFactoryMethod.Method.GetParameters().Length < 1, $"Default value factory method must not accept any parameter.");
            }
            if (dependentProperties is not null)
            {
                for (int i = 0; i < dependentProperties.Length; i++)
                {
                    ArgumentChecker.CheckNotNull(dependentProperties[i], $"{nameof(dependentProperties)}[{i}]");
                }
            }

            this.propertyName = propertyName;
            this.dependentProperties = dependentProperties;
            this.propertyType = propertyType;
            this.owningType = owningType;
            this.defaultValueFactoryMethod = defaultValueFactoryMethod;

            lock (classLockObject)
            {
                // Names must be unique per owning type; a second registration of the same name
                // throws. The same name may still be used by a base type.
                if (owningPropertyDefinitions.ContainsKey(owningType))
                {
                    PropertyDefinition[] ownedDefinitions = owningPropertyDefinitions[owningType];
                    if (ownedDefinitions.Any((i) => i.PropertyName.Equals(propertyName)))
                    {
                        throw new ArgumentException($"Property '{propertyName}' has been already registered for type '{owningType}'!");
                    }
                    // The local index is the position in the owning type's array, assigned in
                    // registration order, e.g. the third definition registered for a type gets 2.
                    localIndex = ownedDefinitions.Length;
                    owningPropertyDefinitions[owningType] = ownedDefinitions.Add(this);
                }
                else
                {
                    localIndex = 0;
                    owningPropertyDefinitions.Add(owningType, new PropertyDefinition[] { this });
                }
            }
        }

        #region registration methods

        /// <summary>
        /// Registers a new <see cref="PropertyDefinition"/> for the given owning type.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="propertyType">Type of the property value.</param>
        /// <param name="owningType">Type of the <see cref="AbstractDeepTO"/>.</param>
        /// <param name="defaultValue">
        /// An optional default value for the property used each time when the value of the
        /// property is unknown. Also used when a "reset-operation" is executed on the
        /// property.
        /// </param>
        /// <param name="dependentProperties">
        /// An optional list of dependent properties.
        /// </param>
        /// <returns>
        /// A new instance of the <see cref="PropertyDefinition"/> class.
        /// </returns>
        public static PropertyDefinition Register(string propertyName, Type propertyType, Type owningType, object defaultValue = null, params string[] dependentProperties)
        {
            // A null default leaves the factory unset, so DefaultValue returns null and not a
            // null-producing delegate.
            if (defaultValue is null)
            {
                return new PropertyDefinition(propertyName, propertyType, owningType, null, dependentProperties);
            }
            // Wraps the single given object; every request returns that object, so a mutable
            // default would be shared by all users.
            return new PropertyDefinition(propertyName, propertyType, owningType, new Func<object>(new ConstantValueFactory(defaultValue).CreateNew), dependentProperties);
        }

        /// <summary>
        /// Registers a new <see cref="PropertyDefinition"/> for the given owning type.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="propertyType">Type of the property value.</param>
        /// <param name="owningType">Type of the <see cref="AbstractDeepTO"/>.</param>
        /// <param name="defaultValueFactoryMethod">
        /// An optional delegate that invokes the factory-method creating the
        /// default value. This delegate is used every time when <see cref="DefaultValue"/>
        /// is requested. If omitted the default value of the property type will be assumed.
        /// </param>
        /// <param name="dependentProperties">
        /// An optional list of dependent properties.
        /// </param>
        /// <returns>
        /// A new instance of the <see cref="PropertyDefinition"/> class.
        /// </returns>
        public static PropertyDefinition Register(string propertyName, Type propertyType, Type owningType, Func<object> defaultValueFactoryMethod, params string[] dependentProperties)
        {
            return new PropertyDefinition(propertyName, propertyType, owningType, defaultValueFactoryMethod, dependentProperties);
        }

        /// <summary>
        /// Registers a new <see cref="PropertyDefinition"/> for the given owning type.
        /// </summary>
        /// <typeparam name="TPropertyType">Type of the property value.</typeparam>
        /// <typeparam name="TOwningType">Type of the <see cref="AbstractDeepTO"/>.</typeparam>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="defaultValue">
        /// An optional default value for the property used each time when the value of the
        /// property is unknown. Also used when a "reset-operation" is executed on the
        /// property.
        /// </param>
        /// <param name="dependentProperties">
        /// An optional list of dependent properties.
        /// </param>
        /// <returns>
        /// A new instance of the <see cref="PropertyDefinition"/> class.
        /// </returns>
        // Preferred over the factory overload when a plain null is passed as default value.
        [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public static PropertyDefinition Register<TPropertyType, TOwningType>(string propertyName, TPropertyType defaultValue = default, params string[] dependentProperties)
        {
            // Casting to object keeps the constant path; the default of a value type, e.g. 0, is
            // not null and is therefore stored as a constant default.
            return Register(propertyName, typeof(TPropertyType), typeof(TOwningType), (object)defaultValue, dependentProperties);
        }

        /// <summary>
        /// Registers a new <see cref="PropertyDefinition"/> for the given owning type.
        /// </summary>
        /// <typeparam name="TPropertyType">Type of the property value.</typeparam>
        /// <typeparam name="TOwningType">Type of the <see cref="AbstractDeepTO"/>.</typeparam>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="defaultValueFactoryMethod">
        /// An optional delegate that invokes the factory-method creating the
        /// default value. This delegate is used every time when <see cref="DefaultValue"/>
        /// is requested. If omitted the default value of the property type will be assumed.
        /// </param>
        /// <param name="dependentProperties">
        /// An optional list of dependent properties.
        /// </param>
        /// <returns>
        /// A new instance of the <see cref="PropertyDefinition"/> class.
        /// </returns>
        public static PropertyDefinition Register<TPropertyType, TOwningType>(string propertyName, Func<TPropertyType> defaultValueFactoryMethod, params string[] dependentProperties)
        {
            return new PropertyDefinition(propertyName, typeof(TPropertyType), typeof(TOwningType), defaultValueFactoryMethod, dependentProperties);
        }
        #endregion

        #region retrieval methods

        /// <summary>
        /// Gets the list of <see cref="PropertyDefinition"/>s of the certain type. This is a simple 
        /// list of the owner's <see cref="PropertyDefinition"/>s.
        /// </summary>
        /// <param name="owningType">Type of the <see cref="AbstractDeepTO"/>.</param>
        /// <returns>
        /// The list of <see cref="PropertyDefinition"/>s for the given type.
        /// </returns>
        public static PropertyDefinition[] GetPropertyDefinitions(Type owningType)
        {
            ArgumentChecker.CheckNotNull(owningType, nameof(owningType));
            lock (classLockObject)
            {
                if (owningPropertyDefinitions.ContainsKey(owningType))
                {
                    // Returns the stored array itself; callers must not modify it.
                    return owningPropertyDefinitions[owningType];
                }
                else
                {
                    return EMPTY_DEFINITIONS;
                }
            }
        }

        public static PropertyDefinition GetPropertyDefinition(Type owningType, string propertyName, bool ignoreCase = false)
        {
            ArgumentChecker.CheckNotNull(owningType, nameof(owningType));
            ArgumentChecker.CheckNotNull(propertyName, nameof(propertyName));
            // Only the owning type's own definitions are searched, not those of base types.
            return GetPropertyDefinitions(owningType).FirstOrDefault((i) => i.PropertyName.Equals(propertyName, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        }

        /// <summary>
        /// Gets the complete list of <see cref="PropertyDefinition"/>s of the certain type and all
        /// of its base types.
        /// </summary>
        /// <param name="owningType">Type of the <see cref="AbstractDeepTO"/>.</param>
        /// <returns>
        /// The list of <see cref="PropertyDefinition"/>s for the given type and its base types.
        /// </returns>
        public static PropertyDefinition[] GetAllPropertyDefinitions(Type owningType)
        {
            lock (classLockObject)
            {
                ArgumentChecker.CheckNotNull(owningType, nameof(owningType));

                Type current = owningType;
                List<PropertyDefinition> complete = new List<PropertyDefinition>();

                // Walks up to object, inserting each base's definitions in front, so the result
                // runs from the top base type down to owningType in local index order.
                while (current is not null)
                {
                    if (owningPropertyDefinitions.ContainsKey(current))
                    {
                        complete.InsertRange(0, owningPropertyDefinitions[current]);
                    }

                    current = current.BaseType;
                }

                return complete.ToArray();
            }
        }

        #endregion

        #region properties

        /// <summary>
        /// Name of the property.
        /// </summary>
        public string PropertyName
        {
            get { return propertyName; }
        }

        /// <summary>
        /// names of the dependant properties, when the value of this property changes.
        /// </summary>
        public IEnumerable<string> DependentPropertyNames
        {
            get { return dependentProperties; }
        }

        /// <summary>
        /// Type of the value of the property.
        /// </summary>
        public Type PropertyType
        {
            get { return propertyType; }
        }

        /// <summary>
        /// Type of the <see cref="AbstractDeepTO"/>.
        /// </summary>
        public Type OwningType
        {
            get { return owningType; }
        }

        /// <summary>
        /// An optional default value for the property used each time when the value of the property
        /// is unknown. Also used when a "reset-operation" is executed on the property.
        /// </summary>
        public object DefaultValue
        {
            get
            {
                if (defaultValueFactoryMethod is null)
                {
                    return null;
                }
                // A fresh call on every read; with a factory each read may produce a new object.
                object result = defaultValueFactoryMethod.DynamicInvoke();
                // Enforces the declared type at read time rather than at registration; a factory
                // returning null fails this check, since IsInstanceOfType is false for null.
                ArgumentChecker.CheckTrue(PropertyType.IsInstanceOfType(result), "Default value '{0}' is not compatible with this {1}!", this, PropertyType);
                return result;
            }
        }

        /// <summary>
        /// Local property index of this <see cref="PropertyDefinition"/>. To get the global
        /// index of this property, use <see cref="PropertyIndex"/>.
        /// </summary>
        public int LocalPropertyIndex
        {
            get { return localIndex; }
        }

        /// <summary>
        /// Global property index of this <see cref="PropertyDefinition"/>.
        /// </summary>
        public int PropertyIndex
        {
            get
            {
                // -1 marks "not yet computed". Computed once and then cached; definitions
                // registered on a base type afterwards are not reflected.
                if (cachedIndex < 0)
                {
                    int index = 0;
                    lock (classLockObject)
                    {
                        // Global index = all definitions on every base type + local index, e.g.
                        // with 3 on the base and localIndex 1 the result is 4, matching positions
                        // in GetAllPropertyDefinitions.
                        for (Type type = OwningType.BaseType; type is not null; type = type.BaseType)
                        {
                            if (owningPropertyDefinitions.ContainsKey(type))
                            {
                                index += owningPropertyDefinitions[type].Length;
                            }
                        }
                        cachedIndex = index + localIndex;
                    }
                }
                return cachedIndex;
            }
        }
        #endregion


    }
}
