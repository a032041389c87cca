/*
 * Defines the contract for a helper answering questions about the install, OS, client ID, stores,
 * desktop lock policy and logged-on user. Callers can therefore depend on the interface rather
 * than a concrete class. Several members take an optional user token that defaults to IntPtr.Zero.
 */
using System;
using System.Collections.Generic;

namespace UtilityDotNet
{
	public interface ICWAHelper
	{
		/// <summary>
		/// Per the app-version test, this switches later store-app and version answers on the same
		/// instance to the CEB V2 uninstall key.
		/// </summary>
		void EnableCEBIndependentV2();
		bool IsStoreApp();
		string GetAppVersionForWindows();
		string GetOSTypeForWindows();
		string GetDetailedWin32OSVersionForUserAgent();
		/// <summary>
		/// The tests see true both when a valid ID file already exists and when a new one is
		/// written.
		/// </summary>
		bool CreateNewClientIdIfNeeded(bool bAdminLocation);
		string GetClientIdForWindows();
		string GetRegistryValue(string regPath, string regKeyName);
		string GetClientInstallPath();
		string GetBrowserInstallPath();
		string GetBCRInstallPath();
		string GetReceiverInstallPath();
		bool CheckIfInternalData(ref string branchName);
		string GetProgramFilesObrotroLocation();
		IntPtr GetTokenOfLoggedOnUserUtil();
		IntPtr GetTokenOfLoggedOnUserUsingProcess(string processName, int sessionID = -1);
		bool IsCWAInstalledByAdmin();
		bool IsCWAInstalled();
		bool IsStoreWin32App();
		bool IsDesktopLockEnabled(IntPtr loggedInUserToken = default);
		/// <summary>
		/// The info text lists each policy input as name:value, with an empty value for an unset
		/// one.
		/// </summary>
		bool IsDesktopLockEnabled(out string desktopLockInfo, IntPtr loggedInUserToken = default);
		bool IsDesktopLockConfigured();
		string GetPrimaryStoreConfigUrl();
		StoreInfo GetPrimaryStoreInfo();
		StoreInfo GetStoreInfoForServiceRecordId(string serviceRecordId);
		string GetFtuUrlForServiceRecordId(string serviceRecordId);
		string GetPrimaryStoreServiceRecordId();
		List<StoreInfo> GetAllStoreInfo();
		StoreInfo GetGacsStoreInfo();
		bool IsUserAdmin(IntPtr loggedInUserToken = default);
		InstalledPackages GetInstalledPackages();
		InstalledBrowserConfig GetInstalledBrowserConfig();
		string GetCWAInstallLocationFromMSUninstallKey();
		string GetProcessorArchitecture();
		string GetInstallerVersion();
		void SaveLastSessionLaunchAttemptedTime();
	}
}
