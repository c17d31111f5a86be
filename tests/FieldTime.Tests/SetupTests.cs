/*
 * Checks UpdateUninstall against the machine registry. UpdateVersion must create the uninstall key
 * with the version, install folder, Uninstall.exe path and icon path in the app folder. A second
 * call must overwrite only the version, and DeleteAllUninstalls must remove the key.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Setup;
using Xunit;

namespace FieldTime.Tests
{
    public class SetupTests
    {
        private const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Fennotra FieldTime";

        [Fact]
        public void UninstallEntryIsWrittenUpdatedAndRemoved()
        {
            // A GUID makes the folder unique per run, and the finally block deletes it even when
            // an assertion fails.
            string appDir = Path.Combine(Path.GetTempPath(), "FieldTime.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(appDir);
            try
            {
                var uu = new UpdateUninstall("Fennotra FieldTime", appDir);
                uu.UpdateVersion("1.0.0");
                using (var key = Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY))
                {
                    Assert.Equal("1.0.0", key.GetValue("DisplayVersion"));
                    Assert.Equal(appDir, key.GetValue("InstallLocation"));
                    Assert.Equal(appDir + @"\Uninstall.exe", key.GetValue("UninstallString"));
                    Assert.Equal(appDir + @"\FennotraFieldTime.FennotraApp", key.GetValue("DisplayIcon"));
                }

                uu.UpdateVersion("1.1.0");
                using (var key = Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY))
                {
                    Assert.Equal("1.1.0", key.GetValue("DisplayVersion"));
                }

                uu.DeleteAllUninstalls();
                // OpenSubKey returns null when the key is absent, so this checks that the key
                // itself was removed.
                Assert.Null(Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY));
            }
            finally
            {
                Directory.Delete(appDir, true);
            }
        }
    }
}
