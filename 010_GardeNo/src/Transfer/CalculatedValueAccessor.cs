using GardeNo.Utilities;
using System;

namespace GardeNo.Transfer
{
    /// <summary>
    /// Provides a key/value accessor for a <see cref="AbstractDeepTO"/>.
    /// </summary>
    /// <typeparam name="T">Type of the basis <see cref="AbstractDeepTO"/>.</typeparam>
    public class CalculatedValueAccessor<T> : IKeyValueAccessor where T : AbstractDeepTO
    {
        /// <summary>
        /// Base object of this key/value accessor.
        /// </summary>
        private readonly T baseObject;

        /// <summary>
        /// List of delegates that will be usedd to calculate a value for a specified key.
        /// </summary>
        private readonly CalculateValueDelegate<T>[] calculateValueDelegates;

        /// <summary>
        /// Creates a new <see cref="CalculatedValueAccessor{T}"/>.
        /// </summary>
        /// <param name="baseObject">Base object of this key/value accessor.</param>
        /// <param name="calculateValueDelegates">List of delegates that will be usedd to calculate a value for a specified key.</param>
        public CalculatedValueAccessor(T baseObject, params CalculateValueDelegate<T>[] calculateValueDelegates)
        {
            ArgumentChecker.CheckNotNull(baseObject, nameof(baseObject));
            ArgumentChecker.CheckNotNull(calculateValueDelegates, nameof(calculateValueDelegates));

            // Each delegate is checked up front so GetValue can call them without null tests; the
            // message names the failing index, e.g. "calculateValueDelegates[2]".
            for (int i = 0; i < calculateValueDelegates.Length; i++)
            {
                ArgumentChecker.CheckNotNull(calculateValueDelegates[i], $"{nameof(calculateValueDelegates)}[{i}]");
            }

            this.baseObject = baseObject;
            this.calculateValueDelegates = calculateValueDelegates;
        }

        /// <see cref="IKeyValueAccessor.ContainsKey(string)"/>
        public bool ContainsKey(string key)
        {
            // A key whose value resolves to null counts as missing, even when a property
            // definition with that name exists.
            return GetValue(key) != null;
        }

        /// <see cref="IKeyValueAccessor.GetValue(string)"/>
        public object GetValue(string key)
        {
            // Delegates are asked in the order given and the first non-null answer wins; null
            // means "not handled here", so a delegate cannot report a real null value.
            foreach (var calculateValueDelegate in calculateValueDelegates)
            {
                var value = calculateValueDelegate(baseObject, key);
                if (value != null)
                {
                    return value;
                }
            }

            // Fallback when no delegate answered, including when the delegate list is empty.
            return GetValue(baseObject, key);
        }

        /// <summary>
        /// Gets a value from the specified <see cref="AbstractDeepTO"/> for the specified key.
        /// </summary>
        /// <param name="baseTO">Base <see cref="AbstractDeepTO"/>.</param>
        /// <param name="key">Key to get value for.</param>
        public static object GetValue(T baseTO, string key)
        {
            ArgumentChecker.CheckNotNull(baseTO, nameof(baseTO));

            object result = null;
            if (baseTO is IArgumentAccessible argumentAccessible)
            {
                // Argument values take precedence; the property definition is only consulted when
                // this yields null.
                result = argumentAccessible.GetArgumentValue(key, true);
            }

            if (result is null)
            {
                // Lookup is case-sensitive and covers only definitions registered for the exact
                // runtime type, not those of its base types.
                var def = PropertyDefinition.GetPropertyDefinition(baseTO.GetType(), key);
                if (def != null)
                {
                    result = baseTO.GetPropertyValue(def);
                }

            }

            return result;
        }
    }
}
