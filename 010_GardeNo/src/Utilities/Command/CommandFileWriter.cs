using System;
using System.Collections.Generic;
using System.IO;
using System.Text;


namespace GardeNo.Utilities.Command
{

	/// <summary>Represents a command file writer that generates script files for different platforms and languages.
	/// The command set CT depends on the platform and is implemented by derived classes of CommandFileWriter.</summary>
	/// <remarks>Commands are defined with a pattern and the types of their parameters. When WriteCommand is called,
	/// each parameter is transformed according to its parameter type before it is inserted into the pattern.
	/// <list type="bullet">
	/// 
	/// <item><description>Parameters starting with VARIABLE_MARKER ("$$") will be output as variables.</description></item>
	/// 
	/// <item><description>If a root directory is supplied, the writer will output path parameters relative to the
	/// root directory.</description></item>
	/// 
	/// <item><description>Until a file is opened, all output is buffered.</description></item>
	/// 
	/// </list></remarks>
	public class CommandFileWriter<CT> : ICommandFileWriter<CT>
	{
		public enum ParamType
		{
			/// <summary>The parameter is text that is written unchanged.</summary>
			Text,

			/// <summary>The parameter is a path that can optionally be made relative to the rootdirectory if it has one.</summary>
			Path,

			/// <summary>The parameter is an option and is written in the option notation of the script language.</summary>
			Option,

			/// <summary>The parameter is name of a variable to be set. It is written unchanged.</summary>
			VariableName,

			/// <summary>The parameter is the value of a variable. It is written in the variable resolution notation of
			/// the script language.</summary>
			VariableValue,
		}

		/// <summary>The placeholder marker character.</summary>
		public const string UNINTERPRETED_MARKER = "$";

		/// <summary>This is the combination of characters used to mark texts that represent variables</summary>
		public const string VARIABLE_MARKER = "$$";

		#region attribute

		private StreamWriter _stream;
		private string _rootDirectory;
		private readonly StringBuilder _buffer = new StringBuilder();
		/// <summary>
		/// The writer starts offline, so all output goes to _buffer until OpenFile is called.
		/// </summary>
		private bool _offline = true;
		private readonly Dictionary<CT, string> _commandPatterns = new Dictionary<CT, string>();
		private readonly Dictionary<CT, ParamType[]> _expectedTypes = new Dictionary<CT, ParamType[]>();
		private string _newLine = Environment.NewLine;

		#endregion attribute

		#region constructor

		public CommandFileWriter()
		{
		}

		#endregion constructor

		#region properties

		public string NewLine
		{
			get { return _newLine; }
			set { _newLine = value; }
		}

		public void DefineCommandPattern(CT command, string pattern, params ParamType[] parameterTypes)
		{
			ArgumentChecker.CheckNotNull(command, "command");
			ArgumentChecker.CheckNotNull(pattern, "pattern");
			// Dictionary.Add throws on a duplicate, so each command can be defined only once.
			_commandPatterns.Add(command, pattern);
			_expectedTypes.Add(command, parameterTypes);
		}

		protected ParamType ExpectedType(CT command, int parameterIndex)
		{
			ParamType[] paramTypes;

			if (_expectedTypes.TryGetValue(command, out paramTypes))
			{
				// A parameter with no declared type, or a command with no types, is treated as a
				// Path.
				if (parameterIndex >= 0 && paramTypes.Length > parameterIndex)
				{
					return paramTypes[parameterIndex];
				}

				return ParamType.Path;
			}

			return ParamType.Path;
		}

		/// <summary>The root directory of the file currently being written on. When specified, the writer will
		/// try to find the relative path starting at the specified root directory.</summary>
		public string RootDirectory
		{
			get { return _rootDirectory; }
			set {
					_rootDirectory = value;
				}
		}

		private string ProcessRelativePath(string path)
		{
			// Paths are made relative only when both the path and a root directory are set.
			// Otherwise they pass through unchanged.
			if (path != null && _rootDirectory != null)
			{
				return PathUtilities.GetRelativePath(_rootDirectory, path, true);
			}

			return path;
		}

		public bool Offline
		{
			get { return _offline; }
		}

		#endregion properties

		#region methods

		public void OpenFile(FileStream fileStream, Encoding encoding)
		{
			ArgumentChecker.CheckNotNull(fileStream, "fileStream");

			// Writing, opening and closing share this lock, so text cannot be split between the
			// buffer and the stream.
			lock(this)
			{
				if(!_offline)
				{
					throw new Exception("The command stream is already open. Please call CloseFile before calling OpenFile.");
				}

				_stream = new StreamWriter(fileStream, encoding);
				_offline = false;
				// Buffered text is written first so the file keeps the order of all earlier
				// writes. The buffer is then cleared so the text is not written twice.
				_stream.Write(_buffer.ToString());
				_buffer.Length = 0;
			}
		}

		public void CloseFile()
		{
			// Closing a writer that is not open does nothing.
			if (_offline)
			{
				return;
			}

			lock(this)
			{
				if (_offline)
				{
					return;
				}
				_offline = true;
				_stream.Flush();
				_stream.Close();
				_stream = null;
			}
		}

		public static string GetVariable(string variableName)
		{
			return VARIABLE_MARKER + variableName;
		}

		public string Variable(string variableName)
		{
			return CommandFileWriter<CT>.GetVariable(variableName);
		}

		public void WriteToFile(string filename, Encoding encoding)
		{
			ArgumentChecker.CheckNotNull(filename, filename);
			lock(this)
			{
				if(!_offline)
				{
					throw new Exception("The command stream is already open. Please call CloseFile before calling OpenFile.");
				}

				FileUtilities.EnsureDirectoryForFileExists(filename);
				// This overwrites the file. The writer stays offline and the buffer is kept, so
				// writing another file produces the same content plus any later output.
				_stream = new StreamWriter(filename, false, encoding);
				_stream.Write(_buffer.ToString());
				_stream.Flush();
				_stream.Close();
			}
		}

		public void Write(string text)
		{
			// Null and empty text are ignored.
			if(String.IsNullOrEmpty(text))
			{
				return;
			}

			lock(this)
			{
				if(_offline)
				{
					_buffer.Append(text);
				}
				else
				{
					_stream.Write(text);
				}
			}
		}

		public void WriteLine(string text)
		{
			// An empty string still writes a line break, but null writes nothing.
			if (text == null)
			{
				return;
			}
			Write(text + NewLine);
		}

		public void WriteCommand(CT command, params string[] arguments)
		{
			ArgumentChecker.CheckNotNull(command, "command");
			if (!_commandPatterns.ContainsKey(command))
			{
				throw new ArgumentException("The specified command is not defined in this script writer's definitions.");
			}

			// Process arguments.
			string[] trArguments = new string[arguments.Length];
			for(int i = 0; i < arguments.Length; ++i)
			{
				// Each argument is transformed by its position, using the types declared for that
				// command.
				trArguments[i] = TransformParameter(command, i, arguments[i]);
			}
			string pattern = _commandPatterns[command];
			WriteLine(String.Format(pattern, trArguments));
		}

		protected string TransformParameter(CT command, int parameterIndex, string parameter)
		{
			ParamType expectedType = ExpectedType(command, parameterIndex);
			// Check for variable.
			if(parameter.StartsWith(VARIABLE_MARKER))
			{
				// Variables get special treatment.
				expectedType = expectedType == ParamType.VariableName ? ParamType.VariableName : ParamType.VariableValue;
				// The two-character VARIABLE_MARKER is removed.
				parameter = parameter.Substring(2);
			}
			switch(expectedType)
			{
				case ParamType.Text:
				case ParamType.VariableName:
				{
					return parameter;
				}

				case ParamType.VariableValue:
				{
					return ParameterToVariableValue(command, parameterIndex, parameter);
				}

				case ParamType.Option:
				{
					return ParameterToOptionValue(command, parameterIndex, parameter);
				}

				case ParamType.Path:
				{
					return ParameterToPathValue(command, parameterIndex, ProcessRelativePath(parameter));
				}

				default:
					throw new ArgumentOutOfRangeException();
			}
		}

		protected virtual string ParameterToVariableValue(CT command, int parameterIndex, string parameter)
		{
			return string.Format("", parameter);
		}

		protected virtual string ParameterToOptionValue(CT command, int parameterIndex, string parameter)
		{
			return string.Format("--{0}", parameter);
		}

		protected virtual string ParameterToPathValue(CT command, int parameterIndex, string parameter)
		{
			return string.Format("\"{0}\"", parameter);
		}

		#endregion methods

	}

}
