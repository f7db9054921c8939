using System;

namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// A static helper to create new WeakHandler instances without the need to specify generic type parameters.
    /// </summary>
    public static class WeakHandler
    {
        /// <summary>
        /// Create a new WeakHandler instance without an argument.
        /// </summary>
        /// <param name="target">The target lambda / function.</param>
        /// <param name="unregister">Optional unregister lambda.</param>
        public static WeakHandler<object, object, object, object, object> Create(Action target, Action<WeakHandler<object, object, object, object, object>> unregister = null)
        {
            return new WeakHandler<object, object, object, object, object>(target, unregister);
        }

        /// <summary>
        /// Create a new WeakHandler instance with one argument of type <typeparamref name="T1"/>.
        /// </summary>
        /// <typeparam name="T1">The first argument type.</typeparam>
        /// <param name="target">The target lambda / function.</param>
        /// <param name="unregister">Optional unregister lambda.</param>
        public static WeakHandler<T1, object, object, object, object> Create<T1>(Action<T1> target, Action<WeakHandler<T1, object, object, object, object>> unregister = null)
        {
            return new WeakHandler<T1, object, object, object, object>(target, unregister);
        }

        /// <summary>
        /// Create a new WeakHandler instance with two arguments of type <typeparamref name="T1"/> and <typeparamref name="T2"/>.
        /// </summary>
        /// <typeparam name="T1">The first argument type.</typeparam>
        /// <typeparam name="T2">The second argument type.</typeparam>
        /// <param name="target">The target lambda / function.</param>
        /// <param name="unregister">Optional unregister lambda.</param>
        public static WeakHandler<T1, T2, object, object, object> Create<T1, T2>(Action<T1, T2> target, Action<WeakHandler<T1, T2, object, object, object>> unregister = null)
        {
            return new WeakHandler<T1, T2, object, object, object>(target, unregister);
        }

        /// <summary>
        /// Create a new WeakHandler instance with three arguments of type <typeparamref name="T1"/>, <typeparamref name="T2"/> and <typeparamref name="T3"/>.
        /// </summary>
        /// <typeparam name="T1">The first argument type.</typeparam>
        /// <typeparam name="T2">The second argument type.</typeparam>
        /// <typeparam name="T3">The third argument type.</typeparam>
        /// <param name="target">The target lambda / function.</param>
        /// <param name="unregister">Optional unregister lambda.</param>
        public static WeakHandler<T1, T2, T3, object, object> Create<T1, T2, T3>(Action<T1, T2, T3> target, Action<WeakHandler<T1, T2, T3, object, object>> unregister = null)
        {
            return new WeakHandler<T1, T2, T3, object, object>(target, unregister);
        }

        /// <summary>
        /// Create a new WeakHandler instance with four arguments of type <typeparamref name="T1"/>, <typeparamref name="T2"/>, <typeparamref name="T3"/> and <typeparamref name="T4"/>.
        /// </summary>
        /// <typeparam name="T1">The first argument type.</typeparam>
        /// <typeparam name="T2">The second argument type.</typeparam>
        /// <typeparam name="T3">The third argument type.</typeparam>
        /// <typeparam name="T4">The fourth argument type.</typeparam>
        /// <param name="target">The target lambda / function.</param>
        /// <param name="unregister">Optional unregister lambda.</param>
        public static WeakHandler<T1, T2, T3, T4, object> Create<T1, T2, T3, T4>(Action<T1, T2, T3, T4> target, Action<WeakHandler<T1, T2, T3, T4, object>> unregister = null)
        {
            return new WeakHandler<T1, T2, T3, T4, object>(target, unregister);
        }

        /// <summary>
        /// Create a new WeakHandler instance with five arguments of type <typeparamref name="T1"/>, <typeparamref name="T2"/>, <typeparamref name="T3"/>, <typeparamref name="T4"/> and <typeparamref name="T5"/>.
        /// </summary>
        /// <typeparam name="T1">The first argument type.</typeparam>
        /// <typeparam name="T2">The second argument type.</typeparam>
        /// <typeparam name="T3">The third argument type.</typeparam>
        /// <typeparam name="T4">The fourth argument type.</typeparam>
        /// <typeparam name="T5">The fifth argument type.</typeparam>
        /// <param name="target">The target lambda / function.</param>
        /// <param name="unregister">Optional unregister lambda.</param>
        public static WeakHandler<T1, T2, T3, T4, T5> Create<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> target, Action<WeakHandler<T1, T2, T3, T4, T5>> unregister = null)
        {
            return new WeakHandler<T1, T2, T3, T4, T5>(target, unregister);
        }
    }
}
