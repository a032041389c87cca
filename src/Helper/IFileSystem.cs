/*
 * Declares the file operations that can be routed through FileSystem or a substitute, each on an
 * explicit path.
 */
using System.Text;

namespace UtilityDotNet.Helper
{
	public interface IFileSystem
	{
		bool FileExists(string path);
		string ReadAllText(string path, Encoding encoding);
		string[] ReadAllLines(string path);
		void DeleteFile(string path);
		void WriteAllText(string path, string contents, Encoding encoding);
	}
}
