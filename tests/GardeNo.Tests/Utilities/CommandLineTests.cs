/*
 * Defines a small argument class that knows two options, where "target" takes the next parameter.
 * It checks how CommandLineArguments separates the executable, options and parameters, how unknown
 * options make the arguments invalid, and how the validation messages are joined.
 */
using System.Collections.Generic;
using System.IO;
using GardeNo.Utilities.Command;
using Xunit;

namespace GardeNo.Tests.Utilities
{
    public class CommandLineTests
    {
        /// <summary>Knows the options "verbose" and "target" (which takes the next parameter).</summary>
        class Arguments : CommandLineArguments
        {
            /// <summary>
            /// Filled by ParseCommandLineArguments: option names in the order seen, free
            /// parameters, and the value bound to target.
            /// </summary>
            public readonly List<string> Options = new List<string>();
            public readonly List<string> Parameters = new List<string>();
            public string Target;

            public Arguments(params string[] args) : base(args, true) { }

            /// <summary>
            /// Handles the arguments after the executable. The test below shows that only the
            /// parameter right after -target is bound to it, and later ones count as free
            /// parameters.
            /// </summary>
            protected override void ParseCommandLineArguments(CommandLineArgument[] arguments, int optionCount, int parameterCount)
            {
                foreach (var argument in arguments)
                {
                    if (argument.IsOption)
                    {
                        Options.Add(argument.OptionName);
                        if (argument.OptionName != "verbose" && argument.OptionName != "target")
                            Invalidate("Unknown option '{0}'", argument.Argument);
                    }
                    else if (argument.LastOptionArgument != null && argument.LastOptionArgument.OptionName == "target")
                        Target = argument.Argument;
                    else
                        Parameters.Add(argument.Argument);
                }
            }
        }

        [Fact]
        public void OptionsAndParametersAreToldApart()
        {
            // The first argument becomes ExecutableFile. The option name comes without its dashes
            // and in lower case, so "--Verbose" gives "verbose".
            var args = new Arguments("app.exe", "--Verbose", "-target", "dest", "src");

            Assert.True(args.Valid);
            Assert.Equal("app.exe", args.ExecutableFile);
            Assert.Equal(new[] { "verbose", "target" }, args.Options);
            Assert.Equal("dest", args.Target);
            Assert.Equal(new[] { "src" }, args.Parameters);
        }

        [Fact]
        public void UnknownOptionsMakeTheArgumentsInvalid()
        {
            var args = new Arguments("app.exe", "-verbose", "--bogus", "-x");

            Assert.False(args.Valid);
            // Messages are joined in order with the separator given, and each one shows the
            // argument as it was typed.
            Assert.Equal("Unknown option '--bogus'; Unknown option '-x'", args.GetValidationMessages(null, "; "));
        }

        [Fact]
        public void SlashStartsAnOptionOnlyWhereItIsNotAPath()
        {
            var args = new Arguments("app.exe", "/data/dir");

            bool slashIsPath = Path.DirectorySeparatorChar == '/';
            // Where '/' is the directory separator, "/data/dir" is a path parameter. Elsewhere it
            // is read as an unknown option, which empties Parameters and makes the arguments
            // invalid.
            Assert.Equal(slashIsPath ? new[] { "/data/dir" } : new string[0], args.Parameters);
            Assert.Equal(slashIsPath, args.Valid);
        }
    }
}
