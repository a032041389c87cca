/*
 * Checks install paths, the build branch, install state, installed packages and browser config
 * against values planted in HKLM and HKCU, plus the launch-time write to HKCU.
 */
using System.IO;
using Microsoft.Win32;
using UtilityDotNet;
using Xunit;

public class InstallTests : RegistryTest
{
	private const string ClientInstall = @"SOFTWARE\Obrotro\Install\ICA Client";

	[Fact]
	public void ReadsTheInstallLocations()
	{
		// The trailing separator is kept as stored in the returned path.
		Set(Registry.LocalMachine, ClientInstall, "InstallFolder", "/opt/obrotro/");
		Set(Registry.LocalMachine, @"SOFTWARE\Obrotro\Browser", "InstallDir", "/opt/browser");
		Set(Registry.LocalMachine, @"SOFTWARE\Obrotro\Install\ReceiverInsideForOnline", "InstallFolder", "/opt/receiver");
		Set(Registry.LocalMachine, Uninstall, "InstallLocation", "/opt/uninstall");
		var helper = new CWAHelper();
		Assert.Equal("/opt/obrotro/", helper.GetClientInstallPath());
		Assert.Equal("/opt/browser", helper.GetBrowserInstallPath());
		Assert.Equal("/opt/receiver", helper.GetReceiverInstallPath());
		Assert.Equal("/opt/uninstall", helper.GetCWAInstallLocationFromMSUninstallKey());
	}

	[Fact]
	public void ReadsHKCUWhenTheHKLMValueIsBlank()
	{
		// A blank HKLM value counts as absent, so the lookup falls through to HKCU.
		// GetBCRInstallPath then appends BCR with Path.Combine.
		Set(Registry.LocalMachine, ClientInstall, "InstallFolder", " ");
		Set(Registry.CurrentUser, ClientInstall, "InstallFolder", "/home/obrotro");
		var helper = new CWAHelper();
		Assert.Equal("/home/obrotro", helper.GetRegistryValue(ClientInstall, "InstallFolder"));
		Assert.Equal(Path.Combine("/home/obrotro", "BCR"), helper.GetBCRInstallPath());
	}

	[Fact]
	public void FindsAFeatureBuild()
	{
		// The folder ends with a separator because the file path below is built by plain
		// concatenation.
		var folder = Path.Combine(Path.GetTempPath(), "obrotro-install") + Path.DirectorySeparatorChar;
		Directory.CreateDirectory(folder);
		Set(Registry.LocalMachine, ClientInstall, "InstallFolder", folder);
		// The first line of this file is what comes back as the branch name.
		File.WriteAllLines(folder + "Receiver\\BuildInformation.txt", new[] { "feature/new-login", "build 42" });
		try
		{
			string branch = null;
			Assert.True(new CWAHelper().CheckIfInternalData(ref branch));
			Assert.Equal("feature/new-login", branch);
		}
		finally
		{
			Directory.Delete(folder, true);
		}
	}

	[Fact]
	public void TellsTheInstallState()
	{
		Set(Registry.LocalMachine, Uninstall, "InstallLocation", "/opt/uninstall");
		var helper = new CWAHelper();
		// With only InstallLocation planted in HKLM, the app is not a Win32 store app.
		Assert.False(helper.IsStoreWin32App());

		// The same helper sees these later values, so answers are read afresh rather than cached
		// at construction. HKCU values alone give installed but not by admin, and InstallType
		// storewin32 marks a store Win32 app.
		Set(Registry.CurrentUser, Uninstall, "DisplayVersion", "24.2.0");
		Set(Registry.CurrentUser, Uninstall, "InstallType", "storewin32");
		Assert.True(helper.IsCWAInstalled());
		Assert.False(helper.IsCWAInstalledByAdmin());
		Assert.True(helper.IsStoreWin32App());
	}

	[Fact]
	public void ReadsTheInstalledPackagesAndBrowserConfig()
	{
		// The answer 3 is reached as follows. " True " in HKLM and "true" in HKCU are both
		// accepted, so surrounding spaces and case are ignored. CEB comes from HKLM and CWA from
		// HKCU, and the two flags combine.
		Set(Registry.LocalMachine, @"SOFTWARE\Obrotro", "IsCEBInstalled", " True ");
		Set(Registry.CurrentUser, @"SOFTWARE\Obrotro", "IsCWAInstalled", "true");
		Set(Registry.LocalMachine, @"SOFTWARE\Obrotro", "CEBVersion", " 130.1 ");
		Set(Registry.LocalMachine, @"SOFTWARE\Obrotro", "MinSupportedCWAVersion", "24.2.0");
		// Max exists only in HKCU yet comes back empty, so the browser config is read from HKLM
		// alone. " 130.1 " there is trimmed to 130.1.
		Set(Registry.CurrentUser, @"SOFTWARE\Obrotro", "MaxSupportedCWAVersion", "25.1.0");
		var helper = new CWAHelper();
		Assert.Equal((InstalledPackages)3, helper.GetInstalledPackages());
		var config = helper.GetInstalledBrowserConfig();
		Assert.Equal("130.1", config.CEBVersion);
		Assert.Equal("24.2.0", config.MinSupportedCWAVersion);
		Assert.Equal("", config.MaxSupportedCWAVersion);
	}

	[Fact]
	public void TheHKLMPackageValueWins()
	{
		// An HKLM value is used even when it says false, so HKCU's true is never reached and the
		// result is None.
		Set(Registry.LocalMachine, @"SOFTWARE\Obrotro", "IsCWAInstalled", "false");
		Set(Registry.CurrentUser, @"SOFTWARE\Obrotro", "IsCWAInstalled", "true");
		Assert.Equal(InstalledPackages.None, new CWAHelper().GetInstalledPackages());
	}

	[Fact]
	public void SavesTheLaunchTimeUnderTheAppVersion()
	{
		const string path = @"SOFTWARE\Obrotro\ICA Client\AutoUpdate\version\24.2.0";
		var helper = new CWAHelper();
		helper.SaveLastSessionLaunchAttemptedTime();
		// With no app version nothing is written, not even the AutoUpdate key.
		Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Obrotro\ICA Client\AutoUpdate"));

		Set(Registry.LocalMachine, Uninstall, "DisplayVersion", "24.2.0");
		var before = System.DateTime.Now.Ticks;
		helper.SaveLastSessionLaunchAttemptedTime();
		using (var key = Registry.CurrentUser.OpenSubKey(path))
		{
			Assert.Equal(RegistryValueKind.QWord, key.GetValueKind("LastSessionLaunchAttemptedTime"));
			// The saved value must fall between tick readings taken before and after the call.
			Assert.InRange((long)key.GetValue("LastSessionLaunchAttemptedTime"), before, System.DateTime.Now.Ticks);
		}
	}
}
