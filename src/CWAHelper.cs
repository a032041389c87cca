/*
 * Reads installation, store, client identity and OS details for the client application on Windows,
 * mostly from fixed registry paths with HKLM tried before HKCU, plus a few files on disk. Lookups
 * that depend on the application's uninstall entry go through GetUninstallRegPath. The flag behind
 * it, isCebIndependentV2, is the only mutable state, so EnableCEBIndependentV2 must be called
 * before those lookups to send them to the alternate uninstall key. Registry access goes partly
 * through the injected IRegistryServices and IFileSystem wrappers and partly straight to
 * Microsoft.Win32.Registry. Desktop lock checks and the client id suffix can act for another user
 * by impersonating a token taken from that user's process. Most methods swallow exceptions and
 * return empty strings, false, null or default objects instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Reflection;
using UtilityDotNet.Helper;
using System.Runtime.Versioning;

namespace UtilityDotNet
{
	/// <summary>
	/// Apart from the uninstall-key flag, nothing is cached. Every public lookup reads the registry
	/// or disk again on each call.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public class CWAHelper : ICWAHelper
	{
		/// <summary>
		/// Fallback id that GetClientIdForWindows returns whenever no valid id file is found.
		/// CreateNewClientIdIfNeeded starts from it but never writes it.
		/// </summary>
		private const string STATIC_CLIENT_ID = "A0B0AF95-B63E-4250-9687-C65BCB0C88B6";

		/// <summary>
		/// The client id file and most uninstall-key lookups go through these wrappers. Desktop
		/// lock, store and launch-time methods call Registry directly, so a substitute wrapper does
		/// not affect them.
		/// </summary>
		private readonly IFileSystem fileSystem;
		private readonly IRegistryServices registryServices;
		private const int MAX_PATH = 260;

		/// <summary>
		/// These paths are relative to a hive. Each method decides which hive or hives to open.
		/// </summary>
		public const string icaclientInstallRegPath = @"SOFTWARE\Obrotro\Install\ICA Client";
		public const string browserInstallRegPath = @"SOFTWARE\Obrotro\Browser";
		public const string receiverInstallRegPath = @"SOFTWARE\Obrotro\Install\ReceiverInsideForOnline";
		public const string isAdminRegKey = "is_admin";
		public const string receiverVersionRegKey = "DisplayVersion";
		/// <summary>
		/// GetUninstallRegPath picks one of these two keys on each call, depending on
		/// isCebIndependentV2.
		/// </summary>
		public const string winUninstallRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroOnlinePluginPackWeb";
		public const string winUninstallRegKeyCEB = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroEnterpriseBrowserV2";
        public const string obrotroRegKey = @"SOFTWARE\Obrotro";
        public const string appTypeRegKey = "ApplicationType";
		public const string isAutomationRegPath = @"SOFTWARE\Obrotro\Automation";
		public const string isAutomationRegKey = "IsItAutomation";
		public const string installFolder = "InstallFolder";
		public const string IsPrimary = "IsPrimary";
		public const string ServiceRecordId = "serviceRecordId";
		public const string installDir = "InstallDir";

		public const string winOSTypeRegPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
		public const string winOSProductNameRegKey = "ProductName";
		public const string winOSMajorVersionRegKey = "CurrentMajorVersionNumber";
		public const string winOSMinorVersionRegKey = "CurrentMinorVersionNumber";
		public const string winOSDisplayVersionRegKey = "DisplayVersion";
        public const string winOSUpdateBuildRevisionRegKey = "UBR";
        public const string winOSBuildNumberRegKey = "CurrentBuild";
        public const string ExplorerProcessName = "explorer";

		public const string ObrotroBaseFolderName = "Obrotro";
		public const string ClientIdTxtFileName = "ClientID.txt";
		public const string BCRfolder = "BCR";
		public const string DisplayVersion = "DisplayVersion";
		public const string installTypeRegKey = "InstallType";
		public const string storeWin32App = "StoreWin32";

		/// <summary>
		/// The trailing backslashes matter: callers append an account name or service record id by
		/// plain string concatenation.
		/// </summary>
		public const string CtxAccountKey = @"SOFTWARE\Obrotro\Receiver\CtxAccount\";
		public const string DazzleSiteKey = @"SOFTWARE\Obrotro\Dazzle\Sites\";
		public const string DazzleRegistryPath = @"SOFTWARE\Obrotro\Dazzle";
		public const string GacsStoreSrIdValue = "GACSConfiguredStoreSRID";
		public const string isCEBInstalled = "IsCEBInstalled";
		public const string isCWAInstalled = "IsCWAInstalled";
		public const string CEBVersion = "CEBVersion";
		public const string MinSupportedCWAVersion = "MinSupportedCWAVersion";
		public const string MaxSupportedCWAVersion = "MaxSupportedCWAVersion";
		public const string InstallLocation = "InstallLocation";

		public const string FtuUrlRegKey = @"SOFTWARE\Obrotro\Receiver\SR\FtuUrl\";
		public const string Addr = "Addr";
		public const string AutoUpdateRegPath = @"SOFTWARE\Obrotro\ICA Client\AutoUpdate";
		public const string LastSessionLaunchAttemptedTimeKey = "LastSessionLaunchAttemptedTime";
		
		/// <summary>
		/// Only GetProcessorArchitecture reads this, and only from HKLM.
		/// </summary>
		private const string userArchRegPath = @"System\CurrentControlSet\Control\Session Manager\Environment";
		private const string userArchRegkey = "PROCESSOR_ARCHITECTURE";

		// Desktoplock GPO Settings
		private const string SettingsCategoryPolicy = @"Software\Policies\Obrotro";
		/// <summary>
		/// IsDesktopLockConfigured reads FSOMode here under HKLM as its fallback.
		/// </summary>
		private const string DesktopLockRegistryPath = @"Software\Obrotro\XenDesktop";
		/// <summary>
		/// These policy values live under SettingsCategoryPolicy. The machine allow switch and the
		/// all-standard-users switch are read from HKLM, and the per-user switch from the user's
		/// hive.
		/// </summary>
		private const string AllowDesktopLockKey = "AllowDesktopLockOnMachine";
		private const string FsoModeKey = "FSOMode";
		private const string EnableDesktopLockForUser = "EnableDesktopLockForUser";
		private const string EnableDesktopLockForAllStandardUsers = "EnableDesktopLockForAllStandardUsers";
		
		/// <summary>
		/// Default wiring with the concrete FileSystem and RegistryServices wrappers.
		/// </summary>
		public CWAHelper() : this(new FileSystem(), new RegistryServices())
		{
		}

        /// <summary>
        /// Starts false. Only EnableCEBIndependentV2 changes it, and nothing clears it again for
        /// the life of the instance.
        /// </summary>
        private bool isCebIndependentV2 = false;
        public CWAHelper(IFileSystem filesystem, IRegistryServices registryservices)
		{
			fileSystem = filesystem;
			registryServices=registryservices;
		}

        /// <summary>
        /// Reads the package version from AppxManifest.xml at the package root, which is found from
        /// the running executable's path. Any failure, such as an inaccessible MainModule or a
        /// malformed manifest, returns an empty string.
        /// </summary>
        private string GetStoreCWAAppVersion()
        {
            try
            {
                string storeAppVersion = string.Empty;

                string assemblyLocation = Process.GetCurrentProcess().MainModule.FileName;
                string appxManifestPath = string.Empty;

                // A packaged executable runs from under the package's VFS folder. For example,
                // ...\Pkg\VFS\ProgramFilesX64\App\app.exe gives ...\Pkg\AppxManifest.xml.
                int index = assemblyLocation.LastIndexOf("\\VFS\\", StringComparison.Ordinal);
                if (index != -1)
                {
                    appxManifestPath = Path.Combine(assemblyLocation.Substring(0, index), "AppxManifest.xml");
                }

                if (fileSystem.FileExists(appxManifestPath))
                {
                    // ReadToFollowing stops at the first element named Identity anywhere in the
                    // manifest. Its Version attribute is null when absent.
                    using var reader = XmlReader.Create(appxManifestPath);
                    if (reader.ReadToFollowing("Identity"))
                    {
                        storeAppVersion = reader.GetAttribute("Version");
                    }
                }

                return storeAppVersion;
            }
            catch (Exception)
            {
				return string.Empty;
            }
        }

        /// <summary>
        /// Reads DisplayVersion from the uninstall key, trying HKLM first. HKCU is consulted only
        /// when the HKLM key cannot be opened, not when its value is blank; GetRegistryValue
        /// differs on this.
        /// </summary>
        private string GetWin32CWAAppVersion()
		{
			string appVersion = string.Empty;

			RegistryKey rk = null;
            if ((rk = registryServices.OpenSubKey(GetUninstallRegPath(), RegistryBase.HKLM)) != null)
            {
                appVersion = registryServices.GetStringValue(rk, DisplayVersion);
			}
			else if ((rk = registryServices.OpenSubKey(GetUninstallRegPath(), RegistryBase.HKCU)) != null)
            {
                appVersion = registryServices.GetStringValue(rk, DisplayVersion);
			}
			// At most one key is opened and held in rk, so this single close covers both branches.
			rk?.Close();
			
			return appVersion;
		}

        /// <summary>
        /// Same hive order as GetWin32CWAAppVersion, applied to the ProductName value of the
        /// Windows NT CurrentVersion key.
        /// </summary>
        private string GetWin32OSType()
        {
            string winOSType = string.Empty;

            RegistryKey rk = null;
            if ((rk = registryServices.OpenSubKey(winOSTypeRegPath, RegistryBase.HKLM)) != null)
            {
                winOSType = registryServices.GetStringValue(rk, winOSProductNameRegKey);
            }
            else if ((rk = registryServices.OpenSubKey(winOSTypeRegPath, RegistryBase.HKCU)) != null)
            {
                winOSType = registryServices.GetStringValue(rk, winOSProductNameRegKey);
            }

            rk?.Close();
            return winOSType;
        }

        /// <summary>
        /// Builds "Windows/major.minor (DisplayVersion Build build.UBR)" for a user agent string.
        /// </summary>
        private string _GetDetailedWin32OSVersionForUserAgent()
        {
            RegistryKey rk = null;
            // Build, major and minor come from Environment.OSVersion. Only UBR and DisplayVersion
            // are read from the registry.
            string winOSBuildVersion = System.Environment.OSVersion.Version.Build.ToString();
            string winOSMajorVersion = System.Environment.OSVersion.Version.Major.ToString();
            string winOSMinorVersion = System.Environment.OSVersion.Version.Minor.ToString();
            string winOSUpdateBuildRevision = string.Empty;
            string winOSDisplayVersion = string.Empty;
            string winOSVersion = string.Empty;

            if ((rk = registryServices.OpenSubKey(winOSTypeRegPath, RegistryBase.HKLM)) != null)
            {
                // A missing UBR value defaults to 0.
                winOSUpdateBuildRevision = registryServices.GetDwordValue(rk, winOSUpdateBuildRevisionRegKey, 0).ToString();
                winOSDisplayVersion = registryServices.GetStringValue(rk, winOSDisplayVersionRegKey);
            }

            // For example, 10, 0, 22H2, 19045 and UBR 3803 give "Windows/10.0 (22H2 Build
            // 19045.3803)". If the key cannot be opened, the display version and UBR parts are
            // left blank.
            winOSVersion = $"Windows/{winOSMajorVersion}.{winOSMinorVersion} ({winOSDisplayVersion} Build {winOSBuildVersion}.{winOSUpdateBuildRevision})";
            rk?.Close();
            return winOSVersion;
        }

        private string GetUninstallRegPath()
        {
            return isCebIndependentV2 ? winUninstallRegKeyCEB : winUninstallRegKey;
        }
		/// <summary>
		/// Affects every later call on this instance that goes through GetUninstallRegPath, so it
		/// must come before them.
		/// </summary>
		public void EnableCEBIndependentV2()
		{
			isCebIndependentV2 = true;	
		}

		/// <summary>
		/// Treats any ApplicationType value under the uninstall key as a Store install, whatever
		/// its content. HKCU is read only when the HKLM key is absent.
		/// </summary>
		public bool IsStoreApp()
		{
			bool isStoreApp = false;

			RegistryKey rk = null;
            if ((rk = registryServices.OpenSubKey(GetUninstallRegPath(), RegistryBase.HKLM)) != null)
            {
                Object isStoreReg = registryServices.GetValue(rk, appTypeRegKey);
                isStoreApp = (isStoreReg != null);
                
			}
			else if ((rk = registryServices.OpenSubKey(GetUninstallRegPath(), RegistryBase.HKCU)) != null)
            {
                Object isStoreReg = registryServices.GetValue(rk, appTypeRegKey);
                isStoreApp = (isStoreReg != null);
			}
			rk?.Close();
			return isStoreApp;
		}

		/// <summary>
		/// Store installs take their version from the package manifest, and other installs from the
		/// uninstall key's DisplayVersion. Either way the result is empty when nothing is found.
		/// </summary>
		public string GetAppVersionForWindows()
		{
			string appVersion = "";
			
			if (IsStoreApp())
			{
				appVersion = GetStoreCWAAppVersion();
			}
			else
				appVersion = GetWin32CWAAppVersion();
				
            return appVersion;
		}

        public string GetOSTypeForWindows()
        {
            return GetWin32OSType();
        }

        public string GetDetailedWin32OSVersionForUserAgent()
        {
            return _GetDetailedWin32OSVersionForUserAgent();
        }

        /// <summary>
        /// Makes sure a valid id file exists at the chosen location, replacing an unparsable one
        /// with a new GUID. Returns false on any exception.
        /// </summary>
        public bool CreateNewClientIdIfNeeded(bool bAdminLocation)
		{
			bool bSuccess = true;

			string sClientIdInFile = STATIC_CLIENT_ID;
			bool bNewClientIdNeeded = true;
			
			string tempLocation = string.Empty;

			try
			{
				// Admin installs keep the id under Program Files and others under the common
				// application data folder. GetClientIdForWindows reads the two locations in that
				// same order.
				if (bAdminLocation)
					tempLocation = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				else
					tempLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

				// Directory checks and creation use System.IO directly rather than the injected
				// fileSystem.
				if (!Directory.Exists(Path.Combine(tempLocation, ObrotroBaseFolderName)))
					Directory.CreateDirectory(Path.Combine(tempLocation, ObrotroBaseFolderName));

				string sClientIdPath = Path.Combine(tempLocation, ObrotroBaseFolderName, ClientIdTxtFileName);
				if (fileSystem.FileExists(sClientIdPath))
				{
					// The file is read as UTF-16 LE. Surrounding whitespace and trailing NUL
					// characters are removed before parsing.
					sClientIdInFile = fileSystem.ReadAllText(sClientIdPath, Encoding.Unicode).Trim().TrimEnd('\0');
					
					// Wrapping in braces means only the bare hyphenated form parses. Content that
					// already has braces becomes "{{...}}" and fails, so the file is deleted and
					// recreated.
					if (Guid.TryParse("{" + sClientIdInFile + "}", out var guid))
						bNewClientIdNeeded = false;
					else
						fileSystem.DeleteFile(sClientIdPath);
				}

				if (bNewClientIdNeeded)
				{
					// Guid.ToString() gives the 36-character hyphenated form without braces. It is
					// written as UTF-16 LE without a BOM, so the Encoding.Unicode read above gets
					// it back unchanged.
					fileSystem.WriteAllText(sClientIdPath, Guid.NewGuid().ToString(), new UnicodeEncoding(bigEndian: false, byteOrderMark: false));
				}
			}
			catch (Exception)
			{
				// Failures such as lacking write access to Program Files return false. An invalid
				// file deleted above may then not have been replaced.
				bSuccess = false;
			}

			return bSuccess;
		}

        /// <summary>
        /// Returns the stored client id, or the static fallback, followed by a per-user hash
        /// suffix.
        /// </summary>
        public string GetClientIdForWindows()
        {
            string sClientIdInFile = STATIC_CLIENT_ID;

			try
			{
				string tempLocation = GetProgramFilesObrotroLocation();
				bool isClientIDGenerated = false;
				string sClientIdPath = Path.Combine(tempLocation, ClientIdTxtFileName);
				// The common application data file is tried only when the Program Files file does
				// not exist. An unparsable Program Files file leads straight to the static id.
				if (fileSystem.FileExists(sClientIdPath))
				{
					sClientIdInFile = fileSystem.ReadAllText(sClientIdPath, Encoding.Unicode).Trim().TrimEnd('\0');

					if (Guid.TryParse("{" + sClientIdInFile + "}", out var guid))
						isClientIDGenerated = true;
				}
				else
				{
					tempLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
					sClientIdPath = Path.Combine(tempLocation, ObrotroBaseFolderName, ClientIdTxtFileName);
					if (fileSystem.FileExists(sClientIdPath))
					{
						sClientIdInFile = fileSystem.ReadAllText(sClientIdPath, Encoding.Unicode).Trim().TrimEnd('\0');

						if (Guid.TryParse("{" + sClientIdInFile + "}", out var guid))
							isClientIDGenerated = true;
					}
				}
				// Resets any unparsable text read from a file back to the static id.
				if (!isClientIDGenerated)
				{
					sClientIdInFile = STATIC_CLIENT_ID;
				}
			}
			catch (Exception)
			{
				sClientIdInFile = STATIC_CLIENT_ID;
			}

            // The suffix is appended in every case, including the fallback. A 36-character id plus
            // the 16-character suffix gives 52 characters, or 36 when the suffix could not be
            // computed.
            return sClientIdInFile + GetUserNameHashSuffix();
        }

        /// <summary>
        /// HKLM wins unless its value is missing or whitespace, in which case HKCU is read. If the
        /// key opens in neither hive, the result stays empty.
        /// </summary>
        public string GetRegistryValue(string regPath, string regKeyName)
        {
            string value = string.Empty;
            RegistryKey rk;

            if ((rk = registryServices.OpenSubKey(regPath, RegistryBase.HKLM)) != null)
            {
                value = registryServices.GetStringValue(rk, regKeyName);
                rk.Close();
            }
            if (string.IsNullOrWhiteSpace(value) && (rk = registryServices.OpenSubKey(regPath, RegistryBase.HKCU)) != null)
            {
                value = registryServices.GetStringValue(rk, regKeyName);
                rk.Close();
            }
            return value;
        }

        public string GetClientInstallPath()
		{
			return GetRegistryValue(icaclientInstallRegPath, installFolder);
		}

		public string GetBrowserInstallPath()
		{
			return GetRegistryValue(browserInstallRegPath, installDir);
		}

		public string GetBCRInstallPath()
		{
			return Path.Combine(GetClientInstallPath(), BCRfolder);
		}

		public string GetReceiverInstallPath()
		{
			return GetRegistryValue(receiverInstallRegPath, installFolder);
		}

		/// <summary>
		/// Reads the first line of BuildInformation.txt into branchName and reports whether it
		/// names an internal branch. Any exception returns false.
		/// </summary>
		public bool  CheckIfInternalData(ref string branchName)
		{
			bool bIsInternal = false;

			try
			{
				// The file name is appended by concatenation, so the InstallFolder value must end
				// with a path separator for this to point inside that folder.
				string tempLocation = GetClientInstallPath() + "Receiver\\BuildInformation.txt";
				if (fileSystem.FileExists(tempLocation))
				{
					// An empty file makes the index throw, which the catch turns into false.
					branchName = fileSystem.ReadAllLines(tempLocation)[0];
				}
				else //try GFXRender
				{
					// Falls back to BuildInformation.txt beside the running executable. Combining
					// with "..\" and normalising with GetFullPath removes the executable name.
					tempLocation = Path.GetFullPath(Path.Combine(Process.GetCurrentProcess()?.MainModule?.FileName, @"..\", "BuildInformation.txt"));
					if (fileSystem.FileExists(tempLocation))
					{
						branchName = fileSystem.ReadAllLines(tempLocation)[0];
					}
				}
				// The check is case-sensitive. If neither file exists, the caller's incoming
				// branchName is tested unchanged, and a null value throws into the catch, giving
				// false.
				if (branchName.Contains("feature") || branchName.Contains("bugfix") || branchName.Contains("master"))
					bIsInternal = true;

				return bIsInternal;
			}
			catch (Exception)
			{
				return bIsInternal;
			}
		}

		public string GetProgramFilesObrotroLocation()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ObrotroBaseFolderName);
		}

        /// <summary>
        /// Takes the token of the explorer process in the current session, which stands for the
        /// interactive user.
        /// </summary>
        public IntPtr GetTokenOfLoggedOnUserUtil() => GetTokenOfLoggedOnUserUsingProcess(ExplorerProcessName);

        /// <summary>
        /// Returns the token of the first process with this name, in the target session, whose
        /// elevation type reads as something other than Full. If none does, the last token opened
        /// is returned, or IntPtr.Zero if none opened. The caller owns the returned handle and must
        /// close it.
        /// </summary>
        public IntPtr GetTokenOfLoggedOnUserUsingProcess(string processName, int sessionID = -1)
        {
            // A sessionID of -1 means the session of the current process.
            var currentSessionID = sessionID == -1 ? Process.GetCurrentProcess().SessionId : sessionID;
            var procExplorerInstances = Process.GetProcessesByName(processName).Where(p => p.SessionId == currentSessionID);
            IntPtr hTokenUserToken = IntPtr.Zero;
            IntPtr hProcess;
			TOKEN_ELEVATION_TYPE tokenType;
			int szType;
            uint returnLength = 0;
            IntPtr elevationTypeBuffer;
            bool ret;

			foreach (var proc in procExplorerInstances)
			{
                hProcess = Win32APIHelper.OpenProcess(0x0400, true, proc.Id);
                if (hProcess != IntPtr.Zero)
                {
                    // Closes the token kept from the previous candidate before trying this one, so
                    // only the returned token stays open.
                    Win32APIHelper.CloseHandle(hTokenUserToken);
                    hTokenUserToken = IntPtr.Zero;
                    if (Win32APIHelper.OpenProcessToken(proc.Handle, 10, ref hTokenUserToken) != 0)
                    {
                        tokenType = TOKEN_ELEVATION_TYPE.TokenElevationTypeDefault;
                        // The buffer is sized for the 4-byte enum value that TokenElevationType
                        // returns.
                        szType = Marshal.SizeOf((int)tokenType);
                        elevationTypeBuffer = Marshal.AllocHGlobal(szType);
                        ret = Win32APIHelper.GetTokenInformation(hTokenUserToken, TOKEN_INFORMATION_CLASS.TokenElevationType, elevationTypeBuffer, (uint)szType, out returnLength);
                        if (ret)
                        {
                            tokenType = (TOKEN_ELEVATION_TYPE)Marshal.ReadInt32(elevationTypeBuffer);
                            // A Default or Limited token is accepted: its handle is kept and the
                            // loop ends.
                            if (tokenType != TOKEN_ELEVATION_TYPE.TokenElevationTypeFull)
                            {
                                Marshal.FreeHGlobal(elevationTypeBuffer);
                                Win32APIHelper.CloseHandle(hProcess);
                                break;
                            }
                        }
                        Marshal.FreeHGlobal(elevationTypeBuffer);
                    }
                    Win32APIHelper.CloseHandle(hProcess);
                }
            }

            return hTokenUserToken;
        }

        /// <summary>
        /// Checks HKLM only, which means a machine-wide install.
        /// </summary>
        public bool IsCWAInstalledByAdmin()
        {
            return IsCWAInstalled(RegistryBase.HKLM);
        }
        /// <summary>
        /// Counts as installed when the uninstall key in the given hive has a non-blank
        /// DisplayVersion.
        /// </summary>
        private bool IsCWAInstalled(RegistryBase registryBase)
        {
            string version = string.Empty;
            RegistryKey rk;
            if ((rk = registryServices.OpenSubKey(GetUninstallRegPath(), registryBase))!= null)
            {
                version = registryServices.GetStringValue(rk, DisplayVersion);
                rk.Close();
            }

            return !String.IsNullOrWhiteSpace(version);
        }

        public bool IsCWAInstalled()
        {
            return IsCWAInstalled(RegistryBase.HKLM) || IsCWAInstalled(RegistryBase.HKCU);
        }

        /// <summary>
        /// True when the uninstall key in either hive has InstallType equal to StoreWin32, ignoring
        /// case. HKCU is checked only if HKLM did not match. There is no catch here, so exceptions
        /// reach the caller.
        /// </summary>
        public bool IsStoreWin32App()
        {
            bool storeWin32App = false;
            RegistryKey rk;

            List<RegistryBase> registryBases = new List<RegistryBase>() { RegistryBase.HKLM, RegistryBase.HKCU };
            foreach (var registryBase in registryBases)
            {
                if ((rk = registryServices.OpenSubKey(GetUninstallRegPath(), registryBase)) != null)
                {
                    var installType = registryServices.GetStringValue(rk, installTypeRegKey, null, true);
                    rk.Close();

                    storeWin32App = installType.Equals(CWAHelper.storeWin32App, StringComparison.OrdinalIgnoreCase);

                    if (storeWin32App)
                        break;
                }
            }

            return storeWin32App;
        }

        /// <summary>
        /// Computes whether desktop lock applies to the current user, or to the user of
        /// loggedInUserToken when one is given. Any exception returns false.
        /// </summary>
        public bool IsDesktopLockEnabled(IntPtr loggedInUserToken = default)
        {
            var result = false;
            try
			{ 
				var isDesktopLockConfigured = IsDesktopLockConfigured();
				var isDLEnabledInHklmGpo = IsDesktopLockEnabledInHklmGpo();
				// With no token, the per-user policy is read from this process's own HKCU. With a
				// token, it is read from that user's hive through impersonation.
				var isDLEnabledInHkcuGpo = loggedInUserToken == default 
					? IsDesktopLockEnabledInHkcuGpo() 
					: IsDesktopLockEnabledInHkcuGpoUsingToken(loggedInUserToken);
				// With the default token, IsUserAdmin checks the identity of the current process.
				var isStandardUser = !IsUserAdmin(loggedInUserToken);
				
				// Precedence: the lock must be configured; then an explicit per-user value wins
				// either way; then the machine value applies only to standard users; otherwise
				// false. For example, configured with user value 0 and machine value 1 gives
				// false.
				if (!isDesktopLockConfigured)
				{
					result = false;
				}
				else if (isDLEnabledInHkcuGpo.HasValue)
				{
					result = isDLEnabledInHkcuGpo.Value;
				}
				else if (isDLEnabledInHklmGpo.HasValue && isStandardUser)
				{
					result = isDLEnabledInHklmGpo.Value;
				}
			}
            catch (Exception)
            {
            }
            return result;
        }

		/// <summary>
		/// Desktop lock counts as configured when either the machine policy allows it or FSOMode is
		/// set.
		/// </summary>
		public bool IsDesktopLockConfigured()
		{
			var allowOnMachine = false;
			var fsoMode = false;
			try
			{
				using (var key = Registry.LocalMachine.OpenSubKey(SettingsCategoryPolicy))
				{
					if (key != null)
					{
						var value = key.GetValue(AllowDesktopLockKey);
						key.Close();

						// Convert.ToBoolean turns a DWORD 0 or 1 into false or true, and the
						// strings "True" and "False" into their values. A string such as "1"
						// throws FormatException, and the catch then returns false for both
						// checks.
						allowOnMachine = value != null && Convert.ToBoolean(value);
					}
				}
				// FSOMode is read only when the machine policy does not already allow desktop
				// lock.
				if (!allowOnMachine)
				{
					using (var key = Registry.LocalMachine.OpenSubKey(DesktopLockRegistryPath))
					{
						if (key != null)
						{
							var value = key.GetValue(FsoModeKey);
							key.Close();

							fsoMode = value != null && Convert.ToBoolean(value);
						}
					}
				}
			}
			catch (Exception)
			{
			}
			return fsoMode || allowOnMachine;
		}

		/// <summary>
		/// Returns null when the policy key or value is absent, so callers can tell unset from an
		/// explicit false.
		/// </summary>
		private bool? IsDesktopLockEnabledInHklmGpo()
		{
			bool? isEnabledInHklmGpo = null;
			try
			{
				using (var key = Registry.LocalMachine.OpenSubKey(SettingsCategoryPolicy))
				{
					if (key != null)
					{
						var value = key.GetValue(EnableDesktopLockForAllStandardUsers);
						if (value != null)
						{
							isEnabledInHklmGpo = Convert.ToBoolean(value);
						}
						key.Close();
					}
				}
			}
			catch (Exception)
			{
			}
			return isEnabledInHklmGpo;
		}

        /// <summary>
        /// Reads the per-user policy value from the hive of the user behind the token. Returns null
        /// when it is unset or cannot be read.
        /// </summary>
        private bool? IsDesktopLockEnabledInHkcuGpoUsingToken(IntPtr loggedInUserToken)
		{
			bool? isEnabledInHkcuGpo = null;
			bool impersonated = false;
			RegistryKey userKey = null;
			
			try
			{
                // Impersonation must come before RegOpenCurrentUser, which opens the current-user
                // hive of the impersonated user rather than the process's own.
                impersonated = Win32APIHelper.ImpersonateLoggedOnUser(loggedInUserToken);

                Win32APIHelper.RegOpenCurrentUser(1U, out var currentUserKeyHandle);
                // ownsHandle is true, so disposing this wrapper at the end of the block releases
                // the hive handle.
                using (var safeRegistryHandle = new SafeRegistryHandle(currentUserKeyHandle, true))
                {
                    var userKeyWithToken = RegistryKey.FromHandle(safeRegistryHandle);
                    userKey = userKeyWithToken;
                    // userKey is reassigned to the policy subkey so that the finally block closes
                    // it.
                    if (userKeyWithToken != null && (userKey = userKey.OpenSubKey(SettingsCategoryPolicy)) != null)
					{
						var value = userKey.GetValue(EnableDesktopLockForUser);
                        if (value != null)
							{
							isEnabledInHkcuGpo = Convert.ToBoolean(value);
                        }
                    }
                }
			}
			catch (Exception)
			{
			}
			finally
			{
				// Reverts only when impersonation succeeded, and runs even when reading throws, so
				// the thread does not stay impersonated after this method.
				if (impersonated)
					Win32APIHelper.RevertToSelf();

				userKey?.Close();
			}

			return isEnabledInHkcuGpo;
		}

		
		/// <summary>
		/// Reads the per-user value from the HKCU of this process. Returns null when the key or
		/// value is absent.
		/// </summary>
		private bool? IsDesktopLockEnabledInHkcuGpo()
		{
			bool? isEnabledInHkcuGpo = null;
			try
			{
				using (var key = Registry.CurrentUser.OpenSubKey(SettingsCategoryPolicy))
				{
					if (key != null)
					{
						var value = key.GetValue(EnableDesktopLockForUser);
						if (value != null)
						{
							isEnabledInHkcuGpo = Convert.ToBoolean(value);
						}
						key.Close();
					}
				}
			}
			catch (Exception)
			{
			}
			return isEnabledInHkcuGpo;
		}

        /// <summary>
        /// Shortcut to the configUrl of whatever GetPrimaryStoreInfo returns.
        /// </summary>
        public string GetPrimaryStoreConfigUrl() => GetPrimaryStoreInfo().configUrl;

        /// <summary>
        /// Uses the same precedence as the other IsDesktopLockEnabled overload. It also records
        /// each input and the result as key:value pairs joined by commas in desktopLockInfo.
        /// </summary>
        public bool IsDesktopLockEnabled(out string desktopLockInfo, IntPtr loggedInUserToken = default)
		{
			bool result = false;
			Dictionary<string, string> desktopLockDetails = new Dictionary<string, string>();
			try
			{ 
				var isDesktopLockConfigured = IsDesktopLockConfigured();
				desktopLockDetails["isDesktopLockAllowedOnMachine"] = isDesktopLockConfigured.ToString();

				var isDLEnabledInHklmGpo = IsDesktopLockEnabledInHklmGpo();
				// An unset policy is stored as null and prints with an empty value, e.g.
				// "isDesktopLockEnabledForAllStandardUsers:".
				desktopLockDetails["isDesktopLockEnabledForAllStandardUsers"] = isDLEnabledInHklmGpo.HasValue? isDLEnabledInHklmGpo.GetValueOrDefault().ToString() : null;

				var isDLEnabledInHkcuGpo = loggedInUserToken == default
					? IsDesktopLockEnabledInHkcuGpo()
					: IsDesktopLockEnabledInHkcuGpoUsingToken(loggedInUserToken);
                desktopLockDetails["isDesktopLockEnabledForCurrentUser"] = isDLEnabledInHkcuGpo.HasValue ? isDLEnabledInHkcuGpo.GetValueOrDefault().ToString() : null;

                var isStandardUser = !IsUserAdmin(loggedInUserToken);
				desktopLockDetails["isStandardUser"] = isStandardUser.ToString();

                if (!isDesktopLockConfigured)
				{
					result = false;
				}
				else if (isDLEnabledInHkcuGpo.HasValue)
				{
					result = isDLEnabledInHkcuGpo.Value;
				}
				else if (isDLEnabledInHklmGpo.HasValue && isStandardUser)
				{
					result = isDLEnabledInHklmGpo.Value;
				}
                desktopLockDetails["isDesktopLockEnabled"] = result.ToString();
            }
            catch (Exception e)
            {
                // Entries gathered before the failure are kept, and the exception text is added as
                // another entry.
                desktopLockDetails["Exception"] = e.ToString();
            }
            // Produces, for example,
            // "isDesktopLockAllowedOnMachine:True,isDesktopLockEnabledForAllStandardUsers:,isDesktopLockEnabledForCurrentUser:True,isStandardUser:True,isDesktopLockEnabled:True".
            desktopLockInfo = string.Join(",", desktopLockDetails
                .Select(kvp => kvp.Key + ":" + kvp.Value));

            return result;
		}

        /// <summary>
        /// Resolves the primary account's service record id and loads that store. A blank id or any
        /// failure returns an empty StoreInfo.
        /// </summary>
        public StoreInfo GetPrimaryStoreInfo()
        {
            StoreInfo si = new StoreInfo();
            try
            {
                string primaryStoreServiceRecordId = GetPrimaryStoreServiceRecordId();
                if (string.IsNullOrWhiteSpace(primaryStoreServiceRecordId))
                    return si;

                si = GetStoreInfoForServiceRecordId(primaryStoreServiceRecordId);
            }
            catch { }
            return si;
        }

        /// <summary>
        /// Finds the site subkey in HKCU whose serviceRecordId matches and fills a StoreInfo from
        /// it. A blank id or a missing Sites key returns an empty StoreInfo.
        /// </summary>
        public StoreInfo GetStoreInfoForServiceRecordId(string serviceRecordId)
        {
            StoreInfo si = new StoreInfo();
            try
            {
                if (string.IsNullOrWhiteSpace(serviceRecordId))
                    return si;

                // StoreInfo's property names decide which registry values are copied. Each is read
                // from a value of the same name in the matching site subkey.
                var propLookup = si.GetType().GetProperties().Select(p => p.Name);

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DazzleSiteKey))
                {
                    if (key == null)
                        return si;

                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                        {
                            // A subkey that cannot be opened ends the search and returns si as it
                            // stands, without FtuUrl.
                            if (subKey == null)
                                return si;

                            // The match ignores case. A site with no serviceRecordId value
                            // compares against null and does not match.
                            if (serviceRecordId.Equals((string)subKey.GetValue(ServiceRecordId), StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (var name in propLookup)
                                {
                                    var value = (string)subKey.GetValue(name);
                                    var prop = si.GetType().GetProperty(name);
                                    if (prop == null)
                                        continue;
                                    // A missing value sets the property to null through
                                    // Convert.ChangeType. A non-string registry value fails the
                                    // cast and lands in the catch, returning si partly filled.
                                    prop.SetValue(si, Convert.ChangeType(value, prop.PropertyType), null);
                                }
                                // StoreId is then set from the subkey name, replacing anything
                                // copied into it.
                                si.StoreId = subKeyName;
                                break;
                            }
                        }
                    }

                    // FtuUrl is looked up even when no site matched, so si may carry only FtuUrl.
                    si.FtuUrl = GetFtuUrlForServiceRecordId(serviceRecordId);
                    return si;
                }
            }
            catch { }
            return si;
        }

        /// <summary>
        /// Reads Addr from the FtuUrl subkey named after the service record id in HKCU. The result
        /// is empty when the id is blank or the key is missing, and null when the key has no Addr
        /// value.
        /// </summary>
        public string GetFtuUrlForServiceRecordId(string serviceRecordId)
        {
            string ftuUrl = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(serviceRecordId))
                    return ftuUrl;

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(FtuUrlRegKey + serviceRecordId))
                {
                    if (key != null)
                        ftuUrl = (string)key.GetValue(Addr);
                }
            }
            catch { }
            return ftuUrl;
        }

        /// <summary>
        /// Finds the account marked primary under CtxAccount in HKCU and returns the name of its
        /// first subkey as the service record id. Any failure returns an empty string.
        /// </summary>
        public string GetPrimaryStoreServiceRecordId()
        {
            string primaryServiceRecordId = string.Empty;
            try
            {
                string primaryStore = null;
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(CtxAccountKey))
                {
                    if (key == null)
                        return primaryServiceRecordId;

                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                        {
                            if (key != null)
                            {
                                var isPrimary = (string)subKey.GetValue(IsPrimary);
                                // An account is primary when its IsPrimary string equals "True",
                                // ignoring case. The first such subkey wins.
                                if (bool.TrueString.Equals(isPrimary, StringComparison.OrdinalIgnoreCase))
                                {
                                    primaryStore = subKeyName;
                                    break;
                                }
                            }
                        }
                    }
                }

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(CtxAccountKey + primaryStore))
                {
                    if (key != null)
                        primaryServiceRecordId = key.GetSubKeyNames()[0];
                }
            }
            catch { }
            return primaryServiceRecordId;
        }

        /// <summary>
        /// Returns one StoreInfo per site subkey, in enumeration order. Each is filled by the same
        /// name-matching reflection as GetStoreInfoForServiceRecordId, but FtuUrl is not filled.
        /// </summary>
        public List<StoreInfo> GetAllStoreInfo()
        {
            List<StoreInfo> infoList = new List<StoreInfo>();
            try
            {
                StoreInfo storeInfo = new StoreInfo();
                var propLookup = storeInfo.GetType().GetProperties().Select(p => p.Name);

                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DazzleSiteKey))
                {
                    if (key == null)
                        return infoList;

                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        storeInfo = new StoreInfo();
                        using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                        {
                            // A subkey that cannot be opened stops the scan and returns the stores
                            // gathered so far.
                            if (subKey == null)
                                return infoList;

                            foreach (var name in propLookup)
                            {
                                var value = (string)subKey.GetValue(name);
                                var prop = storeInfo.GetType().GetProperty(name);
                                if (prop == null)
                                    continue;
                                prop.SetValue(storeInfo, Convert.ChangeType(value, prop.PropertyType), null);
                            }
                            storeInfo.StoreId = subKeyName;
                            infoList.Add(storeInfo);
                        }
                    }
                }
            }
            catch { }
            // An exception part way through likewise returns only the stores already added.
            return infoList;
        }

        /// <summary>
        /// Looks up the store whose service record id is held in the GACSConfiguredStoreSRID value.
        /// A missing value gives an empty StoreInfo through the blank-id check in
        /// GetStoreInfoForServiceRecordId.
        /// </summary>
        public StoreInfo GetGacsStoreInfo()
        {
            StoreInfo gacsStoreInfo = new StoreInfo();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DazzleRegistryPath))
                {
                    if (key != null)
                    {
                        string gacsStoreSrId = (string)key.GetValue(GacsStoreSrIdValue);
                        gacsStoreInfo = GetStoreInfoForServiceRecordId(gacsStoreSrId);
                    }
                }
            }
            catch (Exception)
            {
            }

            return gacsStoreInfo;
        }

        /// <summary>
        /// With a token, the check runs while impersonating it, so WindowsIdentity.GetCurrent
        /// inside IsLoggedInUserAdmin sees that user. IntPtr.Zero checks the current identity.
        /// </summary>
        public bool IsUserAdmin(IntPtr loggedInUserToken = default)
        {
            var isAdmin = false;
            try
            {
                if (loggedInUserToken != IntPtr.Zero)
                {
                    var impersonated = Win32APIHelper.ImpersonateLoggedOnUser(loggedInUserToken);
					isAdmin = IsLoggedInUserAdmin();
					if (impersonated)
						Win32APIHelper.RevertToSelf();
				}
                else
				{
					isAdmin = IsLoggedInUserAdmin();
                }
            }
            catch (Exception)
            {
                isAdmin = false;
            }
            return isAdmin;
        }
		
		/// <summary>
		/// A user is admin if the current token is in the Administrators role or, failing that, has
		/// a Limited elevation type. Any error counts as not admin.
		/// </summary>
		private bool IsLoggedInUserAdmin()
		{
			var isAdmin = false;
			IntPtr elevationTypeBuffer = IntPtr.Zero;
			try
			{
				using (var userIdentity = WindowsIdentity.GetCurrent())
				{
					var principal = new WindowsPrincipal(userIdentity);

					// IsInRole passes only when the Administrators group is enabled in the token,
					// which under UAC means an elevated token.
					if (principal.IsInRole(WindowsBuiltInRole.Administrator))
					{
						isAdmin = true;
					}
					else
					{
						int sz = Marshal.SizeOf(typeof(int));
						elevationTypeBuffer = Marshal.AllocHGlobal(sz);

						IntPtr hToken = userIdentity.Token;
						var tokenInformationLength = Marshal.SizeOf(typeof(int));

						if (!Win32APIHelper.GetTokenInformation(hToken,
							TOKEN_INFORMATION_CLASS.TokenElevationType,
							elevationTypeBuffer,
							tokenInformationLength,
							out tokenInformationLength))
						{
							// The Win32 failure becomes an exception, which the catch below maps
							// to false.
							var ex = Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
							throw new InvalidOperationException("Couldn't get token information", ex);
						}

						// Limited means a filtered token for an account that also has an elevated
						// one, so it counts as admin. Default means there is no split token, so a
						// user who failed IsInRole is not admin.
						var elevationType = (TOKEN_ELEVATION_TYPE)Marshal.ReadInt32(elevationTypeBuffer);
						switch (elevationType)
						{
							case TOKEN_ELEVATION_TYPE.TokenElevationTypeDefault:
								isAdmin = false;
								break;
							case TOKEN_ELEVATION_TYPE.TokenElevationTypeFull:
								isAdmin = true;
								break;
							case TOKEN_ELEVATION_TYPE.TokenElevationTypeLimited:
								isAdmin = true;
								break;
							default:
								isAdmin = false;
								break;
						}
					}
				}
			}
			catch (Exception)
			{
				isAdmin = false;
			}
			finally
			{
				// Frees the buffer on both the normal path and the exception path.
				if (elevationTypeBuffer != IntPtr.Zero)
					Marshal.FreeHGlobal(elevationTypeBuffer);
			}
			return isAdmin;
		}

        /// <summary>
        /// Combines two flags. For example, IsCEBInstalled " True " and IsCWAInstalled "false" give
        /// InstalledPackages.CEB. An exception gives None, discarding any flag already found.
        /// </summary>
        public InstalledPackages GetInstalledPackages()
        {
            var bCebInstalled = false;
            var bCwaInstalled = false;
            try
            {
                // Check CEB install
                string cebStr;
                // The string is compared only when the helper reports success. Surrounding
                // whitespace and case are ignored.
                if (registryServices.GetStringValueFromHKLMIfNotThenHKCU(obrotroRegKey, isCEBInstalled, out cebStr))
                {
                    bCebInstalled = cebStr.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                }

                // Check CWA install
                string cwaStr;
                if (registryServices.GetStringValueFromHKLMIfNotThenHKCU(obrotroRegKey, isCWAInstalled, out cwaStr))
                {
                    bCwaInstalled = cwaStr.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return InstalledPackages.None;
            }
            return (bCebInstalled ? InstalledPackages.CEB : InstalledPackages.None) | (bCwaInstalled ? InstalledPackages.CWA : InstalledPackages.None);
        }

        /// <summary>
        /// Takes all three values from the first hive where the key opens, HKLM before HKCU. HKCU
        /// is not read when HKLM has the key, even if its values are blank. A failure part way
        /// leaves the fields already set.
        /// </summary>
        public InstalledBrowserConfig GetInstalledBrowserConfig()
        {
            InstalledBrowserConfig ibc = new InstalledBrowserConfig();
            try
            {
                List<RegistryBase> registryBases = new List<RegistryBase>() { RegistryBase.HKLM, RegistryBase.HKCU };
                foreach (var registryBase in registryBases)
                {
                    RegistryKey rk = registryServices.OpenSubKey(obrotroRegKey, registryBase);
                    if (rk != null)
                    {
                        ibc.CEBVersion = registryServices.GetStringValue(rk, CEBVersion).Trim();
                        ibc.MinSupportedCWAVersion = registryServices.GetStringValue(rk, MinSupportedCWAVersion).Trim();
                        ibc.MaxSupportedCWAVersion = registryServices.GetStringValue(rk, MaxSupportedCWAVersion).Trim();
                        rk.Close();
                        break;
                    }
                }
            }
            catch { }
            return ibc;
        }

        /// <summary>
        /// Reads InstallLocation from the uninstall key in HKLM, falling back to HKCU when that
        /// value is blank. Any exception returns an empty string.
        /// </summary>
        public string GetCWAInstallLocationFromMSUninstallKey()
        {
            try
            {
                string installLocation = string.Empty;

                RegistryKey rk = null;
                if ((rk = registryServices.OpenSubKey(GetUninstallRegPath(), RegistryBase.HKLM)) != null)
                {
                    installLocation = registryServices.GetStringValue(rk, InstallLocation);
                    rk.Close();
                }
                if (string.IsNullOrWhiteSpace(installLocation) &&
                    (rk = registryServices.OpenSubKey(GetUninstallRegPath(), RegistryBase.HKCU)) != null)
                {
                    installLocation = registryServices.GetStringValue(rk, InstallLocation);
                    rk.Close();
                }

                return installLocation;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads PROCESSOR_ARCHITECTURE from the machine environment key in HKLM only, e.g. AMD64.
        /// The result is empty when the key is missing or unreadable.
        /// </summary>
        public string GetProcessorArchitecture()
        {
            string sArch = string.Empty;

            RegistryKey rk = null;

            try
            {
                if ((rk = registryServices.OpenSubKey(userArchRegPath, RegistryBase.HKLM)) != null)
                {
                    sArch = registryServices.GetStringValue(rk, userArchRegkey);
                    rk.Close();
                }
            }
            catch (Exception)
            {
                sArch = string.Empty;
            }

            return sArch;
        }

        /// <summary>
        /// Returns the file version of the running executable, or empty when it is unavailable or
        /// blank.
        /// </summary>
        public string GetInstallerVersion()
        {
            string installerVer = string.Empty;
            try
            {
                FileVersionInfo fileVersionInfo = Process.GetCurrentProcess()?.MainModule?.FileVersionInfo;
                if (fileVersionInfo != null && !string.IsNullOrEmpty(fileVersionInfo.FileVersion))
                {
                    installerVer = fileVersionInfo.FileVersion;
                }
            }
            catch (Exception)
            {
                installerVer = string.Empty;
            }
            return installerVer;
        }

        /// <summary>
        /// Records the current local time under a per-version AutoUpdate key in HKCU. Nothing is
        /// written when no application version is found.
        /// </summary>
        public void SaveLastSessionLaunchAttemptedTime()
        {
            string cwaVersion = GetAppVersionForWindows();
            if (string.IsNullOrWhiteSpace(cwaVersion))
                return;

            string keyPath = AutoUpdateRegPath + "\\version\\" + cwaVersion;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(keyPath, true))
            {
                if (k != null)
                {
                    // Stored as a QWORD of local-time ticks (100-nanosecond units since
                    // 0001-01-01), not UTC. Registry errors are not caught and reach the caller.
                    k.SetValue(LastSessionLaunchAttemptedTimeKey, DateTime.Now.Ticks, RegistryValueKind.QWord);
                }
            }
        }

        /// <summary>
        /// Builds "_" plus 15 Base64 characters of the MD5 of the interactive user's name. Any
        /// failure gives an empty string.
        /// </summary>
        private string GetUserNameHashSuffix()
        {
            var hash = String.Empty;
            var identityName = string.Empty;
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    // Under SYSTEM, the current identity is the service account. The session's
                    // explorer token is impersonated instead to read the interactive user's name.
                    if (identity.IsSystem)
                    {
                        var token = GetTokenOfLoggedOnUserUtil();
                        // The safe handle takes ownership of the raw token and closes it on
                        // dispose.
                        using var tokenSafeHandle = new SafeAccessTokenHandle(token);
                        WindowsIdentity.RunImpersonated(tokenSafeHandle, () =>
                        {
                            identityName = WindowsIdentity.GetCurrent()?.Name;
                        });
                    }
                    else
                    {
                        identityName = WindowsIdentity.GetCurrent()?.Name;
                    }
                }
                var identityNameArray = identityName?.Split('\\');
                var userName = identityNameArray != null && identityNameArray.Length > 1 ? identityNameArray[1] : identityName;

                if (!string.IsNullOrWhiteSpace(userName))
                {
                    using MD5 md5 = MD5.Create();
                    byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(userName));
                    var str = Convert.ToBase64String(bytes);
                    // MD5 gives 16 bytes, and their Base64 form is always 24 characters, so the
                    // suffix is "_" plus the first 15: 16 characters in all. Names that differ
                    // only in case hash differently.
                    hash = "_" + (str.Length > 15 ? str.Substring(0, 15) : str);
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
            return hash;
        }
    }
}
