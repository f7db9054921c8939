/*
 * Shared state object that the main program fills and the tray program reads. Each property is
 * stored through its registered PropertyDefinition rather than a field, and the DataMember
 * attributes let it cross to the tray.
 */
using System.Runtime.Serialization;
using GardeNo.HardlinkBackup.Engine.TO;
using GardeNo.Transfer;

namespace GardeNo.HardlinkBackup.UI.TO
{
  /// <summary>
  ///   What the tray program shows for a running main program: tool tip, visibility, the last message, and
  ///   whether the main program runs with its window (UI mode).
  /// </summary>
  [System.Serializable]
  [DataContract]
  public class TrayIconTO : AbstractDeepTO
  {
    /// <summary>
    /// Defaults until set: not in UI mode, no message, no tooltip, and the icon visible.
    /// </summary>
    public static readonly PropertyDefinition IS_UI_MODE_PROPERTY = PropertyDefinition.Register<bool, TrayIconTO>("IsUIMode", false);
    /// <summary>
    /// The casts type the null defaults as the property's type.
    /// </summary>
    public static readonly PropertyDefinition ACTIVE_MESSAGE_PROPERTY = PropertyDefinition.Register<MessageTO, TrayIconTO>("ActiveMessage", (MessageTO)null);
    public static readonly PropertyDefinition TOOLTIP_TEXT_PROPERTY = PropertyDefinition.Register<string, TrayIconTO>("TooltipText", (string)null);
    public static readonly PropertyDefinition IS_TRAY_ICON_VISIBLE_PROPERTY = PropertyDefinition.Register<bool, TrayIconTO>("IsTrayIconVisible", true);

    [DataMember]
    public bool IsUIMode
    {
      get { return GetPropertyValue<bool>(IS_UI_MODE_PROPERTY); }
      set { SetPropertyValue(IS_UI_MODE_PROPERTY, value); }
    }

    [DataMember]
    public MessageTO ActiveMessage
    {
      get { return GetPropertyValue<MessageTO>(ACTIVE_MESSAGE_PROPERTY); }
      // Each new message replaces the previous one; only the last is kept.
      set { SetPropertyValue(ACTIVE_MESSAGE_PROPERTY, value); }
    }

    [DataMember]
    public string TooltipText
    {
      get { return GetPropertyValue<string>(TOOLTIP_TEXT_PROPERTY); }
      set { SetPropertyValue(TOOLTIP_TEXT_PROPERTY, value); }
    }

    [DataMember]
    public bool IsTrayIconVisible
    {
      get { return GetPropertyValue<bool>(IS_TRAY_ICON_VISIBLE_PROPERTY); }
      set { SetPropertyValue(IS_TRAY_ICON_VISIBLE_PROPERTY, value); }
    }
  }
}
