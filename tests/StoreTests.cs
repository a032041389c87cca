/*
 * Builds two accounts and two sites in HKCU. Checks that the primary store and its config and FTU
 * URLs, the full store list and the GACS store are found by matching account service record IDs to
 * site values.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using UtilityDotNet;
using Xunit;

public class StoreTests : RegistryTest
{
	[Fact]
	public void ReadsTheStoreAccounts()
	{
		const string accounts = @"SOFTWARE\Obrotro\Receiver\CtxAccount\";
		const string sites = @"SOFTWARE\Obrotro\Dazzle\Sites\";
		// An account's service record ID is the name of its subkey. Set with a null name only
		// creates the key.
		Set(Registry.CurrentUser, accounts + @"Account1\SR1", null, null);
		Set(Registry.CurrentUser, accounts + "Account1", "IsPrimary", "false");
		Set(Registry.CurrentUser, accounts + @"Account2\SR2", null, null);
		// "True" marks Account2 primary despite the capital, while "false" leaves Account1 out.
		Set(Registry.CurrentUser, accounts + "Account2", "IsPrimary", "True");
		Set(Registry.CurrentUser, sites + "Site1", "serviceRecordId", "SR1");
		Set(Registry.CurrentUser, sites + "Site1", "configUrl", "https://one.example/config");
		// Site2 stores sr2 in lower case and still matches SR2, which is why the ID assertions
		// ignore case.
		Set(Registry.CurrentUser, sites + "Site2", "serviceRecordId", "sr2");
		Set(Registry.CurrentUser, sites + "Site2", "configUrl", "https://two.example/config");
		// The FTU URL is the Addr value under a key named by the service record ID.
		Set(Registry.CurrentUser, @"SOFTWARE\Obrotro\Receiver\SR\FtuUrl\SR2", "Addr", "https://two.example/ftu");
		// This points the GACS store at SR1, so its config URL is Site1's.
		Set(Registry.CurrentUser, @"SOFTWARE\Obrotro\Dazzle", "GACSConfiguredStoreSRID", "SR1");
		var helper = new CWAHelper();

		Assert.Equal("SR2", helper.GetPrimaryStoreServiceRecordId(), StringComparer.OrdinalIgnoreCase);
		var primary = helper.GetPrimaryStoreInfo();
		Assert.Equal("Site2", primary.StoreId, StringComparer.OrdinalIgnoreCase);
		Assert.Equal("https://two.example/config", primary.configUrl);
		Assert.Equal("https://two.example/ftu", primary.FtuUrl);
		Assert.Equal("https://two.example/config", helper.GetPrimaryStoreConfigUrl());
		Assert.Equal(new[] { "site1", "site2" }, helper.GetAllStoreInfo().Select(s => s.StoreId.ToLowerInvariant()).OrderBy(s => s));
		Assert.Equal("https://one.example/config", helper.GetGacsStoreInfo().configUrl);
	}
}
