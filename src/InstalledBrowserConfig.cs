/*
 * Carries three version strings. The package test shows a value not found comes back empty rather
 * than null.
 */
namespace UtilityDotNet
{
	public class InstalledBrowserConfig
	{
		public string CEBVersion { get; set; }
		public string MinSupportedCWAVersion { get; set; }
		public string MaxSupportedCWAVersion { get; set; }
	}
}
