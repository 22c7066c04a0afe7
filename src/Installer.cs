/*
 * Installs Drift per user in a fixed order driven by RunAsync. It first makes sure the WebView2
 * and .NET 8 desktop runtimes exist, downloading their installers only from Microsoft hosts. It
 * then closes copies of Drift running from TargetDir, unpacks the embedded payload.zip, writes
 * shortcuts and HKCU registry entries, and on a fresh install drops a marker file. TargetDir,
 * DesktopShortcut and IsUpdate must be set before RunAsync, and every path it writes is derived
 * from TargetDir. Progress is raised as a clamped fraction with a headline and detail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DriftSetup
{
    /// <summary>
    /// Installs the Drift browser into the current user's profile: unpacks the bundled
    /// build, adds shortcuts, and registers Drift as a browser with Windows.
    /// Drift's own files need no administrator rights.
    /// </summary>
    public class Installer
    {
        public const string AppName = "Drift";
        public const string Version = "3.8.0";
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Drift";
        const string ClientKey = @"Software\Clients\StartMenuInternet\Drift";
        const string ProgId = "DriftHTML";

        /// <summary>
        /// Computed on each read, e.g. %LOCALAPPDATA%\Programs\Drift.
        /// </summary>
        public static string DefaultDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "Programs", AppName);

        public string TargetDir { get; set; } = DefaultDir;
        public bool DesktopShortcut { get; set; } = true;
        /// <summary>
        /// In RunAsync this only decides whether AskForSetup runs.
        /// </summary>
        public bool IsUpdate { get; set; }
        /// <summary>
        /// Derived on each read, so it follows any later change to TargetDir.
        /// </summary>
        public string ExePath => Path.Combine(TargetDir, "Drift.exe");

        /// <summary>
        /// Raised on whatever thread calls Report; during Extract that is a pool thread, so UI
        /// handlers must dispatch.
        /// </summary>
        public event Action<double, string, string>? Progress; // 0..1, headline, detail

        /// <summary>
        /// Out-of-range fractions are clamped, e.g. 1.3 is reported as 1.0 and -0.1 as 0.
        /// </summary>
        void Report(double p, string headline, string detail = "")
            => Progress?.Invoke(Math.Max(0, Math.Min(1, p)), headline, detail);

        public async Task RunAsync(CancellationToken ct)
        {
            // The fractions form bands: 0.02–0.12 for prerequisites, 0.16–0.84 for unpacking, then
            // 0.86, 0.92 and 1.0.
            Report(0.02, "Getting ready…", "Checking this PC");
            // the prerequisites first, then write the files
            await EnsureWebView2Async(ct);
            await EnsureDesktopRuntimeAsync(ct);
            Report(0.12, "Closing Drift…", "So its files can be replaced");
            // Runs before Extract so running copies don't hold the files open while they are
            // overwritten.
            CloseRunningDrift();

            Report(0.16, "Unpacking Drift…");
            await Task.Run(() => Extract(ct), ct);
            Report(0.86, "Adding shortcuts…", "Start menu" + (DesktopShortcut ? " and desktop" : ""));
            CreateShortcuts();
            Report(0.92, "Registering with Windows…", "Installed apps, and Drift as a browser you can choose");
            Register();
            if (!IsUpdate) AskForSetup();
            Report(1.0, "Done");
        }

        // ---------------------------------------------------------- prerequisites

        /// <summary>The Evergreen WebView2 Runtime's well-known client GUID, machine- or user-scoped.</summary>
        static bool HasWebView2()
        {
            const string guid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
            foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                foreach (var path in new[] { $@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{guid}",
                                             $@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{guid}" })
                {
                    using var key = hive.OpenSubKey(path);
                    var pv = key?.GetValue("pv") as string;
                    if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0") return true;
                }
            return false;
        }

        /// <summary>
        /// True when a Microsoft.WindowsDesktop.App runtime of version 8 or later is installed.
        /// </summary>
        static bool HasDesktopRuntime8()
        {
            // ProgramW6432 gives the 64-bit Program Files even from a 32-bit process; the fallback
            // covers its absence.
            string root = Environment.GetEnvironmentVariable("ProgramW6432")
                       ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string dir = Path.Combine(root, "dotnet", "shared", "Microsoft.WindowsDesktop.App");
            // Folder names are cut at the first '-', so "9.0.0-rc.1" parses as 9.0.0 and passes.
            // Names that don't parse are skipped.
            return Directory.Exists(dir)
                && Directory.GetDirectories(dir)
                    .Any(d => System.Version.TryParse(Path.GetFileName(d).Split('-')[0], out var v) && v.Major >= 8);
        }

        async Task EnsureWebView2Async(CancellationToken ct)
        {
            // After the bootstrapper runs, the check is repeated; failing it throws and stops
            // RunAsync before any Drift files are touched.
            if (HasWebView2()) return;
            Report(0.04, "Getting the web engine…", "Microsoft Edge WebView2 Runtime, from Microsoft");
            var file = await DownloadAsync(
                "https://go.microsoft.com/fwlink/p/?LinkId=2124703", "MicrosoftEdgeWebview2Setup.exe", ct);
            await RunAndWaitAsync(file, "/silent /install", ct);
            if (!HasWebView2())
                throw new InvalidOperationException("The Microsoft Edge WebView2 Runtime couldn't be installed.");
        }

        async Task EnsureDesktopRuntimeAsync(CancellationToken ct)
        {
            if (HasDesktopRuntime8()) return;
            Report(0.07, "Getting .NET 8…", "The .NET Desktop Runtime, from Microsoft (Windows may ask for permission)");
            var file = await DownloadAsync(
                "https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe", "windowsdesktop-runtime-8-win-x64.exe", ct);
            // Because of runas, Windows shows an elevation prompt. If the user declines,
            // Process.Start throws and the install stops.
            await RunAndWaitAsync(file, "/install /quiet /norestart", ct, elevate: true);
            if (!HasDesktopRuntime8())
                throw new InvalidOperationException("The .NET 8 Desktop Runtime couldn't be installed.");
        }

        /// <summary>Download from an aka.ms / microsoft.com URL, refusing anything else.</summary>
        static async Task<string> DownloadAsync(string url, string name, CancellationToken ct)
        {
            // A new GUID-named folder per download keeps concurrent or repeated runs from
            // colliding on the file name.
            string dir = Path.Combine(Path.GetTempPath(), "DriftSetup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, name);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
            // first.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // final URL must be a Microsoft host (the aka.ms shortlink redirects to one)
            string host = resp.RequestMessage!.RequestUri!.Host.ToLowerInvariant();
            // The leading dot in each suffix matters: "download.visualstudio.microsoft.com"
            // passes, but "evilmicrosoft.com" does not.
            if (!(host.EndsWith(".microsoft.com") || host.EndsWith(".msedge.net") || host.EndsWith(".azureedge.net")
                  || host == "dotnetcli.blob.core.windows.net" || host.EndsWith(".dot.net")))
                throw new InvalidOperationException("Unexpected download source: " + host);
            // The body is read only after the host check, so nothing from a rejected host reaches
            // disk.
            using (var fs = File.Create(file))
            using (var body = await resp.Content.ReadAsStreamAsync())
                await body.CopyToAsync(fs, 81920, ct);
            return file;
        }

        /// <summary>
        /// Polls every 500 ms, so cancellation is noticed within about half a second. Cancelling
        /// stops the waiting but does not end the started installer.
        /// </summary>
        static Task RunAndWaitAsync(string file, string args, CancellationToken ct, bool elevate = false) =>
            Task.Run(() =>
            {
                // Verb is only honoured with UseShellExecute, which is why it is set to true.
                var psi = new ProcessStartInfo(file, args) { UseShellExecute = true };
                if (elevate) psi.Verb = "runas"; // runtimes need admin; installing ours doesn't
                using var p = Process.Start(psi)!;
                while (!p.WaitForExit(500)) ct.ThrowIfCancellationRequested();
            }, ct);

        void CloseRunningDrift()
        {
            // Only copies whose executable lives under TargetDir are closed; Drift installed
            // elsewhere is left alone. Each gets 6 s to exit cleanly before being killed. The
            // trailing separator keeps a sibling such as "...\Drift2" out, as in Extract.
            string root = Path.GetFullPath(TargetDir) + Path.DirectorySeparatorChar;
            foreach (var p in Process.GetProcessesByName(AppName))
            {
                try
                {
                    // Reading MainModule can throw for processes this one can't inspect; the catch
                    // below skips those. An empty path never matches root.
                    var path = p.MainModule?.FileName ?? "";
                    if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    p.CloseMainWindow();
                    if (!p.WaitForExit(6000)) p.Kill();
                }
                catch { /* may be elevated or already closing */ }
            }
        }

        void Extract(CancellationToken ct)
        {
            // A missing payload throws before TargetDir is created or emptied.
            using var zs = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
                ?? throw new InvalidOperationException(
                    "This installer is missing Drift's files. Build it with tools\\build-installer.ps1.");

            // The "drift.installed" marker exists only after a completed Extract. An unrelated
            // folder chosen as TargetDir has no marker and is never emptied.
            Directory.CreateDirectory(TargetDir);

            // clean only our own previous installs, and never the user's profile (data is kept)
            if (File.Exists(Path.Combine(TargetDir, "drift.installed")))
                foreach (var p in Directory.GetFileSystemEntries(TargetDir))
                    try { if (Directory.Exists(p)) Directory.Delete(p, true); else File.Delete(p); }
                    catch { /* busy file — extraction will overwrite it */ }

            string root = Path.GetFullPath(TargetDir) + Path.DirectorySeparatorChar;
            using var zip = new ZipArchive(zs, ZipArchiveMode.Read);
            int total = zip.Entries.Count;
            int i = 0;
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // GetFullPath resolves "..", so an entry such as "../../x.dll" lands outside root
                // and is silently skipped.
                string dest = Path.GetFullPath(Path.Combine(TargetDir, entry.FullName));
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard
                // Entries with an empty Name are directory entries, whose FullName ends in '/'.
                if (String.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(dest);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    entry.ExtractToFile(dest, true);
                }
                i++;
                // Reports every fourth entry and the last one. With 10 entries it reports at 4, 8
                // and 10; at 4 the fraction is 0.16 + 0.68·4/10 = 0.432, and at the end it is
                // 0.84.
                if (i % 4 == 0 || i == total)
                    Report(0.16 + 0.68 * i / total, "Unpacking Drift…", entry.FullName.Replace('/', '\\'));
            }
            // Written only after every entry has been handled; the cleanup above deletes any older
            // marker along with everything else.
            File.WriteAllText(Path.Combine(TargetDir, "drift.installed"), Version);
        }

        // ---------------------------------------------------- shortcuts & registry

        public static string StartMenuLink => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Drift.lnk");
        /// <summary>
        /// Public so the update path in App can keep a desktop shortcut only if this file already
        /// exists.
        /// </summary>
        public static string DesktopLink => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Drift.lnk");

        void CreateShortcuts()
        {
            // The Start menu shortcut is written on every run; the desktop one is optional.
            MakeLink(StartMenuLink);
            if (DesktopShortcut) MakeLink(DesktopLink);
        }

        void MakeLink(string lnk)
        {
            // WScript.Shell is the simplest way to write .lnk files without new dependencies
            dynamic? shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            // The finally releases the COM object even when CreateShortcut or Save throws.
            try
            {
                var sc = shell!.CreateShortcut(lnk);
                sc.TargetPath = ExePath;
                sc.WorkingDirectory = TargetDir;
                // ",0" selects the first icon resource in Drift.exe; the registry entries below
                // use the same form.
                sc.IconLocation = ExePath + ",0";
                sc.Description = "Drift — a small, fast, private browser";
                sc.Save();
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell!);
            }
        }

        void Register()
        {
            string exe = ExePath;
            // Sums every file under TargetDir after extraction, e.g. 150,000,000 bytes gives
            // 146,484 KB. The total is clamped to int.MaxValue to fit the DWord.
            long kb = Directory.GetFiles(TargetDir, "*", SearchOption.AllDirectories)
                               .Sum(f => new FileInfo(f).Length) / 1024;

            // Add/Remove Programs entry
            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey)!)
            {
                k.SetValue("DisplayName", AppName);
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", AppName);
                k.SetValue("DisplayIcon", exe + ",0");
                k.SetValue("InstallLocation", TargetDir);
                // Uninstalling is delegated to Drift.exe through these switches; this class has no
                // uninstall step.
                k.SetValue("UninstallString", $"\"{exe}\" --uninstall");
                k.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --quiet");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), RegistryValueKind.DWord);
                // Local date, rewritten on every run, updates included.
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }

            // Drift as an "Open with" handler for web files
            using (var prog = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}")!)
            {
                // The ProgId's open command passes the chosen file as "%1". The URL and file
                // associations below point at this ProgId, so Windows routes them to this command.
                prog.SetValue("", "Drift web page");
                prog.SetValue("FriendlyTypeName", "Drift web page");
                using (var icon = prog.CreateSubKey("DefaultIcon")!) icon.SetValue("", exe + ",0");
                using (var cmd = prog.CreateSubKey(@"shell\open\command")!) cmd.SetValue("", $"\"{exe}\" \"%1\"");
                using (var app = prog.CreateSubKey("Application")!)
                {
                    app.SetValue("ApplicationName", AppName);
                    app.SetValue("ApplicationIcon", exe + ",0");
                    app.SetValue("ApplicationDescription", "A small, fast, private browser");
                }
            }

            // Drift as a Windows browser — shows up in the default browser picker
            using (var c = Registry.CurrentUser.CreateSubKey(ClientKey)!)
            {
                c.SetValue("", AppName);
                using (var icon = c.CreateSubKey("DefaultIcon")!) icon.SetValue("", exe + ",0");
                // The browser client's own command takes no argument; documents and links arrive
                // through the ProgId command instead.
                using (var cmd = c.CreateSubKey(@"shell\open\command")!) cmd.SetValue("", $"\"{exe}\"");
                using (var caps = c.CreateSubKey("Capabilities")!)
                {
                    caps.SetValue("ApplicationName", AppName);
                    caps.SetValue("ApplicationIcon", exe + ",0");
                    caps.SetValue("ApplicationDescription", "A small, fast, private browser");
                    using (var sm = caps.CreateSubKey("StartMenu")!) sm.SetValue("StartMenuInternet", AppName);
                    using (var url = caps.CreateSubKey("URLAssociations")!)
                    { url.SetValue("http", ProgId); url.SetValue("https", ProgId); }
                    using (var fa = caps.CreateSubKey("FileAssociations")!)
                        foreach (var ext in new[] { ".htm", ".html", ".shtml", ".xht", ".xhtml", ".svg", ".webp", ".pdf" })
                            fa.SetValue(ext, ProgId);
                }
            }
            // Windows discovers browsers through this value pointing at the Capabilities key;
            // without it Drift would not appear in the default-apps list.
            using (var reg = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")!)
                reg.SetValue(AppName, ClientKey + @"\Capabilities");
        }

        /// <summary>
        /// Writes a "show-setup" marker with an ISO 8601 timestamp under %LOCALAPPDATA%\Drift,
        /// outside the Programs install folder. Any failure is ignored so it can't fail an
        /// otherwise finished install.
        /// </summary>
        static void AskForSetup()
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
                Directory.CreateDirectory(root);
                File.WriteAllText(Path.Combine(root, "show-setup"), DateTime.Now.ToString("o"));
            }
            catch { }
        }

        /// <summary>Starts the installed browser from its own folder.</summary>
        public void Launch() =>
            Process.Start(new ProcessStartInfo(ExePath) { UseShellExecute = true, WorkingDirectory = TargetDir });

        /// <summary>Windows 10/11 choose the default browser through Settings. Send the user there.</summary>
        public static void OpenDefaultAppsSettings()
        {
            // The registeredAppUser value matches the name under RegisteredApplications. If that
            // URI can't be started, the generic Default apps page is opened instead, and that
            // second call is not guarded.
            try { Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppUser=Drift") { UseShellExecute = true }); }
            catch { Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); }
        }
    }
}
