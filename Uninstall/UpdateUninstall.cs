/*
 * Finds and removes Windows uninstall registry entries whose DisplayName equals a given name, and
 * can create or refresh the machine-wide entry for the application. DeleteAllUninstalls checks the
 * current user hive and then the local machine hive. GetKeysToDelete first collects the matching
 * subkey paths, and DeleteUninstall removes each whole subtree afterwards, so no key is deleted
 * while its parent's names are being listed. UpdateVersion writes under HKLM, using the display
 * name as the subkey name, and then removes per-user entries with the same display name.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Uninstall
{
   public class UpdateUninstall
   {
      private const string _DISPLAY_NAME = "DisplayName";
      private const string _UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
      private const string _FENNOTRA_DISPLAY_ICON = "FennotraFieldTime.FennotraApp";
      /// <summary>
      /// Compared exactly against DisplayName values, and used as the subkey name in UpdateVersion.
      /// </summary>
      private string _displayName;
      /// <summary>
      /// Install folder used to build the DisplayIcon, InstallLocation, ModifyPath and
      /// UninstallString values.
      /// </summary>
      private string _appDir;

      public UpdateUninstall(string displayName, string appDir)
      {
         _displayName = displayName;
         _appDir = appDir;
      }

      public void DeleteAllUninstalls()
      {
         DeleteUninstall(Registry.CurrentUser);
         DeleteUninstall(Registry.LocalMachine);
      }

      private void DeleteUninstall(RegistryKey hRootKey)
      {
         foreach (string key in GetKeysToDelete(hRootKey))
         {
            // DeleteSubKeyTree throws if a key cannot be deleted, which stops the remaining
            // deletions for this hive.
            hRootKey.DeleteSubKeyTree(key);
         }
      }

      private List<string> GetKeysToDelete(RegistryKey hKey)
      {
         List<string> keys = new List<string>();

         if (hKey != null)
         {
            RegistryKey subKey = hKey.OpenSubKey(_UNINSTALL_KEY);
            if (subKey != null)
            {
               foreach (string name in subKey.GetSubKeyNames())
               {
                  RegistryKey keyToCheck = hKey.OpenSubKey(_UNINSTALL_KEY + @"\" + name);
                  // A missing DisplayName reads as the supplied default instead of null, so
                  // ToString cannot fail on it.
                  if (keyToCheck != null && keyToCheck.GetValue(_DISPLAY_NAME, "").ToString() == _displayName)
                  {
                     keys.Add(_UNINSTALL_KEY + @"\" + name);
                  }
               }
            }
         }

         return keys;
      }

      public void UpdateVersion(string version)
      {
         string key = _UNINSTALL_KEY + @"\" + _displayName;
         RegistryKey rootKey = Registry.LocalMachine;
         // Opened writable so the version can be updated in place.
         RegistryKey subKey = rootKey.OpenSubKey(key, true);
         if (subKey == null)
         {
            subKey = rootKey.CreateSubKey(key);
            // All descriptive values are written only when the key is first created; an existing
            // key gets only a new DisplayVersion.
            subKey.SetValue("InstallDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), RegistryValueKind.String);
            subKey.SetValue(_DISPLAY_NAME, _displayName, RegistryValueKind.String);
            subKey.SetValue("DisplayVersion", version, RegistryValueKind.String);
            subKey.SetValue("DisplayIcon", _appDir + @"\" + _FENNOTRA_DISPLAY_ICON, RegistryValueKind.String);
            subKey.SetValue("InstallLocation", _appDir, RegistryValueKind.String);
            subKey.SetValue("ModifyPath", _appDir + @"\Update.exe", RegistryValueKind.String);
            subKey.SetValue("Publisher", "Fennotra Construction Software Inc.", RegistryValueKind.String);
            subKey.SetValue("UninstallString", _appDir + @"\Uninstall.exe", RegistryValueKind.String);
         }
         else
         {
            subKey.SetValue("DisplayVersion", version, RegistryValueKind.String);
         }

         DeleteUninstall(Registry.CurrentUser);
      }
   }
}
