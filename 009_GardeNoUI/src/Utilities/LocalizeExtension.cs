using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xaml;

using GardeNo.Logging;
using GardeNo.Utilities;
using GardeNo.Utilities.Extensions;

namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// Creates a value that is assignable as value for <see cref="DependencyProperty"/> within XAML source code with its <see cref="ProvideValue(IServiceProvider)"/> method
    /// based on static local entries of referenced assemblies.
    /// </summary>
    /// <remarks>
    /// <para>
    /// With <see cref="ProvideValue(IServiceProvider)"/> regarding <see cref="ResourceNameProperty"/> within XAML source code, it is possible to assign local resource entries to <see cref="DependencyProperty"/> to localize control properties.
    /// </para>
    /// <para>
    /// Resource managers are looked up with <see cref="GetResourceManagers"/>; values are resolved with <see cref="Thread.CurrentUICulture"/> each time
    /// <see cref="ProvideValue(IServiceProvider)"/> is invoked.
    /// </para>
    /// <para>
    /// The default behavior of this extension method is to localize the target based on the target name and the name of the property.
    /// </para>
    /// </remarks>
    /// <example>
    /// <code language="xaml">
    /// <![CDATA[
    /// <Window x:Class="GardeNo.UI.LocalizationTest.MainWindow"
    ///         xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
    ///         xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
    ///         xmlns:ui="clr-namespace:GardeNo.UI.Utilities;assembly=GardeNo.UI"
    ///         Height="350" Width="525">
    ///
    /// <Window.Title>
    ///     <ui:LocalizeExtension>
    ///         <ui:LocalizeExtension.ResourceName>Window</ui:LocalizeExtension.ResourceName>
    ///         <ui:LocalizeExtension.Key>Title</ui:LocalizeExtension.Key>
    ///     </ui:LocalizeExtension>
    /// </Window.Title>
    ///
    /// <Grid>
    /// <DataGrid x:Name="DataGrid_1" HorizontalAlignment="Left" Margin="150,10,0,0" VerticalAlignment="Top">
    ///     <DataGrid.Columns>
    ///         <DataGridTextColumn Header="{ui:Localize Key=Column.Header}"/>
    ///     </DataGrid.Columns>
    /// </DataGrid>
    ///
    /// <Button x:Name="button" Content="{ui:Localize}" HorizontalAlignment="Left" Margin="280,129,0,0" VerticalAlignment="Top" Width="75" Click="Button_Click"/>
    ///
    /// </Grid>
    /// </Window>
    /// ]]>
    /// </code>
    /// </example>
    public class LocalizeExtension : MarkupExtension
    {
        #region Nested Types

        /// <summary>
        /// Pairs a resource manager with the assembly that holds its resources, so lookups can put
        /// the managers of the calling assembly ahead of all others.
        /// </summary>
        private sealed class ResourceManagerEntry
        {
            #region Constructors

            public ResourceManagerEntry(Assembly assembly, ResourceManager resourceManager)
            {
                ArgumentChecker.CheckNotNull(assembly, "assembly");
                ArgumentChecker.CheckNotNull(resourceManager, "resourceManager");

                SetResourceManager(resourceManager);

                SetAssembly(assembly);
            }

            #endregion

            #region Methods

            public ResourceManager GetResourceManager()
            {
                return ResourceManager;
            }

            private void SetResourceManager(ResourceManager resourceManager)
            {
                ResourceManager = resourceManager;
            }

            public Assembly GetAssembly()
            {
                return Assembly;
            }

            private void SetAssembly(Assembly assembly)
            {
                Assembly = assembly;
            }

            #endregion

            #region Fields

            private ResourceManager ResourceManager;
            private Assembly Assembly;

            #endregion
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <remarks>
        /// At least the <see cref="Key"/> must be set to get any sensible usage.
        /// </remarks>
        public LocalizeExtension()
        {
            Key = null;
            ResourceName = null;
        }

        /// <summary>
        /// Sets the <see cref="Key"/> and <see cref="ResourceName"/> associated with a new instance.
        /// </summary>
        /// <remarks>
        /// This is the preferred constructor for code behind usage.
        /// </remarks>
        /// <param name="key">Resource <see cref="Key"/></param>
        /// <param name="resourceName">Name of the resource</param>
        public LocalizeExtension(string key, string resourceName)
        {
            Key = key;
            ResourceName = resourceName;
        }

        #endregion

        #region Static Properties

        /// <summary>
        /// Identifies the <see cref="ResourceNameProperty"/> attached property. This field is read-only.
        /// </summary>
        public static readonly DependencyProperty ResourceNameProperty = DependencyProperty.RegisterAttached("ResourceName", typeof(string), typeof(LocalizeExtension), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        #endregion

        #region Static Fields

        /// <summary>
        /// Process-wide registry keyed by short resource name. Several assemblies may register the
        /// same name, so each key maps to an array of entries kept in registration order.
        /// </summary>
        private static readonly IDictionary<string, ResourceManagerEntry[]> ResourceManagerEntries = new Dictionary<string, ResourceManagerEntry[]>();
        /// <summary>
        /// Assemblies whose manifest resources have already been registered. It keeps
        /// CreateResourceManagersFromAssembly from adding a second set of managers for the same
        /// assembly.
        /// </summary>
        private static readonly ISet<Assembly> AssembliesScanned = new HashSet<Assembly>();

        #endregion

        #region Static Methods

        /// <summary>
        /// Sets the value of the <see cref="ResourceNameProperty"/> attached property for the specified <see cref="DependencyObject"/>.
        /// </summary>
        /// <param name="element">The element to which to write the attached property.</param>
        /// <param name="value">The resource name to set.</param>
        public static void SetResourceName(DependencyObject element, string value)
        {
            element.SetValue(ResourceNameProperty, value);
        }

        /// <summary>
        /// Gets the value of the <see cref="ResourceNameProperty"/> attached property for the specified <see cref="DependencyObject"/>.
        /// </summary>
        /// <param name="element">The element from which to read the attached property.</param>
        /// <returns>The resource name.</returns>
        public static string GetResourceName(DependencyObject element)
        {
            return (string)element.GetValue(ResourceNameProperty);
        }

        /// <summary>
        /// Returns the corresponding localized value from the specified resource <paramref name="resourceName"/> and resource <paramref name="resourceKey"/>
        /// associated with the <see cref="CultureInfo.CurrentCulture"/>.
        /// </summary>
        /// <param name="resourceName">Name of the resource <paramref name="resourceKey"/> is associated with.</param>
        /// <param name="resourceKey">The resource key of the resource to localize.</param>
        /// <returns><c>null</c>, if resource is missing; otherwise the resource value.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="resourceName"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="resourceKey"/> is <c>null</c>.</exception>
        /// <exception cref="MissingManifestResourceException"><paramref name="resourceName"/> cannot be found locally.</exception>
        /// <exception cref="InvalidOperationException">The resource value is not a string.</exception>
        /// <exception cref="MissingManifestResourceException">No usable set of resources has been found, and there are no neutral culture resources.</exception>
        public static string GetResourceValue(string resourceName, string resourceKey)
        {
            // Passes no assembly, so nothing new is scanned and no assembly is preferred; only
            // managers registered earlier are searched. This overload uses CurrentCulture, while
            // ProvideValue uses CurrentUICulture.
            return GetResourceValue(resourceName, resourceKey, (Assembly)null, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns the corresponding localized value from the specified resource <paramref name="resourceName"/>, resource <paramref name="resourceKey"/> and given <see cref="Assembly"/>
        /// of <paramref name="targetType"/> associated with the specified <see cref="CultureInfo"/>.
        /// </summary>
        /// <param name="resourceName">Name of the resource <paramref name="resourceKey"/> is associated with.</param>
        /// <param name="targetType">Assumed <see cref="Type"/> of local resource <see cref="Assembly"/>.</param>
        /// <param name="resourceKey">The resource key of the resource to localize.</param>
        /// <param name="cultureInfo"><see cref="CultureInfo"/> to use for localization.</param>
        /// <returns><c>null</c>, if resource is missing; otherwise the resource value.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="resourceName"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="resourceKey"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="targetType"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="cultureInfo"/> is <c>null</c>.</exception>
        /// <exception cref="MissingManifestResourceException"><paramref name="resourceName"/> cannot be found locally.</exception>
        /// <exception cref="InvalidOperationException">The resource value is not a string.</exception>
        /// <exception cref="MissingManifestResourceException">No usable set of resources has been found, and there are no neutral culture resources.</exception>
        public static string GetResourceValue(string resourceName, string resourceKey, Type targetType, CultureInfo cultureInfo)
        {
            ArgumentChecker.CheckNotNull(targetType, "targetType");

            return  GetResourceValue(resourceName, resourceKey, targetType.Assembly, cultureInfo);
        }

        /// <summary>
        /// Returns the corresponding localized value from the specified resource <paramref name="resourceName"/>, resource <paramref name="resourceKey"/> and given <see cref="Assembly"/>
        /// associated with the specified <see cref="CultureInfo"/>.
        /// </summary>
        /// <param name="resourceName">Name of the resource <paramref name="resourceKey"/> is associated with.</param>
        /// <param name="resourceAssembly"><see cref="Assembly"/> in which context local resource shall be searched first.</param>
        /// <param name="resourceKey">The resource key of the resource to localize.</param>
        /// <param name="cultureInfo"><see cref="CultureInfo"/> to use for localization.</param>
        /// <returns><c>null</c>, if resource is missing; otherwise the resource value.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="resourceName"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="resourceKey"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="cultureInfo"/> is <c>null</c>.</exception>
        /// <exception cref="MissingManifestResourceException"><paramref name="resourceName"/> cannot be found locally.</exception>
        /// <exception cref="InvalidOperationException">The resource value is not a string.</exception>
        /// <exception cref="MissingManifestResourceException">No usable set of resources has been found, and there are no neutral culture resources.</exception>
        public static string GetResourceValue(string resourceName, string resourceKey, Assembly resourceAssembly, CultureInfo cultureInfo)
        {
            ArgumentChecker.CheckNotNull(resourceName, "resourceName");
            ArgumentChecker.CheckNotNull(resourceKey, "resourceKey");
            ArgumentChecker.CheckNotNull(cultureInfo, "cultureInfo");

            Exception ex = null;
            int nrOfManagers = 0;

            // The order matters: the first manager that returns a non-null string wins, so
            // managers of the given assembly are asked before those of other assemblies and before
            // the global resource.
            foreach (ResourceManager resourceManager in GetResourceManagers(resourceName, resourceAssembly))
            {
                nrOfManagers++;

                try
                {
                    // GetString returns null when the key is absent from this manager after its
                    // culture fallback, and the loop then moves on to the next manager.
                    string resourceValue = resourceManager.GetString(resourceKey, cultureInfo);

                    if (resourceValue != null)
                    {
                        return resourceValue;
                    }
                }
                catch (Exception exception)
                {
                    // Only the most recent failure is kept. A later manager that does return a
                    // value still wins, and the stored exception is then ignored.
                    ex = exception;
                }
            }

            // With no exception, two cases are told apart: managers existed but none held the key,
            // which returns null, or no manager exists for the name at all, which throws.
            if (ex == null)
            {
                if (nrOfManagers > 0)
                {
                    return null;
                }

                Logger.Error("Resource '{0}' cannot be found.", resourceName);
                throw new MissingManifestResourceException("No resource manager has been found for resource '" + resourceName + "'. Maybe no resource has been registered with LocalizeExtension.RESOURCE_EXTENSION.");
            }

            // Reached only when no manager returned a value and at least one of them threw; the
            // last exception caught is logged and thrown to the caller.
            Logger.Exception(ex, "Resource value for '{0}' in resource '{1}' cannot be found.", resourceKey, resourceName);
            throw ex;
        }

        /// <summary>
        /// Gets the <see cref="IEnumerable{T}">sequence</see> of available <see cref="ResourceManager">resource managers</see> in the <see cref="AppDomain.CurrentDomain"/>
        /// the specified <paramref name="resourceName"/> refers to.
        /// </summary>
        /// <remarks>
        /// If <paramref name="resourceName"/> ends with 'RESOURCE_EXTENSION' it is truncated to get original resource name.
        /// <para>
        /// If <paramref name="assembly"/> is passed, <see cref="CreateResourceManagersFromAssembly(Assembly)"/> is invoked and the <see cref="ResourceManager">resource managers</see>
        /// of the specified <paramref name="assembly"/> are placed before those of other assemblies.
        /// </para>
        /// <para>
        /// Unless <paramref name="resourceName"/> already names the global resource, the <see cref="ResourceManager">resource managers</see> registered under
        /// <see cref="GLOBAL_RESOURCE_NAME"/> are appended as well, for instance those defined in the GardeNo.UI assembly itself.
        /// </para>
        /// </remarks>
        /// <param name="resourceName">Name of a resource.</param>
        /// <param name="assembly"><see cref="Assembly"/> used to scan for generated resource managers if not <c>null</c>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="resourceName"/> is <c>null</c>.</exception>
        public static IEnumerable<ResourceManager> GetResourceManagers(string resourceName, Assembly assembly)
        {
            ArgumentChecker.CheckNotNull(resourceName, "resourceName");

            // Scanning first makes sure the given assembly's resources are registered before the
            // registry is read below.
            if (assembly != null)
            {
                CreateResourceManagersFromAssembly(assembly);
            }

            if (resourceName.EndsWith(LocalizeExtension.RESOURCE_EXTENSION))
            {
                resourceName = resourceName.Substring(0, resourceName.Length - 10);
            }

            if (resourceName.EndsWith(LocalizeExtension.RESOURCE_EXTENSION))
            {
                resourceName = resourceName.Substring(0, resourceName.Length - 5);
            }

            List<ResourceManager> result;
            List<ResourceManager> namedEntries;
            ResourceManagerEntry[] entries;
            string resourceNameFallBack = null;

            // A name without the ".resources" suffix is tried in both forms. For example "Window"
            // is looked up as "Window.resources" first and then as "Window".
            if (!resourceName.EndsWith(".resources"))
            {
                resourceNameFallBack = resourceName;
                resourceName += ".resources";
            }

            result = new List<ResourceManager>();
            namedEntries = new List<ResourceManager>();

            if (ResourceManagerEntries.TryGetValue(resourceName, out entries))
            {
                foreach(ResourceManagerEntry entry in entries)
                {
                    if (assembly != null && assembly.Equals(entry.GetAssembly()))
                    {
                        result.Add(entry.GetResourceManager());
                    }
                    else
                    { 
                        namedEntries.Add(entry.GetResourceManager());
                    }
                }
            }
            else if (resourceNameFallBack !=  null && ResourceManagerEntries.TryGetValue(resourceNameFallBack, out entries))
            {
                foreach (ResourceManagerEntry entry in entries)
                {
                    if (assembly != null && assembly.Equals(entry.GetAssembly()))
                    {   
                        result.Add(entry.GetResourceManager());
                    }
                    else
                    {
                        namedEntries.Add(entry.GetResourceManager());
                    }
                }
            }

            // The global resource is appended unless it was the one requested, which keeps its
            // managers from being listed twice.
            if (!resourceName.Equals(GLOBAL_RESOURCE_NAME + ".resources")
                && ResourceManagerEntries.TryGetValue(GLOBAL_RESOURCE_NAME, out entries))
            {
                foreach (ResourceManagerEntry entry in entries)
                {
                    if (assembly != null && assembly.Equals(entry.GetAssembly()))
                    {
                        result.Add(entry.GetResourceManager());
                    }
                    else
                    {
                        namedEntries.Add(entry.GetResourceManager());
                    }
                }
            }

            // Result order: matching-assembly managers from the named resource, then those from
            // the global resource, then all other managers in the same order.
            result.AddRange(namedEntries);

            // Returns an array copy, so later registrations do not change a sequence already
            // handed out.
            return result.ToArray();
        }

        /// <summary>
        /// Creates the <see cref="ResourceManager">resource managers</see> for the managed resources of the specified <see cref="Assembly"/>
        /// and registers them under their short resource names.
        /// </summary>
        /// <param name="assembly">Assembly with available managed resources.</param>
        /// <exception cref="ArgumentNullException"><paramref name="assembly"/> is <c>null</c>.</exception>
        public static void CreateResourceManagersFromAssembly(Assembly assembly)
        {
            // The early return below relies on AssembliesScanned, so each assembly is scanned at
            // most once.
            ArgumentChecker.CheckNotNull(assembly, "assembly");

            if (AssembliesScanned.Contains(assembly))
            {
                return;
            }

            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (resource.EndsWith(".resources"))
                {
                    // Removes the 10-character ".resources" suffix. The result, such as
                    // "App.Strings" for "App.Strings.resources", is the base name that
                    // ResourceManager expects.
                    string baseName = resource.Substring(0, resource.Length - 10);
                    int lastDot = baseName.LastIndexOf('.');
                    string actualResName = lastDot < 0 ? baseName : baseName.Substring(lastDot + 1);
                    // The manager is bound to this assembly, so culture lookups search satellite
                    // assemblies of this assembly only.
                    ResourceManager resourceManager = new ResourceManager(baseName, assembly);
                    AddManagerToAssemblyManagers(actualResName, assembly, resourceManager);
                }
                else if (resource.EndsWith(".resources"))
                {
                    string qualResName = resource.Substring(0, resource.Length - 10);
                    int lastAccessPoint = qualResName.Substring(0, qualResName.Length - 10).LastIndexOf('.');
                    string actualResName = lastAccessPoint < 0 ? qualResName : qualResName.Substring(lastAccessPoint + 1);
                    ResourceManager resourceManager = new ResourceManager(qualResName, assembly);
                    AddManagerToAssemblyManagers(actualResName, assembly, resourceManager);
                }
            }

            // The assembly is marked only after the loop finishes, so it counts as scanned only
            // once every resource has been processed.
            AssembliesScanned.Add(assembly);
        }

        /// <summary>
        /// Appends to any existing entries for the name instead of replacing them, so same-named
        /// resources from different assemblies all stay reachable.
        /// </summary>
        private static void AddManagerToAssemblyManagers(string resourceName, Assembly assembly, ResourceManager resourceManager)
        {
            ResourceManagerEntry entry = new ResourceManagerEntry(assembly, resourceManager);
            ResourceManagerEntry[] entries;

            if (ResourceManagerEntries.TryGetValue(resourceName, out entries))
            {
                entries = entries.Add(entry, -1);

                // The array is replaced rather than changed in place, so the new array has to be
                // stored back under the same key.
                ResourceManagerEntries[resourceName] = entries;
            }
            else
            {
                entries = new[] { entry };
                ResourceManagerEntries.Add(resourceName, entries);
            }
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Gets or sets the value of the attached <see cref="Key">key</see> of a resource manager.
        /// </summary>
        [ConstructorArgument("key")]
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the name of the resource the <see cref="Key">key</see> refers to.
        /// </summary>
        [ConstructorArgument("resourceName")]
        public string ResourceName { get; set; }

        /// <inheritdoc/>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Without IProvideValueTarget there is no target element or property from which to
            // derive a key or a resource name.
            if (!(serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget pvt))
            {
                throw new IllegalStateException("Service IProvideValueTarget is missing.");
            }

            // A target that is not a DependencyObject, such as a shared template placeholder,
            // gets the extension itself so it is evaluated again when the template is applied.
            if (pvt.TargetObject != null && !(pvt.TargetObject is DependencyObject))
            {
                return this;
            }

            DependencyObject target = (DependencyObject)pvt.TargetObject;
            string propertyName = GetName(pvt.TargetProperty);
            string resourceName = GetName(target);
            string key = Key;

            // Default key built from the element name and the property. For example Button
            // "button" with Content gives "button.Content", and with no property name it is just
            // "button".
            if (string.IsNullOrEmpty(key))
            {
                if (string.IsNullOrEmpty(propertyName))
                {
                    key = resourceName;
                }
                else
                {
                    key = resourceName + '.' + propertyName;
                }
            }

            // In the designer a readable placeholder such as
            // "Localized.ResourceKey.button.Content" is returned, so no resource lookup or scan
            // happens at design time.
            if (target != null && DesignerProperties.GetIsInDesignMode(target))
            {
                return "Localized.ResourceKey." + key;
            }

            // This check comes after the designer check on purpose, so unnamed elements still show
            // a placeholder in the designer. At run time they are logged and get null unless a Key is set.
            if (propertyName == null || (resourceName == null && string.IsNullOrEmpty(Key)))
            {
                Logger.Error("Service IProvideValueTarget cannot be detected.");

                return null;
            }

            // Prefers the root given by the XAML parser and walks the logical tree only when that
            // service is absent.
            IRootObjectProvider rootObjProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider));
            object rootObject;
            if (rootObjProvider != null)
            {
                rootObject = rootObjProvider.RootObject;
            }
            else
            {
                rootObject = GetRootObject(target);
            }

            // The root object's type decides which assembly is scanned and searched first. The
            // value is resolved against the current UI culture on every call, not cached.
            return GetResourceValue(GetResourceName(target, rootObject), key, rootObject.GetType(), Thread.CurrentThread.CurrentUICulture);
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Returns the x:Name of elements or the registered name of a dependency property; any
        /// other value gives null.
        /// </summary>
        private static string GetName(object value)
        {
            if (value is FrameworkElement fe)
            {
                return fe.Name;
            }
            if (value is FrameworkContentElement fce)
            {
                return fce.Name;
            }
            if (value is DependencyProperty dp)
            {
                return dp.Name;
            }

            return null;
        }

        /// <summary>
        /// Resolution order: the explicit ResourceName, then the nearest attached ResourceName on
        /// the target or its logical ancestors up to the root, then the root's Name, then the
        /// root's type text.
        /// </summary>
        private string GetResourceName(DependencyObject target, object rootObject)
        {
            string resourceName = ResourceName;

            if (!string.IsNullOrEmpty(resourceName))
            {
                return resourceName;
            }

            while (target != null)
            {
                resourceName = GetResourceName(target);
                if (!string.IsNullOrEmpty(resourceName))
                {
                    return resourceName;
                }

                // The walk stops at the root object, so attached values set on parents outside the
                // loaded root are not used.
                if (target == rootObject)
                {
                    target = null;
                }
                else
                {
                    target = LogicalTreeHelper.GetParent(target);
                }
            }

            resourceName = GetName(rootObject);
            if (string.IsNullOrEmpty(resourceName))
            {
                // Falls back on ToString output. For example "Ns.MainWindow: Title" is cut at the
                // last ':' to "Ns.MainWindow", then after the last '.' to "MainWindow".
                resourceName = rootObject.ToString();
                int p = resourceName.LastIndexOf(':');
                if (p >= 0)
                {
                    resourceName = resourceName.Substring(0, p).Trim();
                }
                p = resourceName.LastIndexOf('.');
                if (p >= 0)
                {
                    resourceName = resourceName.Substring(p + 1);
                }
            }

            return resourceName;
        }

        /// <summary>
        /// Climbs logical parents to the topmost one. A target that is not a DependencyObject
        /// yields null.
        /// </summary>
        private static object GetRootObject(object target)
        {
            if (target is DependencyObject dp)
            {
                object parent = LogicalTreeHelper.GetParent(dp);
                if (parent != null)
                {
                    return GetRootObject(parent);
                }

                return target;
            }

            return null;
        }

        #endregion

        #region Constants

        /// <summary>
        /// The standard name extension that is applied to resource names of managed resources.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If the target element of a <see cref="LocalizeExtension"/> cannot provide a valid
        /// reference to the owning <i>Assembly</i>, there are two different ways to find the
        /// corresponding resources.
        /// </para>
        /// <para>
        /// <list type="number">
        /// <item>
        /// The resources have been registered with a particular <i>RESOURCE_EXTENSION</i>, for instance <code>UserManagementUI.Resources.Values.resources</code> with
        /// a specified full <see cref="LocalizeExtension.ResourceName"/> of <code>UserManagementUI.Resources.Values</code>.
        /// </item>
        /// <item>
        /// Only resources with the name <code>GlobalResources.resources</code> are
        /// registered and the <see cref="LocalizeExtension.ResourceName"/> is also <c>Global</c>.
        /// </item>
        /// </list>
        /// </para>
        /// </remarks>
        public const string RESOURCE_EXTENSION = ".Resources";

        /// <summary>
        /// The name of the global resource that is searched in addition to a named resource.
        /// </summary>
        public const string GLOBAL_RESOURCE_NAME = "GlobalResources";

        #endregion
    }
}
