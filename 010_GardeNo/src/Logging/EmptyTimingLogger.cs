using System;

namespace GardeNo.Logging
{
	/// <summary>Timing logger handed out when its level is disabled: it keeps level and text and logs nothing.</summary>
	internal sealed class EmptyTimingLogger : ITimingLogger
	{
		internal EmptyTimingLogger(LogLevel logLevel, string text, params object[] parameters)
		{
			LogLevel = logLevel;
			Text = text;
		}

		public LogLevel LogLevel { get; }
		public string Text { get; private set; }
		public object Context { get; set; }
		public void SetMessage(string text, params object[] parameters) => Text = text;
		public void Restart(string text, params object[] parameters) => Text = text;
		public void Cancel() { }
		public void Log() { }
		public void Dispose() { }
	}
}
