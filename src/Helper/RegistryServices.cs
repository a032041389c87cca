/*
 * Implements IRegistryServices on the live registry, choosing HKLM or HKCU from RegistryBase and
 * turning missing values into defaults instead of exceptions.
 */
using Microsoft.Win32;

namespace UtilityDotNet.Helper
{
	public class RegistryServices : IRegistryServices
	{
		public RegistryKey OpenSubKey(string path, RegistryBase registryBase)
		{
			var hive = registryBase == RegistryBase.HKLM ? Registry.LocalMachine : Registry.CurrentUser;
			return hive.OpenSubKey(path);
		}

		public string GetStringValue(RegistryKey key, string name, string defaultValue = null, bool doNotExpand = false)
		{
			var options = doNotExpand ? RegistryValueOptions.DoNotExpandEnvironmentNames : RegistryValueOptions.None;
			return key.GetValue(name, defaultValue, options)?.ToString() ?? string.Empty;
		}

		public int GetDwordValue(RegistryKey key, string name, int defaultValue)
		{
			// Only a value stored as a DWORD unboxes to int. A string such as "1" or a QWord
			// (boxed as long) yields defaultValue.
			return key.GetValue(name) is int value ? value : defaultValue;
		}

		public object GetValue(RegistryKey key, string name)
		{
			return key.GetValue(name);
		}

		public bool GetStringValueFromHKLMIfNotThenHKCU(string path, string name, out string value)
		{
			// HKLM is tried first. A missing key in either hive is skipped through the
			// null-conditional. Any non-null value ends the search, even an empty string.
			foreach (var registryBase in new[] { RegistryBase.HKLM, RegistryBase.HKCU })
			{
				using (var key = OpenSubKey(path, registryBase))
				{
					var found = key?.GetValue(name);
					if (found != null)
					{
						value = found.ToString();
						return true;
					}
				}
			}
			value = string.Empty;
			return false;
		}
	}
}
