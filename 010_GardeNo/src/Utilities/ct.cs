namespace GardeNo.Utilities
{
	/// <summary>
	/// Holder of the hidden (obfuscated) string lookup of the file filters. It returns its own key, not the text.
	/// </summary>
	internal static class ct
	{
		internal static string dhy(int key) => key.ToString();
	}
}
