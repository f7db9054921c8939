using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.HardlinkBackup.UI.Properties;
using GardeNo.Logging;
using GardeNo.Transfer;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.UI.TO
{
  /// <summary>
  ///   The user's program options: the backup settings handed to the service plus the visual options,
  ///   kept as XML in the user setting "Options".
  /// </summary>
  [DataContract]
  [XmlRoot(ElementName = "uioptions")]
  public class OptionsTO : BackupSettingsTO
  {
    public static readonly PropertyDefinition VISUAL_OPTIONS_PROPERTY = PropertyDefinition.Register<VisualOptionsTO, OptionsTO>("VisualOptions", () => new VisualOptionsTO());
    public static readonly PropertyDefinition CHECK_UPDATE_ON_START_UP_PROPERTY = PropertyDefinition.Register<bool, OptionsTO>("CheckUpdateOnStartUp", true);

    private static OptionsTO instance;

    [DataMember, XmlElement("visual")]
    public VisualOptionsTO VisualOptions
    {
      get { return GetPropertyValue<VisualOptionsTO>(VISUAL_OPTIONS_PROPERTY); }
      set { SetPropertyValue(VISUAL_OPTIONS_PROPERTY, value); }
    }

    [DataMember, XmlElement("CheckUpdateOnStartUp")]
    public bool CheckUpdateOnStartUp
    {
      get { return GetPropertyValue<bool>(CHECK_UPDATE_ON_START_UP_PROPERTY); }
      set { SetPropertyValue(CHECK_UPDATE_ON_START_UP_PROPERTY, value); }
    }

    /// <summary>The options of the current user, read from the settings on first use.</summary>
    public static OptionsTO Instance
    {
      get
      {
        if (instance == null)
        {
          OptionsTO options = null;
          if (!string.IsNullOrEmpty(Settings.Default.Options))
          {
            try
            {
              using (var reader = new StringReader(Settings.Default.Options))
                options = (OptionsTO)new XmlSerializer(typeof(OptionsTO)).Deserialize(reader);
            }
            catch (Exception e)
            {
              Logger.Exception(e, "Could not read the options, using defaults.");
            }
          }
          options = options ?? new OptionsTO();
          options.BackupUserName = Environment.UserName;
          options.BackupApplicationLocation = typeof(OptionsTO).Assembly.Location;
          options.UserCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
          instance = options;
        }
        return instance;
      }
    }

    private static readonly string registryPath = RegistryUtilities.GetProductKey(typeof(OptionsTO).Assembly);

    /// <summary>Whether the tray watches only removable drives for USB-device backups, as Save put it into the
    /// user's registry (the tray, another program, cannot read the main program's settings); without a value true.</summary>
    public static bool DetectOnlyRemovableDrivesFromRegistry => !bool.FalseString.Equals(RegistryUtilities.LoadUserRegistryKey(registryPath, nameof(DetectOnlyRemovableDrives)));

    /// <summary>A copy of the backup settings part, as sent with each backup or restore.</summary>
    public BackupSettingsTO GetAsBackupSettings()
    {
      var settings = new BackupSettingsTO();
      settings.CopyFrom(this);
      return settings;
    }

    /// <summary>Writes the options to the user settings, the removable-drive option also to the user's registry.</summary>
    public void Save()
    {
      var text = new StringBuilder();
      using (var writer = new StringWriter(text))
        new XmlSerializer(typeof(OptionsTO)).Serialize(writer, this);
      Settings.Default.Options = text.ToString();
      Settings.Default.Save();
      RegistryUtilities.SaveUserRegistryKey(registryPath, nameof(DetectOnlyRemovableDrives), DetectOnlyRemovableDrives.ToString());
    }

    public override string ToString() => ToString(false, null);
  }
}
