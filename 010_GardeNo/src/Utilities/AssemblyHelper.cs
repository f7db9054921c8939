using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace GardeNo.Utilities {
  /// <summary>
  /// Reads identity attributes of an assembly, or of the entry or executing assembly, falling back
  /// to empty strings or null instead of throwing.
  /// </summary>
  public static class AssemblyHelper {
    /// <summary>
    /// Gets the title of the specified assembly.
    /// </summary>
    /// <param name="assembly">The assembly whose title should be returned.</param>
    /// <returns>The title of the specified assembly.</returns>
    public static string GetAssemblyTitle(this Assembly assembly) {
      ArgumentChecker.CheckNotNull(assembly, "assembly");

      // Inherited attributes are excluded, so only the attribute declared on this assembly itself
      // counts.
      var attrs = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);

      if (attrs.Length > 0) {
        var titleAttribute = (AssemblyTitleAttribute)attrs[0];
        // An empty title counts as absent, so the file name is used instead.
        if (titleAttribute.Title != string.Empty) {
          return (titleAttribute.Title);
        }
      }
      // CodeBase is the assembly's location as a URI; the title falls back to its file name, and
      // the false argument is passed through unchanged.
      return PathUtilities.GetFileName(assembly.CodeBase, false);
    }

    /// <summary>
    /// Gets the version of the specified assembly.
    /// </summary>
    /// <param name="assembly">The assembly whose version should be returned.</param>
    /// <returns>The version of the specified assembly.</returns>
    public static string GetAssemblyVersionAsString(this Assembly assembly) {
      ArgumentChecker.CheckNotNull(assembly, "assembly");

      var version = assembly.GetName().Version;
      // The version parts are joined in the order Major, Minor, Revision, Build.
      return ($"V {version.Major}.{version.Minor}.{version.Revision}.{version.Build}");
    }

    /// <summary>
    /// Gets the name of the specified assembly.
    /// </summary>
    /// <param name="assembly">The assembly whose name should be returned.</param>
    /// <returns>The name of the specified assembly.</returns>
    public static string GetAssemblyName(this Assembly assembly) {
      ArgumentChecker.CheckNotNull(assembly, "assembly");

      return (assembly.GetName().Name);
    }

    /// <summary>
    /// Gets the version object of the specified assembly.
    /// </summary>
    /// <param name="assembly">The assembly whose version object  should be returned.</param>
    public static Version GetAssemblyVersion(this Assembly assembly) {
      ArgumentChecker.CheckNotNull(assembly, "assembly");

      return (assembly.GetName().Version);
    }

    /// <summary>
    /// Gets the description of the specified assembly.
    /// </summary>
    /// <param name="assembly">The assembly whose description should be returned.</param>
    /// <returns>The description of the specified assembly.</returns>
    public static string GetAssemblyDescription(this Assembly assembly) {
      ArgumentChecker.CheckNotNull(assembly, "assembly");

      var attrs =
        assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);

      // A missing attribute yields an empty string rather than null, so callers can concatenate
      // the result directly.
      if (attrs.Length == 0) {
        return (string.Empty);
      }
      return ((AssemblyDescriptionAttribute)attrs[0]).Description;
    }

    /// <summary>
    /// Gets the product of the specified assembly.
    /// </summary>
    /// <param name="assembly">The assembly whose product should be returned.</param>
    /// <returns>The product of the specified assembly.</returns>
    public static string GetAssemblyProduct(this Assembly assembly) {
      ArgumentChecker.CheckNotNull(assembly, "assembly");

      var attrs = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);

      if (attrs.Length == 0) { return (string.Empty); }

      return ((AssemblyProductAttribute)attrs[0]).Product;
    }

    /// <summary>
    /// Gets the copyright of the specified assembly.
    /// </summary>
    /// <param name="assembly">The assembly whose copyright should be returned.</param>
    /// <returns>The copyright of the specified assembly.</returns>
    public static string GetAssemblyCopyright(this Assembly assembly) {
      ArgumentChecker.CheckNotNull(assembly, "assembly");

      var attrs = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);

      if (attrs.Length == 0) { return (string.Empty); }

      return ((AssemblyCopyrightAttribute)attrs[0]).Copyright;
    }

    /// <summary>
    /// Gets the company name of the specified assembly.
    /// </summary>
    /// <param name="assembly">The assembly whose company name should be returned.</param>
    /// <returns>The company name of the specified assembly.</returns>
    public static string GetAssemblyCompany(this Assembly assembly) {
      ArgumentChecker.CheckNotNull(assembly, "assembly");

      var attrs = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);

      if (attrs.Length == 0) { return (string.Empty); }

      return ((AssemblyCompanyAttribute)attrs[0]).Company;
    }

    /// <summary>
    /// Determines whether the specified assembly is debuggable.
    /// </summary>
    /// <param name="assembly">The assembly that should be checked for JIT debug information.</param>
    /// <returns>
    ///   <c>true</c> if the specified assembly is debuggable; otherwise, <c>false</c>.
    /// </returns>
    public static bool IsDebuggableAssembly(Assembly assembly) {
      ArgumentChecker.CheckNotNull(assembly, "assembly");

      var attrs = assembly.GetCustomAttributes(typeof(DebuggableAttribute), false);

      // This is false when the assembly has no DebuggableAttribute, since FirstOrDefault of bools
      // gives false.
      return attrs.OfType<DebuggableAttribute>().Select(t => t.IsJITTrackingEnabled).FirstOrDefault();
    }

    /// <summary>
    /// Gets the assembly that identifies the assembly of the entry point of the application.
    /// </summary>
    /// <returns>The entry assembly of this application, or the executing assembly, if entry could not determind; 
    /// if these two assemply numers can not be determined <code>null</code> is returned.
    /// </returns>
    public static Assembly GetAssembly() {
      try {
        // GetEntryAssembly returns null when the process was started from unmanaged code, so the
        // executing assembly is used as a fallback.
        var ass = Assembly.GetEntryAssembly();

        if (ass == null) {
          ass = Assembly.GetExecutingAssembly();
        }

        return ass;
      } catch {
        // Any failure while resolving the assembly is turned into null, and every property below
        // checks for that null.
        return null;
      }
    }

    /// <summary>
    /// Returns the title of the entry or executing assembly.
    /// </summary>
    public static string AssemblyTitle {
      get {
        Assembly ass = GetAssembly();
        if (ass == null) {
          return string.Empty;
        }
        return GetAssemblyTitle(ass);
      }
    }

    /// <summary>
    /// the version of the entry or executing assembly as a string.
    /// </summary>
    public static string AssemblyVersionAsString {
      get {
        Assembly ass = GetAssembly();
        if (ass == null) {
          // This placeholder keeps the "V " prefix of the normal format, so the result always
          // looks like a version string.
          return ("V -");
        }
        return GetAssemblyVersionAsString(ass);
      }
    }

    /// <summary>
    /// Returns the name of the entry or executing assembly.
    /// </summary>
    public static string AssemblyName {
      get {
        Assembly ass = GetAssembly();
        if (ass == null) {
          // Unlike the string properties above, the name and version properties return null when
          // no assembly can be found.
          return null;
        }
        return GetAssemblyName(ass);
      }
    }

    /// <summary>
    /// Returns the version object of the entry or executing assembly.
    /// </summary>
    public static Version AssemblyVersion {
      get {
        Assembly ass = GetAssembly();
        if (ass == null) {
          return null;
        }
        return GetAssemblyVersion(ass);
      }
    }

    /// <summary>
    /// Returns the description of the entry or executing assembly.
    /// </summary>
    public static string AssemblyDescription {
      get {
        Assembly ass = GetAssembly();
        if (ass == null) {
          return string.Empty;
        }
        return GetAssemblyDescription(ass);
      }
    }

    /// <summary>
    /// Returns the  product of the entry or executing assembly.
    /// </summary>
    public static string AssemblyProduct {
      get {
        Assembly ass = GetAssembly();
        if (ass == null) {
          return string.Empty;
        }
        return GetAssemblyProduct(ass);
      }
    }

    /// <summary>
    /// Returns the copyright of the entry or executing assembly.
    /// </summary>
    public static string AssemblyCopyright {
      get {
        Assembly ass = GetAssembly();
        if (ass == null) {
          return string.Empty;
        }
        return GetAssemblyCopyright(ass);
      }
    }

    /// <summary>
    /// Returns the company name of the entry or executing assembly.
    /// </summary>
    public static string AssemblyCompany {
      get {
        Assembly ass = GetAssembly();
        if (ass == null) {
          return string.Empty;
        }
        return GetAssemblyCompany(ass);
      }
    }

  }
}
