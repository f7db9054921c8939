using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.UI.Base
{
    /// <summary>
    /// Base of the UI features and dialog cores: notifies property changes and gets its services from the
    /// page controller's service locator; setting <see cref="ServiceLocator"/> calls <see cref="Initialize"/>.
    /// </summary>
    public abstract class AbstractFeature : AbstractTO
    {
        private IServiceManager serviceLocator;

        public IServiceManager ServiceLocator
        {
            get { return serviceLocator; }
            set
            {
                serviceLocator = value;
                Initialize();
            }
        }

        /// <summary>Called once the service locator is set; register or look up services here.</summary>
        protected virtual void Initialize() { }
    }
}
