/*
 * Configures a command file writer that emits Unix shell script lines. The constructor maps each
 * ShellCommands value to a format pattern with typed parameters, and the overrides give variable,
 * option and path parameters their shell syntax. The constructor's last step writes the echo_echo
 * assignment, so that variable is defined at the top of the script before any Echo line that
 * expands it.
 */
namespace GardeNo.Utilities.Command
{
	public class UnixShellCommandFileWriter : CommandFileWriter<ShellCommands>
	{
		public UnixShellCommandFileWriter()
		{
			NewLine = @"
";

			DefineCommandPattern(ShellCommands.Comment, "# {0}", ParamType.Text);
			// The doubled braces are format escapes, so this produces "${echo_echo}" "text", which
			// runs whatever command echo_echo holds.
			DefineCommandPattern(ShellCommands.Echo, @"""${{echo_echo}}"" ""{0}""", ParamType.Text);

			DefineCommandPattern(ShellCommands.ChangeDir, @"cd {0}", ParamType.Path);

			DefineCommandPattern(ShellCommands.Move, @"mv {0} {1}", ParamType.Path, ParamType.Path);
			DefineCommandPattern(ShellCommands.Copy, @"cp {0} {1}", ParamType.Path, ParamType.Path);
			// The option slot comes first in the output, so with option r the line reads cp -r
			// "src" "dst".
			DefineCommandPattern(ShellCommands.CopyWithOptions, @"cp {2} {0} {1}", ParamType.Path, ParamType.Path, ParamType.Option);
			DefineCommandPattern(ShellCommands.CopyPlusWithOptions, @"cp {3} {0} {1}/{2}", ParamType.Path, ParamType.Path, ParamType.Path, ParamType.Option);
			DefineCommandPattern(ShellCommands.Link, @"ln -sf {0} {1}", ParamType.Path, ParamType.Path);

			DefineCommandPattern(ShellCommands.SymLink, @"ln -s -f {0} {1}", ParamType.Path, ParamType.Path);
			DefineCommandPattern(ShellCommands.SymLinkDir, @"ln -s -f {0} {1}", ParamType.Path, ParamType.Path);
			DefineCommandPattern(ShellCommands.JunctionDir, @"ln -s -f {0} {1}", ParamType.Path, ParamType.Path);

			DefineCommandPattern(ShellCommands.Delete, @"rm {0}", ParamType.Path);
			DefineCommandPattern(ShellCommands.DeleteDir, @"rm -r -f {0}", ParamType.Path);

			DefineCommandPattern(ShellCommands.MakeDir, @"mkdir -p {0}", ParamType.Path);

            DefineCommandPattern(ShellCommands.Set, @"{0}={1}", new ParamType[] { ParamType.VariableName, ParamType.Path });

			// define variable
			WriteLine(@"echo_echo=""echo""");
		}

		protected override string ParameterToVariableValue(ShellCommands command, int parameterIndex, string parameter)
		{
			// The outer {{ and }} become literal braces around the parameter, so dir becomes
			// ${dir}.
			return string.Format("${{{0}}}", parameter);
		}

		protected override string ParameterToOptionValue(ShellCommands command, int parameterIndex, string parameter)
		{
			// Adds a single dash, so r becomes -r and a multi-letter value like rf becomes -rf.
			return string.Format("-{0}", parameter);
		}

		/// <summary>
		/// Windows-style separators are converted and the whole path is quoted so spaces stay
		/// inside one shell word; for example C:\temp\a b becomes "C:/temp/a b".
		/// </summary>
		protected override string ParameterToPathValue(ShellCommands command, int parameterIndex, string parameter)
		{
			// replace all backslashes with slashes
			parameter = parameter.Replace(@"\", "/");

			// wrap it in double quotes.
			return string.Format(@"""{0}""", parameter);
		}
	}
}
