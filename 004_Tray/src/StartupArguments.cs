/*
 * Parses the process command line into a single flag. The option named by the OPTION resource sets
 * it, while any other option or any plain parameter invalidates the arguments. Program reads the
 * flag through IsUserPortRequested on the shared instance returned by GetDefault.
 */
using GardeNo.Utilities.Command;
using System;
using Properties = GardeNo.HardlinkBackup.UI.Properties;

public sealed class StartupArguments : CommandLineArguments
{
    private bool _useUserPort;

    public StartupArguments()
        : base()
    { }

    public StartupArguments(string commandLineArgs)
        : base(commandLineArgs)
    { }

    /// <summary>
    /// Created once when the class is first used, so every GetDefault call returns the same parsed
    /// result.
    /// </summary>
    static private readonly StartupArguments INSTANCE = new StartupArguments();

    public bool IsArgumentsValid()
    {
        return base.IsValid();
    }

    public static StartupArguments GetDefault()
    {
        return StartupArguments.INSTANCE;
    }

    public bool IsUserPortRequested()
    {
        return this._useUserPort;
    }

    private void SetUseUserPort(bool useUserPort)
    {
        this._useUserPort = useUserPort;
    }

    /// <summary>
    /// Repeating the option only sets the flag again, and with no arguments the flag stays false;
    /// optionCount and parameterCount are not used.
    /// </summary>
    protected override void ParseCommandLineArguments(CommandLineArguments.CommandLineArgument[] arguments, int optionCount, int parameterCount)
    {
        foreach (CommandLineArguments.CommandLineArgument argument in arguments)
        {
            if (argument.IsOption)
            {
                if (argument.OptionName.Equals(Properties.Resources.OPTION))
                {
                    this.SetUseUserPort(true);
                    continue;
                }
                else
                {
                    this.Invalidate(Properties.Resources.GardeNo_HardlinkBackup_Options_COMMAND_LINE_ARGS_META_INFO, argument.OptionName);
                    continue;
                }
            }
            else if (argument.IsParameter)
            {
                // c:\app.exe 1 notanoption
                // c:\app.exe option notanoption
                this.Invalidate(Properties.Resources.GardeNo_HardlinkBackup_Options_COMMAND_LINE_ARGS_META_INFO, argument.Argument);
                continue;
            }
        }
    }
}
