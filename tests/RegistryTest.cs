using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

/// <summary>
/// Writes the keys a test needs into Mono's registry and deletes them, with everything under the
/// Obrotro keys, when the test ends.
/// </summary>
public abstract class RegistryTest : IDisposable
{
	protected const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroOnlinePluginPackWeb";
	private readonly List<string> written = new List<string> { @"SOFTWARE\Obrotro", @"Software\Policies\Obrotro" };

	protected void Set(RegistryKey hive, string path, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
	{
		written.Add(path);
		using (var key = hive.CreateSubKey(path))
		{
			if (name != null)
				key.SetValue(name, value, kind);
		}
	}

	public void Dispose()
	{
		foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
			foreach (var path in written.Distinct())
				hive.DeleteSubKeyTree(path, false);
	}
}
