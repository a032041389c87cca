/*
 * Checks the client ID file in the folder from GetProgramFilesObrotroLocation: it is created when
 * missing, kept when valid and replaced when bad. GetClientIdForWindows returns the file's GUID
 * followed by a suffix. Each test gets a fresh folder, which Dispose deletes with its contents.
 */
using System;
using System.IO;
using System.Text;
using UtilityDotNet;
using Xunit;

public class ClientIdTests : IDisposable
{
	private const string FixedId = "A0B0AF95-B63E-4250-9687-C65BCB0C88B6";
	private readonly CWAHelper helper = new CWAHelper();
	private readonly string folder;
	private readonly string path;

	public ClientIdTests()
	{
		folder = helper.GetProgramFilesObrotroLocation();
		path = Path.Combine(folder, "ClientID.txt");
		Directory.CreateDirectory(folder);
	}

	public void Dispose() => Directory.Delete(folder, true);

	[Fact]
	public void CreatesAnIdThatIsReadBack()
	{
		Assert.True(helper.CreateNewClientIdIfNeeded(true));
		var bytes = File.ReadAllBytes(path);
		var id = Encoding.Unicode.GetString(bytes);
		// 72 bytes is 36 UTF-16 characters, the length of a hyphenated GUID, so the file carries
		// no byte-order mark.
		Assert.Equal(72, bytes.Length);
		Assert.True(Guid.TryParse(id, out _));
		// StartsWith takes the expected prefix first, so this asserts the returned ID begins with
		// the file's GUID.
		Assert.StartsWith(id, helper.GetClientIdForWindows());
	}

	[Fact]
	public void KeepsAValidIdReplacesABadOneAndFallsBackToTheFixedId()
	{
		const string id = "0f8fad5b-d9cb-469f-a165-70867728950e";
		File.WriteAllText(path, id, Encoding.Unicode);
		Assert.True(helper.CreateNewClientIdIfNeeded(true));
		var withValidFile = helper.GetClientIdForWindows();
		Assert.StartsWith(id, withValidFile);

		File.WriteAllText(path, "not-a-guid", Encoding.Unicode);
		// Whatever follows the GUID is a suffix that stays fixed while the ID part changes.
		var suffix = withValidFile.Substring(id.Length);
		// With an unparsable file only the reported ID falls back to FixedId. The file itself is
		// replaced by the next CreateNewClientIdIfNeeded call.
		Assert.Equal(FixedId + suffix, helper.GetClientIdForWindows());

		Assert.True(helper.CreateNewClientIdIfNeeded(true));
		var replaced = File.ReadAllText(path, Encoding.Unicode);
		Assert.True(Guid.TryParse(replaced, out _));
		Assert.Equal(replaced + suffix, helper.GetClientIdForWindows());
	}
}
