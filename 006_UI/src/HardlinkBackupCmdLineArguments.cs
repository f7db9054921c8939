/*
 * Parses the main program's command line into flags, a backup name, a registration key, property
 * pairs and start-up paths, and reports problems through Invalidate. Options only set flags. Each
 * non-option argument is read as the value of the option before it, or else as a property pair or
 * a path. The count of paths is checked at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GardeNo.Utilities.Command;

/// <summary>
/// Command line of the main program:
/// <c>[-silent|-execute|-summary] [-portable] [-name BACKUPSETNAME] FILE...</c>,
/// <c>-startservice</c>, <c>-register KEY</c>, <c>-property NAME=VALUE...</c>.
/// Message ids are the GlobalStrings resource names.
/// </summary>
public sealed class HardlinkBackupCmdLineArguments : CommandLineArguments
{
  /// <summary>
  /// Shared instance built with the parameterless constructor.
  /// </summary>
  private static readonly HardlinkBackupCmdLineArguments current = new HardlinkBackupCmdLineArguments();

  public static HardlinkBackupCmdLineArguments Current => current;

  public HardlinkBackupCmdLineArguments() { }

  public HardlinkBackupCmdLineArguments(string args) : base(args) { }

  public bool SilentMode { get; private set; }
  public bool PortableMode { get; private set; }
  public bool StartService { get; private set; }
  public bool RegisterMode { get; private set; }
  public bool PropertyMode { get; private set; }
  public bool SummaryMode { get; private set; }
  public bool ExecuteMode { get; private set; }
  public string RegistrationKey { get; private set; }
  public string BackupName { get; private set; }
  public string[] StartUpFiles { get; private set; }
  public IEnumerable<KeyValuePair<string, string>> PropertiesToSet { get; private set; }

  protected override void ParseCommandLineArguments(CommandLineArgument[] arguments, int optionCount, int parameterCount)
  {
    var files = new List<string>();
    var properties = new List<KeyValuePair<string, string>>();
    foreach (CommandLineArgument argument in arguments)
    {
      if (argument.IsOption)
      {
        switch (argument.OptionName)
        {
          case "silent": SilentMode = true; break;
          case "portable": PortableMode = true; break;
          case "startservice": StartService = true; break;
          case "register": RegisterMode = true; break;
          case "property": PropertyMode = true; break;
          case "summary": SummaryMode = true; break;
          case "execute": ExecuteMode = true; break;
          // -name sets no flag; its value is read below from an argument whose last option is
          // name.
          case "name": break;
          default: Invalidate("CommandLineIllegalOption", argument.OptionName); break;
        }
        continue;
      }
      // -name and -register take the argument as their value. Only arguments after -property can
      // become pairs, because PropertyMode is set while the loop runs.
      string option = argument.LastOptionArgument?.OptionName;
      if (option == "name")
      {
        BackupName = argument.Argument;
      }
      else if (option == "register")
      {
        RegistrationKey = argument.Argument;
      }
      else if (PropertyMode && argument.Argument.IndexOf('=') > 0)
      {
        // Splits at the first '=': the key is trimmed and the value is not, so "Lang = de" gives
        // "Lang" and " de". An argument starting with '=' falls through to the path check.
        int i = argument.Argument.IndexOf('=');
        properties.Add(new KeyValuePair<string, string>(argument.Argument.Substring(0, i).Trim(), argument.Argument.Substring(i + 1)));
      }
      else if (SummaryMode ? !Directory.Exists(argument.Argument) : !File.Exists(argument.Argument))
      {
        // Summary mode expects existing backup set directories, other modes existing files; each
        // missing one is reported and not counted.
        Invalidate(SummaryMode ? "CommandLineBackupsetNotExisting" : "CommandLineFileNotExisting", argument.Argument);
      }
      else
      {
        files.Add(argument.Argument);
      }
    }

    if (Valid && ((SilentMode || ExecuteMode || SummaryMode) ? files.Count < 1 : files.Count > 1))  // a missing file is reported once, not as a wrong count too
    {
      // Silent, execute and summary runs need at least one path; any other run takes at most one.
      Invalidate("CommandLineIllegalFileCount", files.Count);
    }
    StartUpFiles = files.ToArray();
    PropertiesToSet = properties;
  }
}
