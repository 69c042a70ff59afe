/*
 * Runs a game-client launcher that picks its mode from the command line. With "--self-update" it
 * installs a verified, downloaded launcher over the old one. With "--render" it saves a PNG
 * preview of the window. With "--audit" it runs a headless check-and-update and writes a JSON
 * summary. Otherwise it opens a single-instance WPF window. That window drives UpdateEngine
 * through Run, which either hands off to a new launcher through request.json or updates the
 * client. The flags busy, ready, paused, closeAfter and closing coordinate buttons, the timer and
 * window closing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Dalviren
{
    /// <summary>
    /// Settings serialized as JSON to SettingsPath; only the chosen client folder is kept.
    /// </summary>
    public sealed class Preferences
    {
        public string folder;
    }

    /// <summary>
    /// Written by Run to request.json beside the downloaded launcher and read back by
    /// ApplySelfUpdate: parent is the old launcher's process id, target its executable path, root
    /// the client folder, and envelope the signed release text that UpdateEngine.Verify checks.
    /// </summary>
    public sealed class SelfUpdateRequest
    {
        public int parent;
        public string target;
        public string root;
        public string envelope;
    }

    public static class Program
    {
        public static string Executable { get { return Assembly.GetExecutingAssembly().Location; } }
        /// <summary>
        /// Per-user settings file under local application data; its directory also receives
        /// last-error.txt when Main fails.
        /// </summary>
        public static string SettingsPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Dalviren",
                    "launcher.json");
            }
        }

        /// <summary>
        /// Wraps a path for a command line. A path containing a quote is rejected because it could
        /// not be quoted. Trailing backslashes are trimmed because a backslash before the closing
        /// quote would escape it, so C:\Temp\ becomes "C:\Temp".
        /// </summary>
        public static string Quote(string path)
        {
            if (path.Contains('"')) throw new ArgumentException();
            return "\"" + path.TrimEnd('\\') + "\"";
        }

        /// <summary>
        /// WPF and the WinForms folder dialog both need a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Modes match only on exact argument counts; any other argument list falls through
                // to the interactive window.
                if (args.Length == 2 && args[0] == "--self-update")
                {
                    ApplySelfUpdate(args[1]);
                    return 0;
                }
                // The Application instance is created only so WPF resources and the dispatcher
                // exist. The window is built with rendering set, so Loaded and Run do nothing, and
                // it is never shown.
                if (args.Length == 2 && args[0] == "--render")
                {
                    new Application();
                    LauncherWindow w = new LauncherWindow(true);
                    w.Render(args[1]);
                    return 0;
                }
                // args[1] is the client folder and args[2] the output file. The check and a
                // non-repair update run synchronously, then the version and file count are written
                // atomically as JSON.
                if (args.Length == 3 && args[0] == "--audit")
                {
                    using (UpdateEngine engine = new UpdateEngine(args[1]))
                    {
                        engine.CheckAsync(CancellationToken.None).GetAwaiter().GetResult();
                        bool changed = engine.UpdateAsync(false, CancellationToken.None).GetAwaiter().GetResult();
                        UpdateEngine.Atomic(args[2], UpdateEngine.Json.Serialize(new
                        {
                            ok = true,
                            changed,
                            version = engine.Current.version,
                            files = engine.Current.files.Count
                        }));
                    }
                    return 0;
                }
                // The mutex name is session-local, so only one interactive launcher runs per user
                // session. The mutex stays owned until app.Run returns and it is disposed.
                bool first;
                using (Mutex mutex = new Mutex(true, @"Local\MelleBex", out first))
                {
                    if (!first)
                    {
                        MessageBox.Show("El launcher ya está abierto.", "Dalviren");
                        return 0;
                    }
                    Application app = new Application();
                    app.Run(new LauncherWindow(false));
                }
                return 0;
            }
            catch (Exception ex)
            {
                // The exception is logged with a UTC timestamp. A failure while logging is
                // swallowed so the original error is still reported. Headless modes, which always
                // have arguments, only return exit code 1 without a message box.
                try
                {
                    UpdateEngine.Atomic(Path.Combine(Path.GetDirectoryName(SettingsPath), "last-error.txt"), DateTime.UtcNow.ToString("O") + "\n" + ex);
                }
                catch { }
                if (args.Length != 0) return 1;
                MessageBox.Show(
                    ex.Message,
                    "MelleBex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return 1;
            }
        }

        /// <summary>
        /// Runs inside the newly downloaded launcher. It verifies the request and its signed
        /// release, waits for the old launcher to exit, and then copies itself over the target and
        /// restarts it. Any failed check throws before a file is touched.
        /// </summary>
        private static void ApplySelfUpdate(string requestPath)
        {
            UpdateEngine.CheckParents(requestPath);
            SelfUpdateRequest request = UpdateEngine.Json.Deserialize<SelfUpdateRequest>(File.ReadAllText(requestPath));
            Release release = UpdateEngine.Verify(request.envelope);
            string target = Path.GetFullPath(request.target);
            UpdateEngine.CheckParents(target);
            // This process is the freshly downloaded launcher, so it checks its own size and
            // SHA-256 against the signed release before copying itself anywhere. The target must
            // be named MelleBex.exe or a browser-style copy such as "MelleBex (2).exe", and must
            // not be this file.
            if (!Regex.IsMatch(Path.GetFileName(target), @"^MelleBex(?: \([0-9]+\))?\.exe$", RegexOptions.IgnoreCase) ||
                target.Equals(Executable, StringComparison.OrdinalIgnoreCase) ||
                new FileInfo(Executable).Length != release.launcher.size ||
                UpdateEngine.HashFile(Executable) != release.launcher.sha256)
                throw new IOException("No se pudo verificar la actualización del launcher.");
            // The process with the given id must be running from the target path, or the update is
            // refused. GetProcessById throws ArgumentException when no process has that id,
            // meaning the old launcher already exited, so that case continues straight to the
            // copy.
            try
            {
                using (Process parent = Process.GetProcessById(request.parent))
                {
                    if (!String.Equals(parent.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Proceso de origen incorrecto.");
                    // Waits at most 60000 ms, one minute, for the old launcher to close its file.
                    if (!parent.WaitForExit(60000))
                        throw new IOException("El launcher anterior sigue abierto. Vuelve a intentarlo.");
                }
            }
            catch (ArgumentException) { }
            // Derived file names sit beside the target, so C:\Games\MelleBex.exe gives
            // MelleBex.exe.new and MelleBex.exe.previous. Both paths go through the same parent
            // checks as the target.
            string temp = target + ".new";
            string backup = target + ".previous";
            UpdateEngine.CheckParents(temp);
            UpdateEngine.CheckParents(backup);
            File.Copy(Executable, temp, true);
            // File.Replace swaps the new copy in and keeps the old executable as the .previous
            // backup. When no target exists, the copy is simply moved into place.
            if (File.Exists(target)) File.Replace(temp, target, backup);
            else File.Move(temp, target);
            // The installed launcher is started from its own folder, so it resolves the client
            // folder the same way the old one did.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(target) });
        }
    }

    /// <summary>
    /// A borderless window whose whole UI is a Grid loaded from an embedded XAML resource. Every
    /// control is reached by name through Find, and all state changes run on the UI thread.
    /// </summary>
    public sealed class LauncherWindow : Window
    {
        private readonly Grid ui;
        private string folder;
        /// <summary>
        /// Replaced and disposed at the start of each Run; it stays null until the first run.
        /// </summary>
        private UpdateEngine engine;
        /// <summary>
        /// Non-null only while Run is active; Pause and OnClosing cancel through it.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// UTC time of the last successful update; Play re-checks when it is older than two
        /// minutes.
        /// </summary>
        private DateTime lastCheck = DateTime.MinValue;
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        private bool busy;
        private bool ready;
        /// <summary>
        /// Set when a run is cancelled; it stops the timer from resuming the download on its own.
        /// </summary>
        private bool paused;
        /// <summary>
        /// Requests a close once the current run ends, either after a launcher handoff or after the
        /// user tried to close mid-run.
        /// </summary>
        private bool closeAfter;
        private bool closing;
        private bool rendering;

        /// <summary>
        /// FindName returns null for an unknown name, which then fails in the caller. A control of
        /// a different type throws InvalidCastException here.
        /// </summary>
        private T Find<T>(string name) where T : FrameworkElement { return (T)ui.FindName(name); }

        private void Text(string name, string text)
        {
            Find<TextBlock>(name).Text = text;
        }

        private void Click(string name, RoutedEventHandler action)
        {
            Find<Button>(name).Click += action;
        }

        /// <summary>
        /// OnLoad decodes the whole image during EndInit, so the stream can be disposed on return.
        /// Freeze makes the bitmap immutable and usable from any thread.
        /// </summary>
        private static BitmapImage Picture(string name)
        {
            using (MemoryStream s = new MemoryStream(UpdateEngine.Resource(name)))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = s;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// preview is true only in --render mode. The grid keeps a fixed 1180×760 design size
        /// inside a Viewbox, so resizing the window scales the whole UI uniformly.
        /// </summary>
        public LauncherWindow(bool preview)
        {
            rendering = preview;
            Title = "Dalviren · Launcher";
            Width = 1180; Height = 760; MinWidth = 960; MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanMinimize;
            Background = new SolidColorBrush(Color.FromRgb(8, 12, 16));
            using (MemoryStream s = new MemoryStream(UpdateEngine.Resource("Launcher.xaml")))
                ui = (Grid)XamlReader.Load(s);
            Viewbox scale = new Viewbox { Stretch = Stretch.Uniform, Child = ui };
            ui.Width = 1180; ui.Height = 760;
            Content = scale;
            Find<Image>("Logo").Source = Picture("logo.png");
            Find<Image>("Hero").Source = Picture("hero.jpg");
            Icon = Picture("icon.png");
            Text("FooterVersion", "LAUNCHER " + UpdateEngine.LauncherVersion);
            folder = ResolveFolder();
            SetFolderLabels();
            // Dragging starts only when the press lands on text or a panel, so buttons inside the
            // bar keep their clicks. DragMove throws if the button is no longer pressed, and that
            // exception is ignored.
            Find<Border>("DragBar").MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                if (e.OriginalSource is TextBlock || e.OriginalSource is Grid || e.OriginalSource is Border)
                {
                    try { DragMove(); } catch { }
                }
            };
            Click("CloseButton", delegate { Close(); });
            Click("MinButton", delegate { WindowState = WindowState.Minimized; });
            Click("SettingsButton", delegate { ShowOverlay(false); });
            Click("NewsButton", delegate { ShowOverlay(true); });
            Click("HomeButton", delegate { HideOverlay(); });
            Click("OverlayClose", delegate { HideOverlay(); });
            Click("AccountButton", delegate { Open("https://realm-portal.example/cuenta"); });
            Click("DiscordButton", delegate { Open("https://discord.gg/INVITE_CODE"); });
            Click("StoreButton", delegate { Open("https://realm-portal.example/donacion"); });
            Click("WebButton", delegate { Open("https://realm-portal.example/"); });
            Click("ChooseFolderButton", async delegate { await ChooseFolder(); });
            Click("RepairButton", async delegate { HideOverlay(); await Run(true, true); });
            Click("CheckButton", async delegate { HideOverlay(); await Run(false, true); });
            // Cancelling makes Run's OperationCanceledException handler mark the download paused.
            // The button is disabled so repeated presses do nothing until the run ends.
            Click("PauseButton", delegate
            {
                if (cancellation != null)
                {
                    Text("StatusTitle", "Pausando con seguridad…");
                    cancellation.Cancel();
                    Find<Button>("PauseButton").IsEnabled = false;
                }
            });
            // When not ready, the first press only installs or updates, and the user must press
            // again to play. When ready but last checked, for example, three minutes ago (more
            // than two), it re-runs first and launches only if that run left the client ready.
            Click("PlayButton", async delegate
            {
                if (busy) return;
                if (!ready) { await Run(false, true); return; }
                if ((DateTime.UtcNow - lastCheck).TotalMinutes > 2) await Run(false, true);
                if (ready) LaunchGame();
            });
            Closing += OnClosing;
            // Every 60 seconds: refresh realm status, then run a silent check unless a run is
            // active, the user paused the download, or the game holds the client files.
            timer.Tick += async delegate
            {
                await RealmStatus();
                if (!busy && !paused && !UpdateEngine.GameRunning(folder)) await Run(false, false);
            };
            // Preview windows skip start-up work. The window is shrunk to the work area minus a
            // 40-pixel margin, so a 728-pixel-high work area gives a 688-pixel window. Realm
            // status runs concurrently with the first silent run.
            Loaded += async delegate
            {
                if (rendering) return;
                Width = Math.Min(1180, SystemParameters.WorkArea.Width - 40);
                Height = Math.Min(760, SystemParameters.WorkArea.Height - 40);
                timer.Start();
                Task status = RealmStatus();
                await Run(false, false);
                await status;
            };
        }

        /// <summary>
        /// Folder priority: the launcher's own directory if it holds Wow.exe, then the saved
        /// preference as a full path, then a default folder under local application data. An
        /// unreadable or invalid settings file is ignored.
        /// </summary>
        private string ResolveFolder()
        {
            string exe = Path.GetDirectoryName(Program.Executable);
            if (File.Exists(Path.Combine(exe, "Wow.exe"))) return exe;
            try
            {
                Preferences saved = UpdateEngine.Json.Deserialize<Preferences>(File.ReadAllText(Program.SettingsPath));
                if (saved != null && !String.IsNullOrWhiteSpace(saved.folder)) return Path.GetFullPath(saved.folder);
            }
            catch { }
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dalviren",
                "Cliente");
        }

        private void SetFolderLabels()
        {
            Text("FolderLabel", folder);
            Find<TextBlock>("FolderLabel").ToolTip = folder;
            Find<TextBox>("FolderBox").Text = folder;
        }

        /// <summary>
        /// Ignored while a run is active. Constructing and immediately disposing an UpdateEngine
        /// validates the chosen folder; if that throws, the error is shown and the old folder is
        /// kept. A silent run follows, so a folder without the client shows the install prompt
        /// instead of downloading.
        /// </summary>
        private async Task ChooseFolder()
        {
            if (busy) return;
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Selecciona el cliente Dalviren o una carpeta vacía para instalarlo.",
                SelectedPath = Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                ShowNewFolderButton = true
            })
            {
                // The timer is stopped while the dialog is open, so no silent run starts before
                // a new folder is chosen.
                timer.Stop();
                System.Windows.Forms.DialogResult choice = dialog.ShowDialog();
                timer.Start();
                if (choice != System.Windows.Forms.DialogResult.OK) return;
                try
                {
                    using (UpdateEngine test = new UpdateEngine(dialog.SelectedPath)) { }
                    folder = dialog.SelectedPath;
                    SavePreferences();
                    ready = false;
                    SetFolderLabels();
                    HideOverlay();
                    await Run(false, false);
                }
                catch (Exception ex) { ShowError(ex.Message); }
            }
        }

        private void SavePreferences()
        {
            UpdateEngine.Atomic(
                Program.SettingsPath,
                UpdateEngine.Json.Serialize(new Preferences { folder = folder }));
        }

        /// <summary>
        /// The placeholder news text is set only before any release was fetched. Otherwise the text
        /// written by the last Run stays.
        /// </summary>
        private void ShowOverlay(bool news)
        {
            Text("OverlayTitle", news ? "Novedades del reino" : "Ajustes del launcher");
            Find<StackPanel>("SettingsContent").Visibility = news ? Visibility.Collapsed : Visibility.Visible;
            Find<ScrollViewer>("NewsContent").Visibility = news ? Visibility.Visible : Visibility.Collapsed;
            Find<Grid>("Overlay").Visibility = Visibility.Visible;
            if (engine == null || engine.Current == null)
            {
                Text("NewsText", "Las novedades aparecerán al conectar con el servidor de actualizaciones.");
            }
        }

        private void HideOverlay() { Find<Grid>("Overlay").Visibility = Visibility.Collapsed; }

        /// <summary>
        /// Disables the action buttons while busy and shows the Pause button only then, so only one
        /// run can be started from the UI.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            foreach (string name in new[] { "ChooseFolderButton", "RepairButton", "CheckButton", "PlayButton" })
                Find<Button>(name).IsEnabled = !value;
            Find<Button>("PauseButton").Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            Find<Button>("PauseButton").IsEnabled = value;
            Find<TextBlock>("PlayHint").Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// repair forces a repair pass in UpdateEngine. install false makes a folder without
        /// Wow.exe stop at an install prompt, as silent timer and load runs do. When the game is
        /// running it returns before SetBusy, so no state flag changes.
        /// </summary>
        private async Task Run(bool repair, bool install)
        {
            if (busy || closing || rendering) return;
            if (UpdateEngine.GameRunning(folder))
            {
                Text("StatusTitle", "Estás en Azeroth");
                Text("StatusDetail", "Cierra el juego para comprobar o instalar actualizaciones.");
                Find<Button>("PlayButton").Content = "JUEGO ABIERTO";
                return;
            }
            SetBusy(true);
            ready = false;
            paused = false;
            cancellation = new CancellationTokenSource();
            Find<Button>("PlayButton").Content = "COMPROBANDO";
            Text("StatusTitle", "Buscando actualizaciones");
            Text("StatusDetail", "Conectando con Dalviren…");
            try
            {
                if (engine != null) engine.Dispose();
                engine = new UpdateEngine(folder);
                // Progress may be reported from the thread-pool thread that runs UpdateAsync, so
                // each report is posted to the UI dispatcher.
                engine.Progress = delegate(UpdateProgress p)
                {
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        Text("StatusTitle", p.title);
                        Text("StatusDetail", p.detail);
                        Find<TextBlock>("StatusDetail").ToolTip = p.detail;
                        Find<ProgressBar>("ProgressBar").Value = p.fraction * 100;
                    }));
                };
                Release release = await engine.CheckAsync(cancellation.Token);
                Text("VersionBadge", "CLIENTE COMPLETO  ·  v" + release.version);
                Text("NewsText", "VERSIÓN " + release.version + "\n\n" +
                    String.Join("\n\n", release.notes.Select(n => "◆  " + n)));
                Text("SizeLabel", "Cliente completo · " + UpdateEngine.FormatBytes(release.totalBytes));

                // A launcher update takes priority over the client. The new executable is
                // downloaded off the UI thread, given a request file, and started with
                // --self-update. closeAfter makes the finally block close this window, letting the
                // new process's wait for this process end.
                if (engine.LauncherUpdateNeeded(Program.Executable))
                {
                    Text("StatusTitle", "Actualizando el launcher");
                    string updated = await Task.Run(() => engine.DownloadLauncher(cancellation.Token));
                    SavePreferences();
                    string requestPath = Path.Combine(Path.GetDirectoryName(updated), "request.json");
                    UpdateEngine.Atomic(requestPath, UpdateEngine.Json.Serialize(new SelfUpdateRequest
                    {
                        parent = Process.GetCurrentProcess().Id,
                        target = Program.Executable,
                        root = folder,
                        envelope = engine.SignedEnvelope
                    }));
                    Process.Start(new ProcessStartInfo(updated,
                        "--self-update " + Program.Quote(requestPath))
                    { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(updated), CreateNoWindow = true });
                    closeAfter = true;
                    return;
                }

                if (!File.Exists(Path.Combine(folder, "Wow.exe")) && !install)
                {
                    Text("StatusTitle", "Todo Azeroth en un solo lugar");
                    Text("StatusDetail", "Descarga el cliente completo. Puedes pausar y continuar cuando quieras.");
                    Find<Button>("PlayButton").Content = "INSTALAR";
                    return;
                }
                SavePreferences();
                Find<Button>("PlayButton").Content = "ACTUALIZANDO";
                // The update runs on the thread pool. ready and lastCheck change only after it
                // completes without throwing.
                await Task.Run(() => engine.UpdateAsync(repair, cancellation.Token));
                ready = true;
                lastCheck = DateTime.UtcNow;
                Find<Button>("PlayButton").Content = "JUGAR";
                Text("StatusTitle", "Todo listo para jugar");
                Text("StatusDetail", "Cliente " + release.version + " · Tu aventura continúa");
                Find<ProgressBar>("ProgressBar").Value = 100;
            }
            catch (OperationCanceledException)
            {
                // The pause state leaves ready false, so the next Play press (REANUDAR) calls Run
                // again and resumes.
                paused = true;
                Text("StatusTitle", "Descarga en pausa");
                Text("StatusDetail", "El progreso descargado se conserva. Pulsa Reanudar para continuar.");
                Find<Button>("PlayButton").Content = "REANUDAR";
            }
            catch (Exception ex) { ShowError(ex.Message); }
            finally
            {
                // Runs on every exit path, including the early returns. When a close was
                // requested, closing lets OnClosing accept the second Close call.
                SetBusy(false);
                cancellation.Dispose(); cancellation = null;
                if (closeAfter) { closing = true; Close(); }
            }
        }

        private void ShowError(string message)
        {
            ready = false;
            Text("StatusTitle", "Necesitamos revisar algo");
            Text("StatusDetail", message);
            Find<TextBlock>("StatusDetail").ToolTip = message;
            Find<Button>("PlayButton").Content = "REINTENTAR";
        }

        /// <summary>
        /// Refuses to start while .dalviren\transaction.json exists, since its presence blocks
        /// launch with a prompt to repair files. The executable path goes through the same parent
        /// checks as update files.
        /// </summary>
        private void LaunchGame()
        {
            try
            {
                if (UpdateEngine.GameRunning(folder))
                {
                    Text("StatusTitle", "El juego ya está abierto");
                    return;
                }
                if (File.Exists(Path.Combine(folder, ".dalviren", "transaction.json")))
                    throw new IOException("Hay una actualización pendiente. Pulsa Reparar archivos.");
                string exe = Path.Combine(folder, "Wow.exe");
                UpdateEngine.CheckParents(exe);
                Process.Start(new ProcessStartInfo(exe)
                {
                    WorkingDirectory = folder,
                    UseShellExecute = true
                });
                Text("StatusTitle", "Entrando en Azeroth…");
                WindowState = WindowState.Minimized;
            }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        /// <summary>
        /// Uses an 8-second timeout. The realm counts as online only when "world" deserializes to
        /// boolean true, so a string "true" or a missing key shows it as unavailable. Any network
        /// or parse failure shows the status as unknown.
        /// </summary>
        private async Task RealmStatus()
        {
            try
            {
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                {
                    string json = await http.GetStringAsync("https://api.realm-portal.example/api/status");
                    var values = UpdateEngine.Json.Deserialize<Dictionary<string, object>>(json);
                    bool online = values.ContainsKey("world") && Equals(values["world"], true);
                    Text("RealmStatus", online ? "Reino en línea" : "Reino no disponible");
                    Find<System.Windows.Shapes.Ellipse>("RealmDot").Fill = new SolidColorBrush(online
                        ? Color.FromRgb(113, 187, 125)
                        : Color.FromRgb(192, 141, 86));
                }
            }
            catch
            {
                Text("RealmStatus", "Estado no disponible");
            }
        }

        /// <summary>
        /// Launch failures of the shell handler are ignored, so a broken link never affects the
        /// launcher.
        /// </summary>
        private static void Open(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Closing during a run is deferred: the close is cancelled, the run is cancelled, and
        /// Run's finally calls Close again with closing set. Only the final close stops the timer
        /// and disposes the engine.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            if (busy && !closing)
            {
                args.Cancel = true;
                closeAfter = true;
                if (cancellation != null) cancellation.Cancel();
                Text("StatusTitle", "Guardando el progreso…");
                return;
            }
            timer.Stop();
            if (engine != null) engine.Dispose();
        }

        /// <summary>
        /// Fills fixed sample values, lays the grid out at its 1180×760 design size, and saves it
        /// as a 96-DPI PNG. File.Create overwrites any existing file at path.
        /// </summary>
        public void Render(string path)
        {
            Text("RealmStatus", "Reino en línea");
            Find<System.Windows.Shapes.Ellipse>("RealmDot").Fill = new SolidColorBrush(Color.FromRgb(113, 187, 125));
            Text("StatusTitle", "Todo listo para jugar");
            Text("StatusDetail", "Cliente 24.1 · Tu aventura continúa");
            Text("FolderLabel", "D:\\Dalviren WoW");
            Find<Button>("PlayButton").Content = "JUGAR";
            Find<Button>("PlayButton").IsEnabled = true;
            Find<ProgressBar>("ProgressBar").Value = 100;
            ui.Measure(new Size(1180, 760));
            ui.Arrange(new Rect(0, 0, 1180, 760));
            ui.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap(1180, 760, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(ui);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(path))
                encoder.Save(stream);
        }
    }
}
