using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Markup.Primitives;
using GardeNo.UI;
using GardeNo.Utilities;

namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// Contains dependency object extension methods
    /// </summary>
    public static class DependencyObjectExtension
    {
        #region Methods



        /// <summary>
        /// Gets the window.
        /// </summary>
        /// <param name="dependencyObject">The dependency object.</param>
        /// <returns></returns>
        public static Window GetParentWindow(this DependencyObject dependencyObject)
        {
            ArgumentChecker.CheckNotNull(dependencyObject, nameof(dependencyObject));

            var current = dependencyObject;
            // The walk follows the logical tree only. An element whose logical parent chain does
            // not reach a Window returns null.
            while (current != null && !(current is Window))
            {
                current = LogicalTreeHelper.GetParent(current);
            }

            return current as Window;
        }


        /// <summary>
        /// Updates the binding target for the control.
        /// </summary>
        /// <param name="control">The control with the bindings.</param>
        /// <param name="recursive">if set to <c>true</c>, all child controls will be included.</param>
        public static void UpdateBindingTarget(this DependencyObject control, bool recursive = false)
        {
            ArgumentChecker.CheckNotNull(control, nameof(control));

            foreach (var property in control.GetDependencyProperties())
            {
                var bindingExpression = BindingOperations.GetBindingExpression(control, property);
                if (bindingExpression != null)
                {
                    bindingExpression.UpdateTarget();
                }
            }

            if (recursive)
            {
                foreach (object child in LogicalTreeHelper.GetChildren(control))
                {
                    if (child is DependencyObject)
                    {
                        UpdateBindingTarget((DependencyObject)child, true);
                    }
                }
            }
        }



        /// <summary>
        /// Updates the binding source for the control.
        /// </summary>
        /// <param name="control">The control with the bindings.</param>
        /// <param name="recursive">if set to <c>true</c>, all child controls will be included.</param>
        public static void UpdateBindingSource(this DependencyObject control, bool recursive = false)
        {
            ArgumentChecker.CheckNotNull(control, nameof(control));

            foreach (var property in control.GetDependencyProperties())
            {
                var bindingExpression = BindingOperations.GetBindingExpression(control, property);
                if (bindingExpression != null)
                {
                    // Old errors are cleared before pushing, so that only errors raised by this
                    // update remain.
                    Validation.ClearInvalid(bindingExpression);
                    bindingExpression.UpdateSource();
                }
            }

            if (recursive)
            {
                foreach (object child in LogicalTreeHelper.GetChildren(control))
                {
                    if (child is DependencyObject)
                    {
                        UpdateBindingSource((DependencyObject)child, true);
                    }
                }
            }
        }



        /// <summary>
        /// Determines whether [has validation errors] [the specified control].
        /// </summary>
        /// <param name="control">The control.</param>
        /// <param name="recursive">if set to <c>true</c>, all child controls will be included.</param>
        /// <returns>
        /// <c>true</c> if the control has validation errors; otherwise <c>false</c>.
        /// </returns>
        public static bool HasValidationErrors(this DependencyObject control, bool recursive = false)
        {
            ArgumentChecker.CheckNotNull(control, nameof(control));

            if (Validation.GetHasError(control))
            {
                return true;
            }

            if (recursive)
            {
                foreach (var child in LogicalTreeHelper.GetChildren(control))
                {
                    var dependencyObject = child as DependencyObject;
                    if (dependencyObject != null)
                    {
                        // The search stops at the first child subtree that has an error.
                        if (HasValidationErrors(dependencyObject, true))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }



        /// <summary>
        /// Gets the validation errors.
        /// </summary>
        /// <param name="control">The control.</param>
        /// <param name="recursive">if set to <c>true</c>, all child controls will be included.</param>
        /// <returns>
        /// All occurred validation errors.
        /// </returns>
        public static IList<ValidationError> GetValidationErrors(this DependencyObject control, bool recursive = false)
        {
            ArgumentChecker.CheckNotNull(control, nameof(control));

            var errors = new List<ValidationError>();
            GetValidationErrors(control, errors, recursive);
            return errors;
        }



        /// <summary>
        /// This collects errors depth-first into the shared list, so parent errors come before
        /// those of their children.
        /// </summary>
        private static void GetValidationErrors(DependencyObject d, IList<ValidationError> errors, bool recursive)
        {
            if (Validation.GetHasError(d))
            {
                foreach (ValidationError error in Validation.GetErrors(d))
                {
                    errors.Add(error);
                }
            }

            if (recursive)
            {
                foreach (object child in LogicalTreeHelper.GetChildren(d))
                {
                    if (child is DependencyObject)
                    {
                        GetValidationErrors((DependencyObject)child, errors, true);
                    }
                }
            }
        }



        /// <summary>
        /// Clears all assigned bindings.
        /// </summary>
        /// <param name="element">The element to clear all bindings from.</param>
        public static void ClearAllBindings(this DependencyObject element)
        {
            ArgumentChecker.CheckNotNull(element, nameof(element));

            // Bindings are cleared on the element first and then, always recursively, on every
            // logical child.
            BindingOperations.ClearAllBindings(element);
            foreach (object child in LogicalTreeHelper.GetChildren(element))
            {
                if (child is DependencyObject)
                {
                    ClearAllBindings((DependencyObject)child);
                }
            }
        }



        /// <summary>
        /// Gets the assigned bindings.
        /// </summary>
        /// <param name="element">The element to get all the assigned bindings from.</param>
        /// <returns>
        /// The assigned bindings.
        /// </returns>
        public static IList<BindingBase> GetBindingObjects(this DependencyObject element)
        {
            var bindingObjects = new List<BindingBase>();

            var properties = new List<DependencyProperty>();
            // Dependency and attached properties are both collected. A property listed by both
            // helpers is examined only once, so each binding appears once.
            properties.AddRange(element.GetDependencyProperties());
            properties.AddRange(element.GetAttachedProperties());

            foreach (var property in properties.Distinct())
            {
                var bindingBase = BindingOperations.GetBindingBase(element, property);
                if (bindingBase != null)
                {
                    bindingObjects.Add(bindingBase);
                }
            }

            return bindingObjects;
        }



        /// <summary>
        /// Returns an enumeration of dependency properties for the element.
        /// </summary>
        /// <param name="element">The element to enumerate dependency properties from.</param>
        /// <returns>
        /// Dependency properties for the given element.
        /// </returns>
        public static IList<DependencyProperty> GetDependencyProperties(this DependencyObject element)
        {
            var properties = new List<DependencyProperty>();
            // MarkupWriter lists only the properties that serialization would write, typically
            // those set locally or bound. Properties left at their default values are not
            // returned.
            var markupObject = MarkupWriter.GetMarkupObjectFor(element);
            foreach (var markupProperty in markupObject.Properties)
            {
                if (markupProperty.DependencyProperty != null)
                {
                    properties.Add(markupProperty.DependencyProperty);
                }
            }

            return properties;
        }



        /// <summary>
        /// Returns a list of dependency properties that are marked as attached properties.
        /// </summary>
        /// <param name="element">The element to examine.</param>
        /// <returns>
        /// The dependency properties for the element.
        /// </returns>
        public static IList<DependencyProperty> GetAttachedProperties(this DependencyObject element)
        {
            var properties = new List<DependencyProperty>();
            var markupObject = MarkupWriter.GetMarkupObjectFor(element);
            foreach (var markupProperty in markupObject.Properties)
            {
                if (markupProperty.IsAttached)
                {
                    // Only attached properties are collected here. Their DependencyProperty is
                    // added without a null check.
                    properties.Add(markupProperty.DependencyProperty);
                }
            }

            return properties;
        }



        /// <summary>
        /// Returns an enumeration of the root element and its children.
        /// </summary>
        /// <param name="root">The dependency object.</param>
        /// <returns>
        /// The root dependency object and its children.
        /// </returns>
        public static IEnumerable<DependencyObject> GetAllChilds(this DependencyObject root)
        {
            ArgumentChecker.CheckNotNull(root, nameof(root));

            // The root itself is not returned, despite the summary. Only descendants come back, in
            // depth-first pre-order. Evaluation is lazy, so the null check runs only on first
            // enumeration.
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                yield return child;

                foreach (var grandchild in child.GetAllChilds())
                {
                    yield return grandchild;
                }
            }
        }
        #endregion Methods
    }
}
