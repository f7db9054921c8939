/*
 * Builds Windows batch scripts on top of the generic command writer: the constructor registers one
 * pattern and parameter-type list per shell command, and the three overrides decide how variable,
 * option and path parameters are rendered. Because the base writer buffers output until a file is
 * opened, every script starts with the start-up lines the constructor writes.
 */
using System;


namespace GardeNo.Utilities.Command
{

	/// <summary>
	/// A command file writer that writes Windows batch (bat) files.
	/// </summary>
	public class BatchCommandFileWriter : CommandFileWriter<ShellCommands>
	{
		public BatchCommandFileWriter()
		{
			DefineCommandPattern(ShellCommands.Comment, "rem {0}", ParamType.Text);
			DefineCommandPattern(ShellCommands.Echo, "echo/{0}", ParamType.Text);
			// Redirecting to NUL discards the output of cd.
			DefineCommandPattern(ShellCommands.ChangeDir, @"cd {0} > NUL", ParamType.Path);
			DefineCommandPattern(ShellCommands.Move, @"move {0} {1}", ParamType.Path, ParamType.Path);
			DefineCommandPattern(ShellCommands.Copy, @"copy {0} {1}", ParamType.Path, ParamType.Path);
			DefineCommandPattern(ShellCommands.CopyWithOptions, @"copy {0} {1} {2}", ParamType.Path, ParamType.Path, ParamType.Option);
			// The option, index 3, is written first and the destination path, index 2, last. For
			// example, "a", "b", "c", "y" gives: copy /y "a" + "b" "c".
			DefineCommandPattern(ShellCommands.CopyPlusWithOptions, @"copy {3} {0} + {1} {2}", ParamType.Path, ParamType.Path, ParamType.Path, ParamType.Option);
			// Argument 0 is the link target and argument 1 is the new link, so the pattern swaps
			// them to fit mklink's order.
			DefineCommandPattern(ShellCommands.Link, @"mklink {1} {0}", ParamType.Path, ParamType.Path);
			DefineCommandPattern(ShellCommands.SymLink, @"mklink/j {1} {0}", ParamType.Path, ParamType.Path);
			DefineCommandPattern(ShellCommands.SymLinkDir, @"mklink/d {1} {0}", ParamType.Path, ParamType.Path);
			DefineCommandPattern(ShellCommands.JunctionDir, @"mklink/j {1} {0}", ParamType.Path, ParamType.Path);
			DefineCommandPattern(ShellCommands.Delete, @"del {0}", ParamType.Path);
			DefineCommandPattern(ShellCommands.DeleteDir, @"rd/s {0}", ParamType.Path);
			DefineCommandPattern(ShellCommands.MakeDir, @"mkdir {0}", ParamType.Path);
			// The value is typed as Path, so it is made relative to the root and quoted like any
			// path.
			DefineCommandPattern(ShellCommands.Set, @"set {0}={1}", ParamType.VariableName, ParamType.Path);

			// ReSharper disable ExplicitCallerInfoArgument

			// Set default environment
			WriteCommand(ShellCommands.Echo, "Batch file started.");
			// "echo." prints an empty line.
			WriteLine("echo.");
			// The script directory is written as a raw line, since %~dp0 is not a %name% variable
			// and is not made relative or quoted.
			WriteLine("cd %~dp0 > NUL");

			// ReSharper restore ExplicitCallerInfoArgument
		}

		/// <summary>
		/// For example, "$$TEMP" reaches here as "TEMP" and is written as %TEMP%.
		/// </summary>
		protected override string ParameterToVariableValue(ShellCommands command, int parameterIndex, string parameter)
		{
			return String.Format("%{0}%", parameter);
		}

		/// <summary>
		/// For example, "y" becomes "/y".
		/// </summary>
		protected override string ParameterToOptionValue(ShellCommands command, int parameterIndex, string parameter)
		{
			return String.Format("/{0}", parameter);
		}

		/// <summary>
		/// This receives the path after it has been made relative. For example, "a/b c" becomes
		/// "a\b c" in quotes.
		/// </summary>
		protected override string ParameterToPathValue(ShellCommands command, int parameterIndex, string parameter)
		{
			parameter = parameter.Replace(@"/", @"\");
			return String.Format("\"{0}\"", parameter);
		}
	}

}
