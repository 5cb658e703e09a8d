/*
 * Runs a WPF setup window whose layout, theme, optional font and logo come from resources embedded
 * in the assembly, then installs an application into the user's local app data folder. Clicking
 * the action button runs Install, which either plays a timed preview or extracts embedded
 * installers into a temporary folder, runs them, and checks the result. Install shows its progress
 * through Stage and Reveal. The static busy, complete, restart and previewError flags carry state
 * between the click handler, the close guard, Install and the preview capture loop. Command-line
 * flags select preview mode, a still PNG render, or an animated GIF capture that clicks through
 * the whole flow.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Diagnostics;

internal static class Setup
{
    /// <summary>
    /// Set once in Main before any helper runs; every Find and Color lookup goes through it.
    /// </summary>
    private static Window window;
    /// <summary>
    /// busy is true only while Install runs and makes the window refuse to close; complete switches
    /// the action button from installing to launching or closing; restart records an exit code of
    /// 3010 from either installer; previewError makes the next preview run fail once.
    /// </summary>
    private static bool busy, complete, restart, previewError;
    /// <summary>
    /// Temporary folder for extracted installers during a real install attempt; null at all other
    /// times.
    /// </summary>
    private static string work;

    /// <summary>
    /// Returns null when no element has that name, and throws InvalidCastException when the element
    /// is not a T.
    /// </summary>
    private static T Find<T>(string name) where T : FrameworkElement { return (T)window.FindName(name); }
    /// <summary>
    /// Returns null when the resource is not embedded, which Main and Extract test to detect a
    /// build without installation files.
    /// </summary>
    private static Stream Resource(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }
    /// <summary>
    /// Uses FindResource, so a missing key throws; the theme must be merged before the first call.
    /// </summary>
    private static Brush Color(string name) { return (Brush)window.FindResource(name); }

    /// <summary>
    /// WPF needs a single-threaded apartment for its UI thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Any failure during startup, or one that escapes the message loop, is shown in a message
        // box and makes the process return 1.
        try
        {
            var app = new Application();
            using (var xaml = Resource("Setup.xaml")) window = (Window)System.Windows.Markup.XamlReader.Load(xaml);
            // Merged before the logo is built, because the logo's fill looks up the "fg" brush in
            // this theme.
            using (var theme = Resource("Theme.xaml")) window.Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Load(theme));
            // The font is optional, and the resource holds only the family name, which is looked
            // up among fonts packed under the assembly's fonts folder.
            using (var fontStream = Resource("FontFamily.txt"))
                if (fontStream != null)
                    using (var reader = new StreamReader(fontStream))
                        window.FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./fonts/#" + reader.ReadToEnd());

            using (var logo = Resource("Logo.txt"))
                using (var reader = new StreamReader(logo))
                    Find<Canvas>("Brand").Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse(reader.ReadToEnd()), Fill = Color("fg") });

            Find<Grid>("TitleBar").MouseLeftButtonDown += (_, __) => window.DragMove();
            Find<Button>("Minimize").Click += (_, __) => window.WindowState = WindowState.Minimized;
            Find<Button>("Close").Click += (_, __) => window.Close();
            // While Install is running, every close request is cancelled, including Close calls
            // made by code.
            window.Closing += (s, e) => { if (busy) e.Cancel = true; };

            // IndexOf gives -1 when the flag is absent; otherwise the next argument is the GIF
            // destination.
            var captureArg = Array.IndexOf(args, "--capture-preview");
            bool preview;
            // A build without the embedded payload always runs as a preview, so the real install
            // path is never reached without installation files.
            using (var payload = Resource("Payload.exe")) preview =
                payload == null || args.Contains("--preview") || captureArg >= 0;
            // A simulated failure is honoured only in preview mode.
            previewError = preview && args.Contains("--preview-error");
            Find<Button>("Action").Click += async (_, __) => {
                // After success, the app is launched only for a real install that needs no
                // restart, which matches the "Open Retake" label set in Install. A launch failure
                // keeps the window open with the error shown.
                if (complete) {
                    try {
                        if (!preview && !restart)
                            Process.Start(new ProcessStartInfo(System.IO.Path.Combine(installDir, "retake.exe")) { UseShellExecute = true });
                    }
                    catch (Exception ex) {
                        Find<TextBlock>("Status").Text = "Retake could not open: " + ex.Message;
                        return;
                    }
                    window.Close();
                    return;
                }
                // On a retry after a failure, complete is still false, so the click starts Install
                // again.
                await Install(preview);
            };
            // Loaded plays the first entrance animation. The capture starts only after that, so
            // its first frames record the animation.
            window.Loaded += (_, __) => {
                Reveal();
                if (captureArg >= 0) CapturePreview(args[captureArg + 1]);
            };
            if (preview) {
                window.Title = "Retake setup preview";
                Find<TextBlock>("Footnote").Text = "Preview only. No changes to this PC.";
            }

            // Render mode takes a single still image and returns 0 without entering the message
            // loop.
            var renderArg = Array.IndexOf(args, "--render");
            if (renderArg >= 0) {
                window.Show();
                window.UpdateLayout();
                // Show raises Loaded, which starts Reveal's fade. Passing null removes that
                // animation, so the opacity set next is not overridden and the capture shows the
                // final state.
                Find<Grid>("Body").BeginAnimation(UIElement.OpacityProperty, null);
                Find<Grid>("Body").Opacity = 1;
                Find<Grid>("Body").RenderTransform = Transform.Identity;

                // At 192 DPI, a 1280×1000 pixel bitmap covers 640×500 layout units, which gives a
                // 2× image of the same area the GIF capture records at 96 DPI.
                var dpi = 192d;
                var bitmap = new RenderTargetBitmap(1280, 1000, dpi, dpi, PixelFormats.Pbgra32);
                bitmap.Render(window.Content as Visual);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(args[renderArg + 1])) encoder.Save(stream);
                window.Close();
                return 0;
            }
            return app.Run(window);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Retake setup");
            return 1;
        }
    }

    private static void Reveal()
    {
        // When the system turns off client-area animations, content appears without a fade or
        // slide.
        if (!SystemParameters.ClientAreaAnimation) return;
        var body = Find<Grid>("Body");
        // The fade from 0 to 1 and the 8-unit upward slide run together, and a new
        // TranslateTransform replaces any earlier one on each call.
        body.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
        var translate = new TranslateTransform();
        body.RenderTransform = translate;
        translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0,
            TimeSpan.FromMilliseconds(380)) { EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseOut } });
    }

    /// <summary>
    /// Records one GIF frame every 100 ms. Each frame's delay is 10 hundredths of a second, so the
    /// GIF plays at capture speed. At frame 8 it clicks the action button. At frame 9 it tries to
    /// close; because busy is true the close is cancelled, and if the window vanished anyway it
    /// throws. A preview install takes 1600 + 2200 + 1200 ms, about 50 ticks, so it finishes near
    /// frame 58, before the check at 75. With a simulated error, the failure appears near frame 24.
    /// The retry click at frame 30 then completes near frame 80, before the check at 110.
    /// </summary>
    private static void CapturePreview(string destination)
    {
        var encoder = new GifBitmapEncoder();
        var frame = 0;
        var retry = previewError;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += delegate {
            var bitmap = new RenderTargetBitmap(640, 500, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(window.Content as Visual);
            var metadata = new BitmapMetadata("gif");
            metadata.SetQuery("/grctlext/Delay", (ushort)10);
            encoder.Frames.Add(BitmapFrame.Create(bitmap, null, metadata, null));
            if (++frame == 8) Find<Button>("Action").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (frame == 9) {
                window.Close();
                // An exception thrown in a tick is not handled here, so it ends the capture
                // through the message loop and reaches Main's catch.
                if (!window.IsVisible) throw new InvalidOperationException("Setup closed during installation.");
            }
            if (retry && frame == 30) {
                if (busy || Convert.ToString(Find<Button>("Action").Content) != "Try again")
                    throw new InvalidOperationException("Preview error did not offer retry.");
                Find<Button>("Action").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            if (frame < (retry ? 110 : 75)) return;
            timer.Stop();
            if (!complete || busy || !Find<Button>("Close").IsEnabled || !Find<Button>("Action").IsEnabled)
                throw new InvalidOperationException("Preview click-through did not finish.");
            // The GIF is written only after the final state passes every check. The test then
            // confirms that Minimize works, restores the window and clicks Close, which ends
            // app.Run because busy is false by then.
            using (var stream = File.Create(destination)) encoder.Save(stream);
            Find<Button>("Minimize").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (window.WindowState != WindowState.Minimized) throw new InvalidOperationException("Minimize failed.");
            window.WindowState = WindowState.Normal;
            Find<Button>("Close").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        };
        timer.Start();
    }

    /// <summary>
    /// Redraws all three step labels from step alone. For example, Stage(1, …) gives "✓  Windows
    /// components" in the secondary colour, "•  Capture, playback and export" in fg at medium
    /// weight, and "    Shortcuts and finishing up" in the secondary colour.
    /// </summary>
    private static void Stage(int step, string message)
    {
        Find<TextBlock>("Status").Text = message;
        for (var i = 0; i < 3; i++)
        {
            var text = Find<TextBlock>("Step" + i);
            text.Foreground = Color(i == step ? "fg" : "fg-2");
            text.FontWeight = i == step ? FontWeights.Medium : FontWeights.Normal;
            var labels = new[] { "Windows components", "Capture, playback and export", "Shortcuts and finishing up" };
            text.Text = (i < step ? "✓  " : i == step ? "•  " : "    ") + labels[i];
        }
        // Replays the entrance animation so each stage change is visible.
        Reveal();
    }

    private static bool VcInstalled()
    {
        // Uses the 64-bit registry view so the x64 runtime key is read even if this process runs
        // as 32-bit.
        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
        {
            // The Installed value must be exactly 1; a missing key or value counts as not
            // installed.
            if (key == null || Convert.ToInt32(key.GetValue("Installed", 0)) != 1) return false;
            Version current, required;
            // The minimum version comes from an embedded resource; if it cannot be parsed, the
            // check reports not installed, which forces the runtime installer to run.
            using (var resource = Resource("VCVersion.txt"))
                using (var reader = new StreamReader(resource))
                    if (!Version.TryParse(reader.ReadToEnd().Trim(), out required)) return false;
            return Version.TryParse(Convert.ToString(key.GetValue("Version", "")).TrimStart('v'), out current) && current >= required;
        }
    }

    private static bool WebViewInstalled()
    {
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
                using (var root = RegistryKey.OpenBaseKey(hive, view))
                using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                {
                    Version version;
                    if (key != null && Version.TryParse(Convert.ToString(key.GetValue("pv", "")), out version) && version.Major > 0) return true;
                }
        return false;
    }

    /// <summary>
    /// Needs work to be set by Install first. The copied file is removed with the whole work folder
    /// in Install's finally block.
    /// </summary>
    private static async Task<string> Extract(string resource, string filename)
    {
        var destination = System.IO.Path.Combine(work, filename);
        using (var source = Resource(resource))
            using (var target = File.Create(destination))
                if (source == null) throw new InvalidOperationException("This preview does not contain installation files. Build with pnpm installer.");
                else await source.CopyToAsync(target);
        return destination;
    }

    /// <summary>
    /// Runs on a pool thread so the blocking WaitForExit does not freeze the UI. An elevated run
    /// needs shell execute with the "runas" verb, which shows the Windows permission prompt; if
    /// that prompt is declined, Process.Start throws and Install's catch shows the message.
    /// </summary>
    private static Task<int> Run(string file, string arguments, bool elevate)
    {
        return Task.Run(() => {
            var info = new ProcessStartInfo(file, arguments) {
                UseShellExecute = elevate,
                CreateNoWindow = !elevate,
                WorkingDirectory = work
            };
            if (elevate) info.Verb = "runas";
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        });
    }

    private static async Task Install(bool preview)
    {
        // busy is set before any await, so the close guard is active for the whole run.
        busy = true;
        Find<Button>("Action").IsEnabled = false;
        Find<Button>("Close").IsEnabled = false;
        var progress = Find<ProgressBar>("Progress");
        // The moving bar is shown only when client-area animations are enabled.
        progress.IsIndeterminate = SystemParameters.ClientAreaAnimation;
        try
        {
            Find<TextBlock>("Heading").Text = "Making room for your plays.";
            Find<TextBlock>("Description").Text = "Setting up Retake on this PC.";
            Find<StackPanel>("Steps").Visibility = Visibility.Visible;
            if (preview)
            {
                Stage(0, "Preview: checking Windows components...");
                await Task.Delay(1600);
                // The flag is cleared before throwing, so the "Try again" click succeeds and the
                // capture can finish.
                if (previewError) { previewError = false; throw new InvalidOperationException("Preview: Windows permission was declined. Accept the permission prompt when you try again. No changes were made."); }
                Stage(1, "Preview: installing capture, playback and export...");
                await Task.Delay(2200);
                Stage(2, "Preview: creating shortcuts...");
                await Task.Delay(1200);
            }
            else
            {
                // The folder must exist before the first log write, because the log file sits
                // inside it.
                Directory.CreateDirectory(installDir);
                File.AppendAllText(log, DateTime.UtcNow.ToString("O") + " Setup started\r\n");
                // Installing while either process is running is refused before anything is
                // extracted.
                if (Process.GetProcessesByName("retake").Length > 0 || Process.GetProcessesByName("retake-engine").Length > 0) throw new InvalidOperationException("Quit Retake from the system tray, then try again.");
                // A fresh GUID folder per attempt keeps files from an earlier attempt out of this
                // one.
                work = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Retake-Setup-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(work);
                Stage(0, "Checking Windows components...");
                if (!VcInstalled())
                {
                    Stage(0, "Installing required Windows components. Please accept the Windows permission prompt.");
                    var vc = await Extract("VCRedist.exe", "vc_redist.x64.exe");
                    var exit = await Run(vc, "/install /quiet /norestart", true);
                    File.AppendAllText(log, "Visual C++ exit: " + exit + "\r\n");
                    // 3010 and 1638 are accepted as success, and only 3010 sets restart; the
                    // registry check afterwards still confirms the runtime.
                    if (exit != 0 && exit != 3010 && exit != 1638) throw new InvalidOperationException("Windows component installation failed (" + exit + "). Try again or restart Windows.");
                    restart = exit == 3010;
                    if (!VcInstalled()) throw new InvalidOperationException("The required Windows components could not be verified. Restart Windows and run setup again.");
                }

                Stage(1, "Installing Retake, capture, playback and export. WebView2 is installed if needed.");
                var installer = await Extract("Payload.exe", "Retake-Payload.exe");
                var retakeExit = await Run(installer, "/S /D=" + installDir, false);
                File.AppendAllText(log, "Retake installer exit: " + retakeExit + "\r\n");
                if (retakeExit != 0 && retakeExit != 3010) throw new InvalidOperationException("Retake installation failed (" + retakeExit + "). Check your internet connection if Windows needs WebView2, then try again.");
                // |= keeps a restart request from the runtime step when the payload itself exits
                // with 0.
                restart |= retakeExit == 3010;
                Stage(2, "Checking the installed files...");
                foreach (var file in new[] { "retake.exe", @"runtime\obs\bin\64bit\retake-engine.exe", @"runtime\obs\bin\64bit\obs.dll", @"runtime\obs\bin\64bit\obs-ffmpeg-mux.exe", 
                        @"runtime\obs\core\win-capture\win-capture.dll", @"runtime\obs\core\win-capture\data\graphics-hook64.dll", 
                        @"runtime\obs\core\win-wasapi\win-wasapi.dll", @"runtime\obs\core\obs-ffmpeg\obs-ffmpeg.dll", 
                        @"runtime\ffmpeg\bin\ffmpeg.exe", @"runtime\ffmpeg\bin\ffprobe.exe", @"runtime\mpv\libmpv-2.dll" })
                    if (!File.Exists(System.IO.Path.Combine(installDir, file))) throw new IOException("An installed file is missing: " + file + ". Run setup again.");
                // Checked only after the payload has run, because the payload installs WebView2
                // when it is missing.
                if (!WebViewInstalled()) throw new InvalidOperationException("Windows WebView2 did not finish installing. Connect to the internet and run setup again.");
                File.AppendAllText(log, "Setup completed\r\n");
            }

            complete = true;
            for (var i = 0; i < 3; i++)
            {
                var text = Find<TextBlock>("Step" + i);
                // TrimStart drops the existing "•" or "✓" marker and padding, so each label ends
                // up with exactly one check mark.
                text.Text = "✓  " + text.Text.TrimStart(' ', '•', '✓');
                text.Foreground = Color("fg-2");
            }
            progress.IsIndeterminate = false;
            progress.Value = 100;
            Find<TextBlock>("Heading").Text = restart ? "One restart to go." : "Retake is installed.";
            Find<TextBlock>("Description").Text = restart ? "Restart Windows before opening Retake." : "You're ready for your next good play.";
            Find<TextBlock>("Status").Text = preview ? "Preview complete. Nothing was installed." : restart ? "Save your work and restart when you're ready. Setup will not restart your PC." : "Capture, playback and export are ready.";
            Find<TextBlock>("Footnote").Text = preview ? "Preview only. No changes to this PC." : "Installed for your Windows account.";
            // "Open Retake" appears only when the click handler will actually launch the app.
            Find<Button>("Action").Content = preview || restart ? "Close" : "Open Retake";
            Reveal();
        }
        catch (Exception ex)
        {
            progress.IsIndeterminate = false;
            progress.Value = 0;
            Find<TextBlock>("Heading").Text = "Setup needs another try.";
            Find<TextBlock>("Description").Text = "Retake hasn't finished installing.";
            Find<StackPanel>("Steps").Visibility = Visibility.Collapsed;
            Find<TextBlock>("Status").Text = ex.Message;
            Find<Button>("Action").Content = "Try again";
            Find<TextBlock>("Footnote").Text = "You can close setup and try later.";
            // A failed log write is ignored, so the shown message is not replaced; this covers the
            // case where the install folder could not be created.
            try { File.AppendAllText(log, ex + "\r\n"); } catch { }
            Reveal();
        }
        finally
        {
            busy = false;
            Find<Button>("Action").IsEnabled = true;
            Find<Button>("Close").IsEnabled = true;
            // Deletion failures are ignored, and work is reset to null so the next attempt creates
            // a new folder.
            if (work != null) { try { Directory.Delete(work, true); } catch { } work = null; }
        }
    }

    /// <summary>
    /// Both paths sit under the per-user local application data folder, and the log lives inside
    /// the install folder.
    /// </summary>
    private static readonly string installDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Retake");
    private static readonly string log = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Retake", "setup.log");
}
