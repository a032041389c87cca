/*
 * Runs each query of CWAHelper once on one shared instance against the real machine and prints the
 * answers as numbered lines. The order of calls matters in two places. A client ID is created
 * before it is read. The out string is filled before it is printed. The last call writes to the
 * current user's registry under whatever app version the helper reports.
 */
using System;
using System.Linq;
using UtilityDotNet;

// Prints one line per job of CWAHelper with what it answers on this machine.
var helper = new CWAHelper();

Console.WriteLine($"1  App version: '{helper.GetAppVersionForWindows()}' (store app: {helper.IsStoreApp()})");
Console.WriteLine($"2  OS: '{helper.GetOSTypeForWindows()}', user agent: {helper.GetDetailedWin32OSVersionForUserAgent()}");
// Runs before the ID is read, so that a first run prints a created ID rather than the fixed
// fallback the tests expect for a missing or bad file. Its bool result is ignored here.
helper.CreateNewClientIdIfNeeded(false);
Console.WriteLine($"3  Client ID: {helper.GetClientIdForWindows()}");
Console.WriteLine($"4  Client install path: '{helper.GetClientInstallPath()}', BCR: '{helper.GetBCRInstallPath()}', browser: '{helper.GetBrowserInstallPath()}', receiver: '{helper.GetReceiverInstallPath()}', Program Files: '{helper.GetProgramFilesObrotroLocation()}', uninstall key: '{helper.GetCWAInstallLocationFromMSUninstallKey()}'");
// A ref argument must be initialized first. CheckIfInternalData writes the branch name into it, as
// the feature-build test shows.
string branch = string.Empty;
Console.WriteLine($"5  Internal build: {helper.CheckIfInternalData(ref branch)} ('{branch}')");
Console.WriteLine($"6  Logged-on user's token: {helper.GetTokenOfLoggedOnUserUtil()}");
Console.WriteLine($"7  Installed: {helper.IsCWAInstalled()}, by admin: {helper.IsCWAInstalledByAdmin()}, store Win32 app: {helper.IsStoreWin32App()}");
// This call is made only for its info text, and its bool is discarded. The parameterless overload
// on the next line supplies the printed enabled value.
helper.IsDesktopLockEnabled(out string desktopLockInfo);
Console.WriteLine($"8  Desktop lock configured: {helper.IsDesktopLockConfigured()}, enabled: {helper.IsDesktopLockEnabled()} ({desktopLockInfo})");
var primary = helper.GetPrimaryStoreInfo();
Console.WriteLine($"9  Primary store: '{helper.GetPrimaryStoreServiceRecordId()}' {primary.StoreId} {primary.configUrl} {primary.FtuUrl}, all: [{string.Join(", ", helper.GetAllStoreInfo().Select(s => s.StoreId))}], GACS: '{helper.GetGacsStoreInfo().StoreId}'");
Console.WriteLine($"10 User is admin: {helper.IsUserAdmin()}");
var browserConfig = helper.GetInstalledBrowserConfig();
Console.WriteLine($"11 Installed packages: {helper.GetInstalledPackages()}, browser config: '{browserConfig.CEBVersion}' '{browserConfig.MinSupportedCWAVersion}' '{browserConfig.MaxSupportedCWAVersion}'");
Console.WriteLine($"12 Processor: '{helper.GetProcessorArchitecture()}', installer version: '{helper.GetInstallerVersion()}'");
// Per the launch-time test, this writes DateTime.Now ticks as a QWord under
// AutoUpdate\version\<app version> in HKCU.
helper.SaveLastSessionLaunchAttemptedTime();
Console.WriteLine($"13 Last session launch time saved under app version '{helper.GetAppVersionForWindows()}' (nothing saved when it is empty)");
