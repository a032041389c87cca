/*
 * Checks how CWAHelper derives the app version, store-app state, OS name, user-agent string,
 * processor architecture and installer version from registry values planted through
 * RegistryTest.Set.
 */
using System;
using Microsoft.Win32;
using UtilityDotNet;
using Xunit;

public class AppVersionTests : RegistryTest
{
	[Fact]
	public void ReadsTheUninstallKeyVersion()
	{
		Set(Registry.LocalMachine, Uninstall, "DisplayVersion", "24.2.0");
		var helper = new CWAHelper();
		Assert.False(helper.IsStoreApp());
		Assert.Equal("24.2.0", helper.GetAppVersionForWindows());
	}

	[Fact]
	public void StoreAppReadsThePackageAndCEBReadsItsOwnKey()
	{
		Set(Registry.LocalMachine, Uninstall, "DisplayVersion", "24.2.0");
		// An ApplicationType value, even an empty one, makes IsStoreApp true. The version then
		// comes back empty instead of the planted DisplayVersion.
		Set(Registry.LocalMachine, Uninstall, "ApplicationType", "");
		Set(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroEnterpriseBrowserV2", "DisplayVersion", "130.1");
		var helper = new CWAHelper();
		Assert.True(helper.IsStoreApp());
		Assert.Equal("", helper.GetAppVersionForWindows());

		// The switch takes effect on the existing instance, which now reads the V2 uninstall key.
		helper.EnableCEBIndependentV2();
		Assert.False(helper.IsStoreApp());
		Assert.Equal("130.1", helper.GetAppVersionForWindows());
	}

	[Fact]
	public void ReadsTheOSTypeAndUserAgentVersion()
	{
		const string path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
		Set(Registry.LocalMachine, path, "ProductName", "Windows 11 Pro");
		Set(Registry.LocalMachine, path, "DisplayVersion", "23H2");
		// UBR is a DWORD appended after the OS build. With OS version 10.0.22631 the expected
		// string is Windows/10.0 (23H2 Build 22631.3007).
		Set(Registry.LocalMachine, path, "UBR", 3007, RegistryValueKind.DWord);
		var version = Environment.OSVersion.Version;
		var helper = new CWAHelper();
		Assert.Equal("Windows 11 Pro", helper.GetOSTypeForWindows());
		Assert.Equal($"Windows/{version.Major}.{version.Minor} (23H2 Build {version.Build}.3007)", helper.GetDetailedWin32OSVersionForUserAgent());
	}

	[Fact]
	public void ReadsTheProcessorArchitectureAndInstallerVersion()
	{
		Set(Registry.LocalMachine, @"System\CurrentControlSet\Control\Session Manager\Environment", "PROCESSOR_ARCHITECTURE", "AMD64");
		var helper = new CWAHelper();
		Assert.Equal("AMD64", helper.GetProcessorArchitecture());
		// Nothing is planted for the installer version, so only a non-null answer is checked.
		Assert.NotNull(helper.GetInstallerVersion());
	}
}
