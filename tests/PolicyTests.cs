/*
 * Checks the desktop lock policy rules, the admin check against WindowsPrincipal, and token lookup
 * by process name.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;
using UtilityDotNet;
using Xunit;

public class PolicyTests : RegistryTest
{
	[Fact]
	public void DesktopLockNeedsTheMachineAllowAndTakesTheUserValue()
	{
		// The user value alone is not enough. The lock counts as configured and enabled only once
		// the machine's AllowDesktopLockOnMachine is 1.
		Set(Registry.CurrentUser, @"Software\Policies\Obrotro", "EnableDesktopLockForUser", 1, RegistryValueKind.DWord);
		var helper = new CWAHelper();
		Assert.False(helper.IsDesktopLockConfigured());
		Assert.False(helper.IsDesktopLockEnabled());

		Set(Registry.LocalMachine, @"Software\Policies\Obrotro", "AllowDesktopLockOnMachine", 1, RegistryValueKind.DWord);
		Assert.True(helper.IsDesktopLockConfigured());
		Assert.True(helper.IsDesktopLockEnabled());
		Assert.True(helper.IsDesktopLockEnabled(out string info));
		Assert.Contains("isDesktopLockAllowedOnMachine:True", info);
		// The all-standard-users value is never set, so its field in the info text is empty.
		Assert.Contains("isDesktopLockEnabledForAllStandardUsers:,", info);
		Assert.Contains("isDesktopLockEnabledForCurrentUser:True", info);
		Assert.Contains("isDesktopLockEnabled:True", info);
	}

	[Fact]
	public void TellsWhetherTheUserIsAdmin()
	{
		using (var identity = WindowsIdentity.GetCurrent())
			Assert.Equal(new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator), new CWAHelper().IsUserAdmin());
	}

	[Fact]
	public void FindsNoTokenWithoutAMatchingProcess()
	{
		// An unmatched process name gives IntPtr.Zero rather than an exception.
		Assert.Equal(IntPtr.Zero, new CWAHelper().GetTokenOfLoggedOnUserUsingProcess("no-such-process"));
	}
}
