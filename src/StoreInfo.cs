namespace UtilityDotNet
{
	/// <summary>
	/// Filled from the same-named values of a Dazzle site key, so every property stays a string.
	/// </summary>
	public class StoreInfo
	{
		public string configUrl { get; set; }
		public string StoreId { get; set; }
		public string FtuUrl { get; set; }
	}
}
