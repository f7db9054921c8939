namespace GardeNo.HardlinkBackup.Engine
{
	/// <summary>
	/// Holder for the engine's hidden-string lookups (w.kz). The texts are not restored: each lookup
	/// returns its own key.
	/// </summary>
	internal static class w
	{
		public static string kz(int k) => k.ToString();
	}
}
