using System;
using System.Collections.Generic;
using System.Resources;
using System.Text;


namespace GardeNo.Utilities.Command
{
	/// <summary>Helps to parse commandline argument lists.</summary>
	public abstract class CommandLineArguments
	{
		#region member fields

		/// <summary>The executable file name</summary>
		private string _executableFile;

		#endregion member fields

		/// <summary>
		/// Called by the constructor with the parsed arguments. Implementations should call Invalidate for
		/// invalid arguments.
		/// </summary>
		/// <param name="arguments">The parsed arguments.</param>
		/// <param name="optionCount">The number of options.</param>
		/// <param name="parameterCount">The number of parameters.</param>
		protected abstract void ParseCommandLineArguments(CommandLineArgument[] arguments, int optionCount, int parameterCount);

		/// <summary>Parses command line arguments.</summary>
		protected CommandLineArguments() : this(Environment.GetCommandLineArgs(), true) {}

		/// <summary>Parses command line arguments using the specified arguments string.</summary>
		protected CommandLineArguments(string args) : this(ArgumentsStringToArray(args), false) {}

		/// <summary>
		/// Each entry holds the message id at [0], followed by its format arguments.
		/// </summary>
		private List<object[]> _validationMessages = new List<object[]>();
		
		/// <summary>
		///  Parses command line arguments.
		/// </summary>
		/// <param name="args">A string array containing the command line arguments.</param>
		/// <param name="firstArgumentIsExecutable">When true, the first given argument is assumed to contain the
		/// full qualified filename of the executable file and is copied to ExecutableFile and removed from the
		/// arguments list.</param>
		protected CommandLineArguments(string[] args, bool firstArgumentIsExecutable)
		{
			if(firstArgumentIsExecutable)
			{
				_executableFile = args[0];
				// The executable is dropped from the argument list, so later indexes count only
				// the real arguments.
				string[] newArguments = new string[args.Length - 1];
				if(args.Length != 0)
				{
					Array.ConstrainedCopy(args, 1, newArguments, 0, newArguments.Length);
				}
				args = newArguments;
			}
			else
			{
// ReSharper disable AssignNullToNotNullAttribute
				_executableFile = System.Reflection.Assembly.GetEntryAssembly()?.CodeBase;
// ReSharper restore AssignNullToNotNullAttribute
			}

			List<CommandLineArgument> argumentList = new List<CommandLineArgument>();
			int optionCount = 0;
			int paramCount = 0;
			CommandLineArgument lastOptionArg = null;
			for(int i = 0; i < args.Length; ++i)
			{
				// Each argument records its running index among options or among parameters, and
				// the option just before it.
				CommandLineArgument arg = new CommandLineArgument(args[i], i, optionCount, paramCount, lastOptionArg);
				argumentList.Add(arg);
				if(arg.IsOption)
				{
					optionCount++;
					lastOptionArg = arg;
				}
				else
				{
					paramCount++;
					// The link is reset so a parameter only refers to an option directly in front
					// of it.
					lastOptionArg = null;
				}
			}

			// This abstract call runs inside the base constructor, before any derived constructor
			// body and its field setup.
			ParseCommandLineArguments(argumentList.ToArray(), optionCount, paramCount);
		}

		public bool Valid
		{
			get { return IsValid(); }
		}

		public string ExecutableFile
		{
			get { return _executableFile; }
		}

		public string[] ValidationMessageIds
		{
			get
			{
				string[] arr = new string[_validationMessages.Count];
				for(int i = 0; i < arr.Length; ++i)
				{
					arr[i] = (string)_validationMessages[i][0];
				}

				return arr;
			}
		}

		public Object[][] ValidationMessageParameters
		{
			get
			{
				Object[][] arr = new Object[_validationMessages.Count][];
				for(int i = 0; i < arr.Length; ++i)
				{
					Object[] parameterList = new Object[_validationMessages[i].Length - 1];
					if(parameterList.Length != 0)
					{
						Array.ConstrainedCopy(_validationMessages[i], 1, parameterList, 0, parameterList.Length);
					}

					arr[i] = parameterList;
				}

				return arr;
			}
		}

		private static string[] ArgumentsStringToArray(string validationMessageIds)
		{
			// The text is split on spaces, except inside double quotes, with backslash as the
			// escape character.
			string[] args = StringUtilities.SplitSegmentsOutsideBraces(
				validationMessageIds, // string to split
				" ", // string to split by
				null, // initiator tokens
				null, // delimiter tokens
				"\"", // open/close dual-meaning tokens
				"\"", // open/close dual-meaning tokens
				"\\"); // escape characters

			// Remove quotation marks.
			for(int i = 0; i < args.Length; i++)
			{
				args[i] = args[i].Trim();
				// Only quotes surrounding the whole argument are removed. For example, "\"a b\""
				// becomes "a b".
				if(args[i].StartsWith("\"") && args[i].EndsWith("\""))
				{
					args[i] = args[i].Substring(1, args[i].Length - 2);
				}
			}
			return args;
		}

		public bool IsValid()
		{
			return _validationMessages.Count < 1;
		}

		public void FailIfInvalid(ResourceManager resourceManager)
		{
			if (Valid)
			{
				return;
			}
			throw new ArgumentException(GetValidationMessages(resourceManager, Environment.NewLine));
		}

		public string GetValidationMessages(ResourceManager resourceManager, string messageSeparator)
		{
			StringBuilder buffer = new StringBuilder();
			string[] messageIds = ValidationMessageIds;
			string format;
			Object[][] parameters = ValidationMessageParameters;
			for(int i = 0; i < messageIds.Length; ++i)
			{
				// A resource text is used as the format if one exists. Otherwise the message id
				// itself is the format.
				if(resourceManager != null && resourceManager.GetString(messageIds[i]) != null)
				{
					format = resourceManager.GetString(messageIds[i]);
				}
				else
				{
					format = messageIds[i];
				}

				if(i > 0 && messageSeparator != null)
				{
					buffer.Append(messageSeparator);
				}

				// The format goes through String.Format, so braces in it are read as placeholders.
				buffer.Append(String.Format(format, parameters[i]));
			}

			return buffer.ToString();
		}

		protected void Invalidate(string messageId, params Object[] parameters)
		{
			ArgumentChecker.CheckNotNull(messageId, "messageId");
			Object[] parameterList;
			if(parameters == null || parameters.Length < 1)
			{
				// The array always holds at least the id, so the parameter list derived from it
				// can be empty but never negative in length.
				parameterList = new Object[] { messageId };
			}
			else
			{
				parameterList = new Object[parameters.Length + 1]; // +1 for message id
				parameterList[0] = messageId;
				Array.ConstrainedCopy(parameters, 0, parameterList, 1, parameters.Length);
			}
			_validationMessages.Add(parameterList);
		}

		public class CommandLineArgument
		{
			private readonly string _argument;
			private readonly int _argumentIndex;
			private readonly int _index;
			private readonly CommandLineArgument _lastOptionArgument;

			internal CommandLineArgument(string arg, int argIndex, int optionIndex, int parameterIndex, 
				CommandLineArgument lastOptionArg)
			{
				ArgumentChecker.CheckNotNull(arg, "arg");

				_argument = arg;
				_argumentIndex = argIndex;
				_index = (this.IsOption) ? optionIndex : parameterIndex;
				_lastOptionArgument = lastOptionArg;
			}

			public string Argument
			{
				get { return _argument; }
			}

			public string OptionName
			{
				get { return GetOptionName(_argument); }
			}

			public bool IsOption
			{
				get { return GetOptionName(_argument) != null; }
			}

			public bool IsParameter
			{
				get { return GetOptionName(_argument) == null; }
			}

			public int ArgumentIndex
			{
				get { return _argumentIndex; }
			}

			public int ParameterIndex
			{
				get { return (IsParameter) ? _index : -1; }
			}

			public int OptionIndex
			{
				get { return IsOption ? _index : -1; }
			}

			public CommandLineArgument LastOptionArgument
			{
				get { return (IsParameter) ? _lastOptionArgument : null; }
			}

			protected static string GetOptionName(string arg)
			{
				ArgumentChecker.CheckNotNull(arg, "arg");
				arg = arg.Trim();
				// "--" must be checked before "-", or "--name" would yield "-name". Option names
				// are trimmed and lowercased.
				if (arg.StartsWith("--"))
				{
					return arg.Substring(2).Trim().ToLowerInvariant();
				}
				// "/" starts an option only where it does not start an absolute path (not on Linux).
				if (arg.StartsWith("/") && System.IO.Path.DirectorySeparatorChar != '/')
				{
					return arg.Substring(1).Trim().ToLowerInvariant();
				}
				if (arg.StartsWith("-"))
				{ 
					return arg.Substring(1).Trim().ToLowerInvariant();
				}
				return null;
			}
		}
	}

}
