using System.IO;
using System.Windows;
using MelnoVel.App.ViewModels;
using MelnoVel.Core.Data;
using MelnoVel.Core.Engine;
using MelnoVel.Core.Infrastructure;
using MelnoVel.Core.Strategy;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Permissions;

namespace MelnoVel.App;

public partial class App : Application
{
    /// <summary>True when launched from the packaged (Microsoft Store) install.</summary>
    public static bool IsStoreInstall { get; } = DetectPackage();

    private static bool DetectPackage()
    {
        // Unpackaged runs have no package identity and Package.Current throws there, so any
        // exception counts as not a Store install.
        try { return global::Windows.ApplicationModel.Package.Current?.Id != null; }
        catch (Exception) { return false; }
    }

    public static AppServices Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Subscribed before anything else so failures during the rest of startup reach the logger
        // and the warning box.
        DispatcherUnhandledException += OnUnhandled;

        // The self-test needs an output path in Args[1]; it runs before Services exists, writes
        // either the result or the exception text to that file, then exits without opening a
        // window.
        if (e.Args.Length >= 2 && e.Args[0] == "--voice-selftest")
        {
            string result;
            try
            {
                result = await VoiceSelfTest.RunAsync(Path.Combine(AppPaths.DataDirectory, "models"));
            }
            catch (Exception ex)
            {
                result = "ERREUR : " + ex;
            }
            File.WriteAllText(e.Args[1], result);
            Shutdown();
            return;
        }

        try
        {
            Services = AppServices.Create();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impossible d'initialiser MelnoVel AI :\n\n" + ex.Message,
                            "MelnoVel AI", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 tells a launcher that initialisation failed; no window has been created
            // yet.
            Shutdown(1);
            return;
        }

        var window = new MainWindow();
        MainWindow = window;

        // Screenshot mode: build the UI off-screen, fill it with demo data, then capture.
        bool screenshots = e.Args.Length >= 3 && e.Args[0] == "--screenshots";
        if (screenshots)
        {
            ScreenshotTour.Prepare(window);
        }

        // Shown before the server and account awaits below, so the window is visible while they
        // finish.
        window.Show();

        // Resolve the server to bind: the override env var wins, else the client's saved choice.
        var serverUrl = Environment.GetEnvironmentVariable("MELNOVEL_SERVER_URL");
        // An empty variable counts as unset.
        string url = serverUrl is { Length: > 0 } ? serverUrl : Services.Settings.ServerUrl;

        // Start the bundled analysis server.
        await Services.Server.EnsureRunningAsync(url);

        // Account: load stored sign-in, validate it with the server, then prompt if needed.
        await Services.Account.StartAsync();

        // Not awaited, so startup goes on while the update check runs.
        if (!screenshots && !IsStoreInstall)
        {
            ((MainViewModel)window.DataContext).CheckForUpdateAsync(url);
        }

        if (!screenshots)
        {
            // The header may be showing Guest while the session was still restoring — refresh
            // it, and pick up a score earned on another device.
            CloudSyncRunner.Updated += () => ((MainViewModel)window.DataContext).Current.OnShown();
            await CloudSyncRunner.RunAsync(Services);
            Services.Account.Changed += () =>
            {
                // Re-syncs only when the signed-in account differs from the one recorded by the
                // last sync.
                if (Services.Account.IsSignedIn && Services.Account.Account?.Id.ToString() != Services.Settings.SyncAccount)
                {
                    // Posted to the dispatcher so the sync starts on the UI thread whatever thread
                    // raised Changed.
                    Dispatcher.BeginInvoke(() => CloudSyncRunner.RunAsync(Services), System.Array.Empty<object>());
                }
            };
            ProgressSync.PushAsync(Services);
        }

        if (screenshots)
        {
            await ScreenshotTour.RunAsync(window, e.Args[1], e.Args[2]);
            // Screenshot runs stop here, before background modules start.
            return;
        }
        await Services.StartBackgroundModulesAsync();
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Services?.Log.Error("ui", "Exception non gérée", e.Exception);
        MessageBox.Show(e.Exception.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the app running after a UI-thread failure.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Upload the last local changes before closing (bounded wait).
        if (Services != null)
        {
            // This blocks the UI thread for at most 6 s. Running the sync on the pool keeps its
            // continuations off the blocked dispatcher. Closing goes on even if the upload has not
            // finished.
            try { Task.Run(() => CloudSyncRunner.RunAsync(Services)).Wait(TimeSpan.FromSeconds(6)); }
            catch (Exception) { /* shutting down */ }
        }
        if (Services != null)
        {
            Task.Run(() => Services.DisposeAsync().AsTask()).Wait();
        }
        base.OnExit(e);
    }
}
