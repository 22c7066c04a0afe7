/*
 * Lowercases the command line, then picks a mode. With /update, /silent or /s it runs the
 * installer with no window, blocks until it finishes, optionally relaunches Drift, and exits with
 * code 0 on success or 1 on failure. Otherwise it shows the main window, which can be asked to
 * save a snapshot and exit.
 */
using System;
using System.Linq;
using System.Windows;

namespace DriftSetup
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Flags are tested on lowercased copies, but /dir= and /snapshot= are read from the
            // raw e.Args so their paths keep their case.
            var args = e.Args.Select(a => a.ToLowerInvariant()).ToArray();
            bool update = args.Contains("/update");

            if (update || args.Contains("/silent") || args.Contains("/s"))
            {
                // An update keeps a desktop shortcut only if one already exists. A fresh silent
                // install adds one unless /nodesktop is given.
                var inst = new Installer
                {
                    IsUpdate = update,
                    DesktopShortcut = update ? System.IO.File.Exists(Installer.DesktopLink) : !args.Contains("/nodesktop"),
                };
                var dir = e.Args.FirstOrDefault(a => a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase));
                // Substring(5) drops the "/dir=" prefix, so /dir="D:\Apps\Drift" becomes
                // D:\Apps\Drift.
                if (dir != null) inst.TargetDir = dir.Substring(5).Trim('"');
                try
                {
                    // Running RunAsync on a pool thread means its awaits never need to resume on
                    // the UI thread, which is blocked here by GetResult.
                    System.Threading.Tasks.Task.Run(() =>
                        inst.RunAsync(System.Threading.CancellationToken.None)).GetAwaiter().GetResult();
                    if (args.Contains("/relaunch"))
                    {
                        // A failed relaunch is ignored, so a finished install still exits with 0.
                        try { inst.Launch(); } catch { }
                    }
                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    Shutdown(1);
                }
                return;
            }

            var wnd = new MainWindow();
            wnd.Show();
            // /snapshot=<path>: let the window save a snapshot and exit
            var snap = e.Args.FirstOrDefault(a => a.StartsWith("/snapshot=", StringComparison.OrdinalIgnoreCase));
            if (snap != null)
                wnd.SnapshotAndExit(snap.Substring(10).Trim('"'), args.Contains("/page=done"));
        }
    }
}
