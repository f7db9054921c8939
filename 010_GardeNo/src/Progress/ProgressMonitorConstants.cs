namespace GardeNo.Progress
{
	/// <summary>
	///     The progress monitor constants class.
	/// </summary>
	public class ProgressMonitorConstants
	{
		/// <summary>
		///     Value for unknown work to be done -> no percentage based progress bar.
		/// </summary>
		public const int UNKNOWN_WORK = -1;
	}
}
