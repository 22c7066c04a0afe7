/*
 * Exercises Installer against a per-test temporary folder and the current user's registry hive.
 * Each test sets up prerequisites with a WebView2 version value and a private ProgramW6432 folder
 * of desktop runtime directories. It then runs the install and checks the files, progress reports
 * and registry values left behind. Private checks and Register are invoked by name through
 * reflection. The constructor and Dispose bracket every test, so each one starts with a fresh root
 * folder and ends with its registry keys, the registered-application value and ProgramW6432
 * removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace DriftSetup.Tests
{
    /// <summary>
    /// Runs Installer under Mono, where the registry is emulated in files. The shell step (COM) is
    /// missing here, so RunAsync stops at "Adding shortcuts…" and Register is reached by reflection.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// These four keys are exactly what Dispose deletes, so any other key written by the
        /// installer needs adding here to be cleaned up.
        /// </summary>
        const string WebView2Key = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        static readonly string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Installer.AppName;
        static readonly string ProgIdKey = $@"Software\Classes\{Installer.AppName}HTML";
        static readonly string ClientKey = @"Software\Clients\StartMenuInternet\" + Installer.AppName;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own uniquely named
        /// root under the temp folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "DriftSetupTests-" + Guid.NewGuid().ToString("N"));

        public InstallerTests()
        {
            Directory.CreateDirectory(root);
            // Any download goes to a closed port on this machine, never out.
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:1");
        }

        public void Dispose()
        {
            // Clearing this stops one test's runtime folders from being seen by the next.
            Environment.SetEnvironmentVariable("ProgramW6432", null);
            // Passing false makes a missing key a no-op, since most tests create only some of
            // these keys.
            foreach (var key in new[] { WebView2Key, UninstallKey, ProgIdKey, ClientKey })
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            // OpenSubKey returns null when the key is absent, and the null-conditional call then
            // skips the delete.
            using (var reg = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
                reg?.DeleteValue(Installer.AppName, false);
            Directory.Delete(root, true);
        }

        /// <summary>WebView2's version and the desktop runtime folders this PC appears to have.</summary>
        void Prerequisites(string webView2Version, params string[] runtimes)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(WebView2Key)!) key.SetValue("pv", webView2Version);
            // A fresh folder per call means a second call replaces the runtimes of the first
            // rather than adding to them.
            string programFiles = Path.Combine(root, "ProgramFiles-" + Guid.NewGuid().ToString("N"));
            foreach (var version in runtimes)
                Directory.CreateDirectory(Path.Combine(programFiles, "dotnet", "shared", "Microsoft.WindowsDesktop.App", version));
            Environment.SetEnvironmentVariable("ProgramW6432", programFiles);
        }

        /// <summary>
        /// Only parameterless methods can be called; pass null as target for static ones. An
        /// unknown name fails on the null-forgiving dereference.
        /// </summary>
        static object? CallPrivate(object? target, string name)
            => typeof(Installer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!
                                .Invoke(target, null);

        [Fact]
        public async Task RunAsync_UnpacksTheBuildIntoANewFolder()
        {
            Prerequisites("120.0.2210.91", "8.0.11");
            var inst = new Installer { TargetDir = Path.Combine(root, "new") };
            var progress = new List<(double Value, string Headline)>();
            // The detail text is ignored; only value and headline are checked.
            inst.Progress += (p, headline, detail) => progress.Add((p, headline));

            // No COM here: the shell step fails after the files are in place.
            Assert.NotNull(await Record.ExceptionAsync(() => inst.RunAsync(CancellationToken.None)));

            Assert.StartsWith("Stand-in for the browser's build", File.ReadAllText(inst.ExePath));
            Assert.True(File.Exists(Path.Combine(inst.TargetDir, "resources", "README.txt")));
            Assert.Equal(Installer.Version, File.ReadAllText(Path.Combine(inst.TargetDir, "drift.installed")));
            // Comparing against a sorted copy asserts that progress never goes backwards.
            Assert.Equal(progress.Select(p => p.Value).OrderBy(v => v), progress.Select(p => p.Value));
            // The last report being the shell step shows every file was written before the
            // failure.
            Assert.Equal("Adding shortcuts…", progress.Last().Headline);
        }

        [Fact]
        public async Task RunAsync_ClearsOnlyAFolderMarkedAsOurs()
        {
            Prerequisites("120.0.2210.91", "8.0.11");
            string ours = Path.Combine(root, "ours"), theirs = Path.Combine(root, "theirs");
            Directory.CreateDirectory(Path.Combine(ours, "old"));
            File.WriteAllText(Path.Combine(ours, "old", "stale.dll"), "");
            File.WriteAllText(Path.Combine(ours, "drift.installed"), "3.7.0");
            Directory.CreateDirectory(theirs);
            File.WriteAllText(Path.Combine(theirs, "notes.txt"), "");

            // Both runs fail at the shell step; only the resulting files matter here.
            foreach (var dir in new[] { ours, theirs })
                await Record.ExceptionAsync(() => new Installer { TargetDir = dir }.RunAsync(CancellationToken.None));

            // The folder holding a drift.installed marker has its old contents cleared, while the
            // unmarked folder keeps notes.txt and gets the build written beside it.
            Assert.False(Directory.Exists(Path.Combine(ours, "old")));
            Assert.True(File.Exists(Path.Combine(ours, Installer.AppName + ".exe")));
            Assert.True(File.Exists(Path.Combine(theirs, "notes.txt")));
            Assert.True(File.Exists(Path.Combine(theirs, Installer.AppName + ".exe")));
        }

        [Fact]
        public void Prerequisites_VersionRules()
        {
            Prerequisites("0.0.0.0", "9.0.0-rc.2");
            Assert.True((bool)CallPrivate(null, "HasDesktopRuntime8")!);
            Assert.False((bool)CallPrivate(null, "HasWebView2")!);

            // This call points ProgramW6432 at a new folder, so only 7.0.20 and current are
            // visible, and neither passes.
            Prerequisites("0.0.0.0", "7.0.20", "current");
            Assert.False((bool)CallPrivate(null, "HasDesktopRuntime8")!);
        }

        [Fact]
        public async Task RunAsync_FailedDownload_LeavesTargetDirUntouched()
        {
            // With WebView2 counted as missing the installer must download it, and the request
            // hits the closed proxy port.
            Prerequisites("0.0.0.0", "8.0.11");
            var inst = new Installer { TargetDir = Path.Combine(root, "installed") };
            Directory.CreateDirectory(inst.TargetDir);
            File.WriteAllText(Path.Combine(inst.TargetDir, "drift.installed"), "3.7.0");

            await Assert.ThrowsAsync<HttpRequestException>(() => inst.RunAsync(CancellationToken.None));

            // Only the untouched marker remains, so nothing was cleared or unpacked before the
            // download failed.
            Assert.Equal(new[] { "drift.installed" }, Directory.GetFileSystemEntries(inst.TargetDir).Select(Path.GetFileName));
            Assert.Equal("3.7.0", File.ReadAllText(Path.Combine(inst.TargetDir, "drift.installed")));
        }

        [Fact]
        public void Register_WritesInstalledAppsAndBrowserKeys()
        {
            var inst = new Installer { TargetDir = Path.Combine(root, "registered") };
            Directory.CreateDirectory(Path.Combine(inst.TargetDir, "sub"));
            // The tree holds 40960 + 10240 = 51200 bytes, including the subfolder, and 51200 /
            // 1024 = 50 is the EstimatedSize expected below.
            File.WriteAllBytes(inst.ExePath, new byte[40960]);
            File.WriteAllBytes(Path.Combine(inst.TargetDir, "sub", "data.bin"), new byte[10240]);

            CallPrivate(inst, "Register");

            using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey)!)
            {
                Assert.Equal(Installer.Version, k.GetValue("DisplayVersion"));
                Assert.Equal(inst.TargetDir, k.GetValue("InstallLocation"));
                Assert.Equal(50, k.GetValue("EstimatedSize"));
                Assert.Equal($"\"{inst.ExePath}\" --uninstall", k.GetValue("UninstallString"));
            }
            // The open command quotes both the exe path and the %1 argument, so paths with spaces
            // survive.
            using (var cmd = Registry.CurrentUser.OpenSubKey(ProgIdKey + @"\shell\open\command")!)
                Assert.Equal($"\"{inst.ExePath}\" \"%1\"", cmd.GetValue(""));
            using (var url = Registry.CurrentUser.OpenSubKey(ClientKey + @"\Capabilities\URLAssociations")!)
                Assert.Equal(Installer.AppName + "HTML", url.GetValue("https"));
            // The RegisteredApplications value points at the Capabilities key, which holds the URL
            // associations checked above.
            using (var reg = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications")!)
                Assert.Equal(ClientKey + @"\Capabilities", reg.GetValue(Installer.AppName));
        }
    }
}
