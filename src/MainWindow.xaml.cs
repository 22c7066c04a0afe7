using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DriftSetup
{
    public partial class MainWindow : Window
    {
        readonly Installer inst = new Installer();

        public MainWindow()
        {
            InitializeComponent();
            Title = Installer.AppName + " Setup";
            Intro.Text = $"{Installer.AppName} {Installer.Version} will be installed for you in {inst.TargetDir}.";
            DoneText.Text = Installer.AppName + " is installed.";
            StartButton.Content = "Start " + Installer.AppName;
            DefaultButton.Content = $"Make {Installer.AppName} your default browser";
            DesktopBox.IsChecked = inst.DesktopShortcut;
            // Progress may come from a pool thread, so the window is updated through the Dispatcher.
            inst.Progress += (p, headline, detail) => Dispatcher.Invoke(() =>
            {
                Bar.Value = p;
                Headline.Text = headline;
                Detail.Text = detail;
            });
        }

        void ShowPage(UIElement page)
        {
            foreach (var p in new UIElement[] { StartPage, ProgressPage, DonePage })
                p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
        }

        async void Install_Click(object sender, RoutedEventArgs e)
        {
            inst.DesktopShortcut = DesktopBox.IsChecked == true;
            ShowPage(ProgressPage);
            try
            {
                await inst.RunAsync(CancellationToken.None);
                ShowPage(DonePage);
            }
            catch (Exception ex)
            {
                // The window stays open on the progress page with the reason.
                ErrorText.Text = ex.Message;
            }
        }

        void Start_Click(object sender, RoutedEventArgs e)
        {
            // As App's /relaunch: a failure to start is ignored.
            try { inst.Launch(); } catch { }
        }

        void Default_Click(object sender, RoutedEventArgs e) => Installer.OpenDefaultAppsSettings();

        /// <summary>
        /// Saves the window as a PNG at path once it is laid out and rendered, then exits with 0.
        /// </summary>
        public void SnapshotAndExit(string path, bool donePage)
        {
            if (donePage) ShowPage(DonePage);
            // ApplicationIdle runs after the pending layout and render passes.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                var bmp = new RenderTargetBitmap((int)Root.ActualWidth, (int)Root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(Root);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bmp));
                using (var fs = File.Create(path)) png.Save(fs);
                Application.Current.Shutdown(0);
            }));
        }
    }
}
