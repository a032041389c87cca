/*
 * Passes each IFileSystem call straight to the matching System.IO.File method, so code written
 * against the interface can be given a substitute while this class touches the real disk.
 */
using System.IO;
using System.Text;

namespace UtilityDotNet.Helper
{
	public class FileSystem : IFileSystem
	{
		public bool FileExists(string path) => File.Exists(path);

		public string ReadAllText(string path, Encoding encoding) => File.ReadAllText(path, encoding);

		public string[] ReadAllLines(string path) => File.ReadAllLines(path);

		public void DeleteFile(string path) => File.Delete(path);

		public void WriteAllText(string path, string contents, Encoding encoding) => File.WriteAllText(path, contents, encoding);
	}
}
