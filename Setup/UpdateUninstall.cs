/*
 * Maintains this app's entries under the Windows Uninstall registry key. DeleteAllUninstalls
 * removes every subkey in the current-user and local-machine hives whose DisplayName equals the
 * given name. UpdateVersion then creates or refreshes the local-machine entry named after the
 * display name, recording the version and the folder size. MainWindow calls the two in that order
 * after a successful install. Writing to the local-machine hive needs administrator rights.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace Setup
{
    public class UpdateUninstall
    {
        const string DISPLAY_NAME = "DisplayName";
        const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private string _displayName;
        private string _appDir;
        public UpdateUninstall(string displayName, string appDir)
        {
            _displayName = displayName;
            _appDir = appDir;
        }
        /// <summary>
        /// Delete all uninstall applications keys from registry.
        /// The uninstall keys are kept in 2 folders: HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER.
        /// </summary>
        public void DeleteAllUninstalls()
        {
            DeleteUninstall(Registry.CurrentUser);
            DeleteUninstall(Registry.LocalMachine);
        }

        /// <summary>
        /// Key names are gathered into a separate list before any deletion, so the enumeration is
        /// not changed while it is read. DeleteSubKeyTree removes each entry with all its children.
        /// </summary>
        private void DeleteUninstall(RegistryKey hRootKey)
        {
            foreach (var subKey in GetKeysToDelete(hRootKey))
            {
                hRootKey.DeleteSubKeyTree(subKey);
            }
        }
        /// <summary>
        /// Matching is an exact string comparison. A subkey without DisplayName reads as "" and so
        /// matches only an empty name. A null root gives an empty list.
        /// </summary>
        private System.Collections.Generic.List<string> GetKeysToDelete(RegistryKey hKey)
        {
            var keysToDelete = new System.Collections.Generic.List<string>();

            if (hKey != null)
            {
                var uninstallKey = hKey.OpenSubKey(UNINSTALL_KEY);
                if (uninstallKey != null)
                {
                    foreach (string subKey in uninstallKey.GetSubKeyNames())
                    {
                        var k = hKey.OpenSubKey($@"{UNINSTALL_KEY}\{subKey}");
                        if (k != null && k.GetValue(DISPLAY_NAME, "").ToString() == _displayName)
                            keysToDelete.Add($@"{UNINSTALL_KEY}\{subKey}");
                    }
                }
            }
            return keysToDelete;
        }

        /// <summary>
        /// Create or update the uninstall entry in the registry to accept the new version
        /// </summary>
        /// <param name="version"></param>
        public void UpdateVersion(string version)
        {
            // Recursive byte total, divided by 1024 with integer division: 5,000,000 bytes gives
            // 4882.
            long kilobytes = DirSize(new DirectoryInfo(_appDir)) / 1024;

            // The subkey is named by the display name itself, and its DisplayName value matches
            // too, so GetKeysToDelete finds it on later runs.
            string keyName = UNINSTALL_KEY + @"\" + _displayName;
            // Opened writable; null means no entry exists yet, so every value is written.
            var uninstallKey = Registry.LocalMachine.OpenSubKey(keyName, true);
            if (uninstallKey == null)
            {
                uninstallKey = Registry.LocalMachine.CreateSubKey(keyName);

                uninstallKey.SetValue("DisplayVersion", version, RegistryValueKind.String);

                uninstallKey.SetValue("DisplayIcon", _appDir + @"\FennotraFieldTime.FennotraApp", RegistryValueKind.String);

                uninstallKey.SetValue("DisplayName", _displayName, RegistryValueKind.String);

                // Local time, to the minute.
                uninstallKey.SetValue("InstallDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegistryValueKind.String);

                uninstallKey.SetValue("InstallLocation", _appDir, RegistryValueKind.String);

                uninstallKey.SetValue("ModifyPath", $@"{_appDir}\Update.exe", RegistryValueKind.String);

                uninstallKey.SetValue("Publisher", "Fennotra Construction Software Inc.", RegistryValueKind.String);

                uninstallKey.SetValue("UninstallString", $@"{_appDir}\Uninstall.exe", RegistryValueKind.String);

                uninstallKey.SetValue("EstimatedSize", kilobytes, RegistryValueKind.DWord);
            }
            else
            {
                // An existing entry keeps its other values; only the version and size are
                // refreshed.
                uninstallKey.SetValue("DisplayVersion", version, RegistryValueKind.String);
                uninstallKey.SetValue("EstimatedSize", kilobytes, RegistryValueKind.DWord);
            }
            // Removes per-user entries with the same display name, so only the machine-wide entry
            // remains.
            DeleteUninstall(Registry.CurrentUser);
        }

        /// <summary>
        /// Adds the file lengths at this level to the recursive totals of every subdirectory.
        /// </summary>
        private long DirSize(DirectoryInfo df)
        {
            return df.GetFiles().Sum(fi => fi.Length) + df.GetDirectories().Sum(di => DirSize(di));
        }
    }
}
