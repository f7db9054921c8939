/*
 * Mirrors the value of a WPF dependency property on a control into a boolean state. A subclass
 * calls RegisterForDependencyProperty with a control, a property and a handler that computes the
 * new value. The handler is wrapped in a delegate that reaches it only through a WeakReference,
 * and that wrapper is what gets subscribed to the property's value changes. Each registration is
 * kept in an entry array, which also holds the handler strongly, so the handler lives as long as
 * this state. The finalizer uses the stored wrappers to unsubscribe.
 */
namespace GardeNo.UI.States {
    using System;
    using System.Windows;
    using System.ComponentModel;
    using GardeNo.States;
    using GardeNo.Utilities;
    using GardeNo.Utilities.Extensions;


    public abstract class AbstractDependencyPropertyBooleanState : AbstractBooleanState {
        /// ---------------------------------------------------------------------
        private EventHandlerEntry[] _registrations = new EventHandlerEntry[0];


        /// ---------------------------------------------------------------------
        protected AbstractDependencyPropertyBooleanState() {}
        /// ---------------------------------------------------------------------
        ~AbstractDependencyPropertyBooleanState() {
            // Removes exactly the wrapper delegates that were subscribed, since RemoveValueChanged
            // only matches the same delegate instance that AddValueChanged received.
            foreach(EventHandlerEntry eventHandlerEntry in _registrations) {
                eventHandlerEntry.descriptor.RemoveValueChanged(
                    eventHandlerEntry.dependencyObject, eventHandlerEntry.registeredHandler
                );
            }
        }


        /// ---------------------------------------------------------------------
        protected void RegisterForDependencyProperty(DependencyObject control, DependencyProperty property, EventHandler eventHandler) {
            ArgumentChecker.CheckNotNull(control, "control");
            ArgumentChecker.CheckNotNull(property, "property");
            ArgumentChecker.CheckNotNull(eventHandler, "eventHandler");

            // The descriptor is looked up for the property's own owner type, so attached
            // properties such as Validation.HasError resolve as well as the control's own
            // properties.
            DependencyPropertyDescriptor dependencyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(
                property, property.OwnerType
            );
            EventHandlerEntry eventHandlerEntry = new EventHandlerEntry {
                descriptor       = dependencyPropertyDescriptor,
                dependencyObject = control,
                eventHandler     = eventHandler,
                registeredHandler = CreateWeakHandler(eventHandler)
            };
            // The entry keeps the descriptor, target object and wrapper together, so the finalizer
            // can later undo this exact subscription.
            _registrations = _registrations.Add(eventHandlerEntry);
            // Only the weak wrapper is handed to the descriptor, so that subscription does not by
            // itself keep the caller's handler alive.
            dependencyPropertyDescriptor.AddValueChanged(control, eventHandlerEntry.registeredHandler);
            // Runs the handler once right away, so the state holds the property's current value
            // before any change has happened.
            eventHandler(control, new EventArgs());
        }


        /// ---------------------------------------------------------------------
        private static EventHandler CreateWeakHandler(EventHandler eventHandler) {
            WeakReference weakHandler = new WeakReference(eventHandler);
            // Once the handler has been collected, the wrapper stays subscribed but does nothing
            // when it is called.
            return (sender, e) => {
                EventHandler target = weakHandler.Target as EventHandler;
                if(target != null) {
                    target(sender, e);
                }
            };
        }


        /// ---------------------------------------------------------------------
        private sealed class EventHandlerEntry {
            /// -----------------------------------------------------------------
            public DependencyPropertyDescriptor descriptor;
            /// -----------------------------------------------------------------
            public DependencyObject             dependencyObject;
            /// -----------------------------------------------------------------
            public EventHandler                 eventHandler;
            /// -----------------------------------------------------------------
            public EventHandler                 registeredHandler;
        }
    }
}
