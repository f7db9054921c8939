/*
 * Sends every command to several script writers at once. Each WriteCommand is forwarded to each
 * sub writer in the order given to the constructor, so one call produces the same command in every
 * target format.
 */
namespace GardeNo.Utilities.Command
{

	/// <summary>Represents a ICommandFileWriter instance which dispatches each call to an array of command file writers.</summary>
	public class DispatchCommandFileWriter<CL> : ICommandFileWriter<CL>
	{
		/// <summary>The array of sub writers.</summary>
		private readonly ICommandFileWriter<CL>[] _commandFileWriters;

		public DispatchCommandFileWriter(params ICommandFileWriter<CL>[] commandFileWriters)
		{
			ArgumentChecker.CheckNotNull(commandFileWriters, "commandFileWriters");
			// A null entry would only fail later, during dispatch, so it is rejected here.
			ArgumentChecker.CheckAllNotNull(commandFileWriters, "commandFileWriters");
			_commandFileWriters = commandFileWriters;
		}

		public int Count
		{
			get { return _commandFileWriters.Length; }
		}

		public ICommandFileWriter<CL> this[int index]
		{
			get
			{
				ArgumentChecker.CheckRange(index, 0, _commandFileWriters.Length, "index");
				return _commandFileWriters[index];
			}
		}

		public string Variable(string variableName)
		{
			// This does not depend on any sub writer, because the variable marker is shared by all
			// CommandFileWriter types.
			return CommandFileWriter<CL>.GetVariable(variableName);
		}

		public void WriteCommand(CL command, params string[] arguments)
		{
			foreach (ICommandFileWriter<CL> writer in _commandFileWriters)
			{
				// Each writer receives the same argument array and transforms it with its own
				// rules.
				writer.WriteCommand(command, arguments);
			}
		}
	}

}
