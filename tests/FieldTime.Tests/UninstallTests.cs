/*
 * Runs Uninstall.exe from the test output folder as a separate process and checks its effects on
 * files, the shared Applications.cfg and the registry. xUnit makes a new instance per test. The
 * constructor backs up any existing config and builds a temp work folder holding the app folder.
 * It then writes a two-entry config. Dispose restores or deletes the config and removes the work
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// Uninstall.exe and Setup share the machine's Applications.cfg and registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FieldTime.Tests
{
    public class UninstallTests : IDisposable
    {
        private const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Fennotra FieldTime";

        private readonly string _appConfig = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennotra Software", "Applications.cfg");
        private readonly string _appConfigBefore;
        private readonly string _workDir = Path.Combine(Path.GetTempPath(), "FieldTime.Tests." + Guid.NewGuid().ToString("N"));
        private readonly string _appDir;

        public UninstallTests()
        {
            // null records that no config existed, so Dispose deletes the file instead of
            // restoring it.
            _appConfigBefore = File.Exists(_appConfig) ? File.ReadAllText(_appConfig) : null;
            _appDir = Path.Combine(_workDir, "FieldTime");
            Directory.CreateDirectory(_appDir);
            Directory.CreateDirectory(Path.GetDirectoryName(_appConfig));
            // The extra entry points elsewhere, so the uninstall test can check that only the
            // app's own line is removed.
            File.WriteAllLines(_appConfig, new[] { "Other=" + _workDir, "FieldTime=" + _appDir });
        }

        public void Dispose()
        {
            if (_appConfigBefore == null)
            {
                File.Delete(_appConfig);
            }
            else
            {
                File.WriteAllText(_appConfig, _appConfigBefore);
            }
            Directory.Delete(_workDir, true);
        }

        private static void RunUninstall(string args)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe"), args)
            {
                UseShellExecute = false
            };
            using (var process = Process.Start(startInfo))
            {
                // Waits at most 60 seconds so a hung process fails the test instead of blocking
                // it; a nonzero exit code fails it too.
                Assert.True(process.WaitForExit(60 * 1000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void ClearTmpMovesPackagesInAndKeepsOnlyListedFiles()
        {
            // The temp folder sits beside the app folder inside the work folder.
            string tmpDir = Path.Combine(_workDir, "~FT~Tmp");
            string package = Path.Combine(tmpDir, "Packages", "FieldTime");
            Directory.CreateDirectory(Path.Combine(package, "Help"));
            File.WriteAllText(Path.Combine(package, "Help", "index.html"), "help");
            File.WriteAllText(Path.Combine(package, "Update.exe"), "new");
            // The list names Update.exe and Kept.txt, so the unlisted Stale.txt must be deleted,
            // while Kept.txt, present only in the app folder, stays; the Help folder is expected
            // to be moved in as well.
            File.WriteAllLines(Path.Combine(package, "_repofiles.list"), new[] { "_repofiles.list", "Update.exe", "Kept.txt" });
            File.WriteAllText(Path.Combine(_appDir, "Update.exe"), "old");
            File.WriteAllText(Path.Combine(_appDir, "Kept.txt"), "kept");
            File.WriteAllText(Path.Combine(_appDir, "Stale.txt"), "stale");

            RunUninstall($"/clear_tmp \"{tmpDir}\"");

            Assert.Equal("new", File.ReadAllText(Path.Combine(_appDir, "Update.exe")));
            Assert.True(Directory.Exists(Path.Combine(_appDir, "Help")));
            Assert.True(File.Exists(Path.Combine(_appDir, "Kept.txt")));
            Assert.False(File.Exists(Path.Combine(_appDir, "Stale.txt")));
            Assert.False(Directory.Exists(tmpDir));
        }

        [Fact]
        public void UninstallEmptiesFolderAndRemovesEntries()
        {
            Directory.CreateDirectory(Path.Combine(_appDir, "Logs"));
            File.WriteAllText(Path.Combine(_appDir, "Logs", "20260101.install.log"), "log");
            File.WriteAllText(Path.Combine(_appDir, "FennotraFieldTime.FennotraApp"), "app");
            // The key is created directly, so this test does not depend on Setup having run.
            using (var key = Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY))
            {
                key.SetValue("DisplayName", "Fennotra FieldTime");
            }

            // No arguments asks for a full uninstall rather than the /clear_tmp step.
            RunUninstall("");

            Assert.Empty(Directory.GetFileSystemEntries(_appDir));
            Assert.Equal(new[] { "Other=" + _workDir }, File.ReadAllLines(_appConfig));
            using (var key = Registry.LocalMachine.OpenSubKey(UNINSTALL_KEY))
            {
                Assert.Null(key);
            }
        }
    }
}
