using GardeNo.Transfer;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace GardeNo.HardlinkBackup.UI.TO
{
  /// <summary>
  ///   Options concerning visual appearance and behaviour.
  /// </summary>
  [DataContract]
  [XmlRoot(ElementName = "visual")]
  public class VisualOptionsTO : AbstractDeepTO, System.IEquatable<OptionsTO>
  {
    #region Properties (static)

    /// <remarks>
    ///   <para>
    ///     <c>AlwaysShowTrayIcon</c>
    ///   </para>
    /// </remarks>
    public static readonly PropertyDefinition ALWAYS_SHOW_TRAY_ICON_PROPERTY = Transfer.PropertyDefinition.Register<bool, VisualOptionsTO>("AlwaysShowTrayIcon", false);

    /// <remarks>
    ///   <para>
    ///     <c>MinimizeToTrayIcon</c>
    ///   </para>
    /// </remarks>
    public static readonly PropertyDefinition MINIMIZE_TO_TRAY_ICON_PROPERTY = Transfer.PropertyDefinition.Register<bool, VisualOptionsTO>("MinimizeToTrayIcon", false);

    /// <remarks>
    ///   <para>
    ///     <c>ShowBallonTipsWhenSilent</c>
    ///   </para>
    /// </remarks>
    public static readonly PropertyDefinition SHOW_BALLON_TIPS_WHEN_SILENT_PROPERTY = Transfer.PropertyDefinition.Register<bool, VisualOptionsTO>("ShowBallonTipsWhenSilent", true);

    /// <remarks>
    ///   <para>
    ///     <c>AllowTrayOpenWhenSilent</c>
    ///   </para>
    /// </remarks>
    public static readonly PropertyDefinition ALLOW_TRAY_OPEN_WHEN_SILENT_PROPERTY = Transfer.PropertyDefinition.Register<bool, VisualOptionsTO>("AllowTrayOpenWhenSilent", true);

    /// <remarks>
    ///   <para>
    ///     <c>AllowTrayCloseWhenSilent</c>
    ///   </para>
    /// </remarks>
    public static readonly PropertyDefinition ALLOW_TRAY_CLOSE_WHEN_SILENT_PROPERTY = Transfer.PropertyDefinition.Register<bool, VisualOptionsTO>("AllowTrayCloseWhenSilent", true);

    /// <remarks>
    ///   <para>
    ///     <c>TouchMode</c>
    ///   </para>
    /// </remarks>
    public static readonly PropertyDefinition TOUCH_MODE_PROPERTY = Transfer.PropertyDefinition.Register<bool, VisualOptionsTO>("TouchMode", false);

    #endregion Properties (static)

    #region Properties

    /// <remarks>
    ///   <para>
    ///     <c>AlwaysShowTrayIcon</c>
    ///   </para>
    /// </remarks>
    [DataMember]
    [System.Xml.Serialization.XmlAttribute("AlwaysShowTrayIcon")]
    public bool AlwaysShowTrayIcon
    {
      get { return GetPropertyValue<bool>(ALWAYS_SHOW_TRAY_ICON_PROPERTY); }
      set { SetPropertyValue(ALWAYS_SHOW_TRAY_ICON_PROPERTY, value); }
    }

    /// <remarks>
    ///   <para>
    ///     <c>MinimizeToTrayIcon</c>
    ///   </para>
    /// </remarks>
    [DataMember]
    [System.Xml.Serialization.XmlAttribute("MinimizeToTrayIcon")]
    public bool MinimizeToTrayIcon
    {
      get { return GetPropertyValue<bool>(MINIMIZE_TO_TRAY_ICON_PROPERTY); }
      set { SetPropertyValue(MINIMIZE_TO_TRAY_ICON_PROPERTY, value); }
    }

    /// <remarks>
    ///   <para>
    ///     <c>ShowBallonTipsWhenSilent</c>
    ///   </para>
    /// </remarks>
    [XmlAttribute("ShowBallonTipsWhenSilent")]
    [DataMember]
    public bool ShowBallonTipsWhenSilent
    {
      get { return GetPropertyValue<bool>(SHOW_BALLON_TIPS_WHEN_SILENT_PROPERTY); }
      set { SetPropertyValue(SHOW_BALLON_TIPS_WHEN_SILENT_PROPERTY, value); }
    }

    /// <remarks>
    ///   <para>
    ///     <c>AllowTrayOpenWhenSilent</c>
    ///   </para>
    /// </remarks>
    [DataMember]
    [System.Xml.Serialization.XmlAttribute("AllowTrayOpenWhenSilent")]
    public bool AllowTrayOpenWhenSilent
    {
      get { return GetPropertyValue<bool>(ALLOW_TRAY_OPEN_WHEN_SILENT_PROPERTY); }
      set { SetPropertyValue(ALLOW_TRAY_OPEN_WHEN_SILENT_PROPERTY, value); }
    }

    /// <remarks>
    ///   <para>
    ///     <c>AllowTrayCloseWhenSilent</c>
    ///   </para>
    /// </remarks>
    [XmlAttribute("AllowTrayCloseWhenSilent")]
    [DataMember]
    public bool AllowTrayCloseWhenSilent
    {
      get { return GetPropertyValue<bool>(ALLOW_TRAY_CLOSE_WHEN_SILENT_PROPERTY); }
      set { SetPropertyValue(ALLOW_TRAY_CLOSE_WHEN_SILENT_PROPERTY, value); }
    }

    /// <remarks>
    ///   <para>
    ///     <c>TouchMode</c>
    ///   </para>
    /// </remarks>
    [System.Xml.Serialization.XmlAttribute("TouchMode")]
    [DataMember]
    public bool TouchMode
    {
      get { return GetPropertyValue<bool>(TOUCH_MODE_PROPERTY); }
      set { SetPropertyValue(TOUCH_MODE_PROPERTY, value); }
    }

    #endregion Properties

    #region Constructor

    /// <summary>
    ///   Constructor.
    /// </summary>
    public VisualOptionsTO()
    {
    }

    #endregion Constructor

    #region IEquatable<OptionsTO>

    /// <summary>
    ///   Indicates whether the current object is equal to another object of the same type, performing a value comparison.
    /// </summary>
    /// <returns>
    ///   true if the current instance equals the <paramref name="other" /> parameter; otherwise, false.
    /// </returns>
    /// <param name="other">An object to compare with this object.</param>
    public bool Equals(OptionsTO other)
    {
      return base.Equals(other);
    }

    #endregion IEquatable<OptionsTO>

    #region Create XMA/TXT content.

    /// <summary>
    ///   Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    ///   A string that represents the current object.
    /// </returns>
    public override string ToString()
    {
      var txt = new StringBuilder();
      using (TextWriter sw = new StringWriter(txt))
      {
        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(VisualOptionsTO));
        serializer.Serialize(sw, this);
        sw.Close();
      }

      return txt.ToString();
    }

    #endregion Create XMA/TXT content.
  }
}
