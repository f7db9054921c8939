/*
 * Derives a boolean from a property of an object that raises PropertyChanged. The constructor
 * subscribes to the target and evaluates once. After that, each PropertyChanged from the target
 * and each change to Target or PropertyName calls Check. Check reads the property by reflection
 * along a dotted path and hands the result to the subclass's CalculateStateValue. SetValue raises
 * StateChanged only when the computed bool differs from the stored one.
 */
using System;
using System.ComponentModel;
using GardeNo.Utilities;

namespace GardeNo.States
{
    public abstract class AbstractPropertyValueState : AbstractBooleanState
    {
        #region Fields

        private INotifyPropertyChanged source;
        private String                 propertyName;

        #endregion
        #region Implementation


        #region Implementation of AbstractBooleanState methods

        /// <summary>
        /// Maps the raw property value, which may be null, to the state's bool. The constructor
        /// already calls it, so an override runs before the subclass constructor body has executed.
        /// </summary>
        protected abstract bool CalculateStateValue(object propertyValue);

        #endregion


        /// <summary>
        /// Both arguments must be non-null. The handler is attached before Check, so the value
        /// follows the target from construction on.
        /// </summary>
        public AbstractPropertyValueState(INotifyPropertyChanged target, string propertyName)
        {
            ArgumentChecker.CheckNotNull(target,       "target");
            ArgumentChecker.CheckNotNull(propertyName, "propertyName");

            this.source = target;
            this.propertyName = propertyName;

            target.PropertyChanged += OnSourcePropertyChanged;

            Check();
        }

        #endregion


        #region Public properties

        public INotifyPropertyChanged Target
        {
            get { return this.source; }
            // Replacing the target moves the PropertyChanged subscription to the new target
            // and re-evaluates the value.
            set {
                ArgumentChecker.CheckNotNull(value, "value");

                source.PropertyChanged -= OnSourcePropertyChanged;
                source = value;
                source.PropertyChanged += OnSourcePropertyChanged;

                Check();
            }
        }
        public String PropertyName
        {
            get { return this.propertyName; }
            // Only the path changes here. The subscription stays on the same target, because the
            // handler listens to every property of that target.
            set {
                ArgumentChecker.CheckNotNull(value, "value");

                propertyName = value;

                Check();
            }
        }

        #endregion


        #region Public methods

        public void Check()
        {
            // An empty PropertyName makes v the target object itself.
            var v = GetPropertyValue(Target, PropertyName);

            SetValue(CalculateStateValue(v));
        }

        /// <summary>
        /// The event's property name is ignored, so a change to any property of the target
        /// re-evaluates the state.
        /// </summary>
        private void OnSourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Check();
        }

		#region Static methods

		/// <summary>
		/// Walks a dotted path one segment at a time. For "Address.City", Split gives two segments:
		/// the loop reads Address from root, then City from that result, and returns City. A null
		/// or empty path returns root unchanged. A null root with a non-empty path throws
		/// ArgumentException.
		/// </summary>
		private static object GetPropertyValue(object root, string property)
		{
			if (property == null
	         || string.IsNullOrEmpty(property))
				return (root);

			if (root == null) throw new ArgumentException(string.Format("Unable to retrieve property {0}.", property));

			var properties = property.Split('.');
			object parent  = null;
			
			for (var i = 0; i < properties.Length; i++)
			{
				// At i == 0, root cannot be null because of the check above, so properties[i - 1]
				// is only read from the second segment on.
				if (root == null) throw new ArgumentException(string.Format("Could not find property '{0}'. Property '{1}' was null, so obviously did not have any property named '{0}'. Complete propertychain that was being evaluated is '{2}'.", properties[i], properties[i - 1], parent));

				parent = root;
				root = GetObjectPropertyValue(root, properties[i]);
			}
			return (root);
		}
		/// <summary>
		/// Gets a property using reflection.
		/// </summary>
		/// <param name="o">Object from which to retrieve a property.</param>
		/// <param name="propertyName">The propertyname from which to retrieve a value.</param>

		private static object GetObjectPropertyValue(object o, string propertyName)
		{
            ArgumentChecker.CheckNotNull(propertyName, "propertyName");

            if (o == null) throw new ArgumentException(string.Format("Unable to retrieve property {0}.", propertyName));

			// Looks the name up with Type.GetProperty on the runtime type, so only public
			// properties are found. An unknown name throws ArgumentException instead of returning
			// null.
			var type = o.GetType();
			var info = type.GetProperty(propertyName);

			if (info != null) return info.GetValue(o, null);
			else throw new ArgumentException(string.Format("Could not find property {0} in object type '{1}'.", propertyName, type.FullName));
		}

        #endregion

        #endregion
    }
}
