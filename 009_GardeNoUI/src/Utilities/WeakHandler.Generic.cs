using System;
using System.Reflection;

namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// An event handler that holds its target only weakly: Invoke calls the target while its object lives; once it is
    /// collected, Invoke calls the unregister action (which removes this handler from the event) instead.
    /// Unused type arguments are object; Invoke has one overload per argument count.
    /// </summary>
    public class WeakHandler<T1, T2, T3, T4, T5>
    {
        private readonly WeakReference _target;
        private readonly MethodInfo _method;
        private readonly Action<WeakHandler<T1, T2, T3, T4, T5>> _unregister;

        private WeakHandler(Delegate target, Action<WeakHandler<T1, T2, T3, T4, T5>> unregister)
        {
            _target = target.Target == null ? null : new WeakReference(target.Target);
            _method = target.Method;
            _unregister = unregister;
        }

        public WeakHandler(Action target, Action<WeakHandler<T1, T2, T3, T4, T5>> unregister) : this((Delegate)target, unregister) { }
        public WeakHandler(Action<T1> target, Action<WeakHandler<T1, T2, T3, T4, T5>> unregister) : this((Delegate)target, unregister) { }
        public WeakHandler(Action<T1, T2> target, Action<WeakHandler<T1, T2, T3, T4, T5>> unregister) : this((Delegate)target, unregister) { }
        public WeakHandler(Action<T1, T2, T3> target, Action<WeakHandler<T1, T2, T3, T4, T5>> unregister) : this((Delegate)target, unregister) { }
        public WeakHandler(Action<T1, T2, T3, T4> target, Action<WeakHandler<T1, T2, T3, T4, T5>> unregister) : this((Delegate)target, unregister) { }
        public WeakHandler(Action<T1, T2, T3, T4, T5> target, Action<WeakHandler<T1, T2, T3, T4, T5>> unregister) : this((Delegate)target, unregister) { }

        public void Invoke() => Call();
        public void Invoke(T1 a1) => Call(a1);
        public void Invoke(T1 a1, T2 a2) => Call(a1, a2);
        public void Invoke(T1 a1, T2 a2, T3 a3) => Call(a1, a2, a3);
        public void Invoke(T1 a1, T2 a2, T3 a3, T4 a4) => Call(a1, a2, a3, a4);
        public void Invoke(T1 a1, T2 a2, T3 a3, T4 a4, T5 a5) => Call(a1, a2, a3, a4, a5);

        private void Call(params object[] args)
        {
            object target = null;
            if (_target != null && (target = _target.Target) == null)
            {
                _unregister?.Invoke(this);
                return;
            }
            _method.Invoke(target, args);
        }
    }
}
