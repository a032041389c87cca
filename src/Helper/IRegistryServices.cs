using Microsoft.Win32;

namespace UtilityDotNet.Helper
{
	public enum RegistryBase
	{
		HKLM,
		HKCU
	}

	public interface IRegistryServices
	{
		/// <summary>
		/// Opens the key read-only; null when it is missing.
		/// </summary>
		RegistryKey OpenSubKey(string path, RegistryBase registryBase);

		/// <summary>
		/// A missing value gives the default, and string.Empty when that is null; doNotExpand
		/// returns an expandable string as stored.
		/// </summary>
		string GetStringValue(RegistryKey key, string name, string defaultValue = null, bool doNotExpand = false);

		int GetDwordValue(RegistryKey key, string name, int defaultValue);

		/// <summary>
		/// The raw value; null when it is missing.
		/// </summary>
		object GetValue(RegistryKey key, string name);

		/// <summary>
		/// The HKLM value when HKLM holds it, else the HKCU value; false when neither does.
		/// </summary>
		bool GetStringValueFromHKLMIfNotThenHKCU(string path, string name, out string value);
	}
}
