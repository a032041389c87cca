/*
 * Declares P/Invoke signatures for kernel32 and advapi32 calls that open a process and its token,
 * read the token's elevation type, impersonate and revert, and open the current user's registry
 * hive, plus the enums those calls take.
 */
using System;
using System.Runtime.InteropServices;

namespace UtilityDotNet.Helper
{
	/// <summary>
	/// Values follow the Win32 enumeration: Full marks an elevated token under UAC and Limited a
	/// filtered one.
	/// </summary>
	public enum TOKEN_ELEVATION_TYPE
	{
		TokenElevationTypeDefault = 1,
		TokenElevationTypeFull = 2,
		TokenElevationTypeLimited = 3
	}

	public enum TOKEN_INFORMATION_CLASS
	{
		/// <summary>
		/// 18 is the Win32 value for this class. It is the only member, so other token queries need
		/// new members here.
		/// </summary>
		TokenElevationType = 18
	}

	/// <summary>
	/// Declarations of the Win32 calls CWAHelper makes; they exist only on Windows.
	/// </summary>
	public static class Win32APIHelper
	{
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hObject);

		/// <summary>
		/// Returns nonzero on success with the token in TokenHandle. The caller closes that handle
		/// with CloseHandle.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern int OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, ref IntPtr TokenHandle);

		/// <summary>
		/// The two overloads differ only in int or uint lengths and bind to the same export. A
		/// too-small buffer fails and reports the needed size in ReturnLength.
		/// </summary>
		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, uint TokenInformationLength, out uint ReturnLength);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, int TokenInformationLength, out int ReturnLength);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool RevertToSelf();

		/// <summary>
		/// SetLastError is not set because this function returns its error code directly, zero
		/// meaning success.
		/// </summary>
		[DllImport("advapi32.dll")]
		public static extern int RegOpenCurrentUser(uint samDesired, out IntPtr phkResult);
	}
}
