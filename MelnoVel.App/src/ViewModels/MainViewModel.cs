/*
 * Builds the application shell from a fixed list of page view models and tracks the current page.
 * Pages navigate to each other through the static PageViewModel.NavigateTo delegate, which is set
 * here. A 700 ms dispatcher timer forwards ticks to the current page only. At startup the caller
 * can check a server for a newer version, which shows a banner whose command opens the download
 * link.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MelnoVel.App.ViewModels;

/// <summary>Coquille de l'application : navigation et pied de page ; chaque page est son propre ViewModel.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly DispatcherTimer _timer;

    static AppServices S => App.Services;

    public ObservableCollection<PageViewModel> Pages { get; }
    [ObservableProperty] private PageViewModel _current;

    public MainViewModel()
    {
        // Live is an initialized auto-property, so it already holds its instance when this list is
        // built.
        Pages =
        [
            new DashboardViewModel(),
            new ExercisesViewModel(),
            new PlanViewModel(),
            new RangesViewModel(),
            new MentalViewModel(),
            new HandsViewModel(),
            new CoachViewModel(),
            new DictionaryViewModel(),
            new TrainerViewModel(),
            Live,
            new HistoryViewModel(),
            new LeagueViewModel(),
            new LabViewModel(),
            new SettingsViewModel(),
        ];
        // Assigning the field bypasses OnCurrentChanged, so selection and OnShown are done by hand
        // on the next lines.
        _current = Pages[0];
        Pages[0].IsSelected = true;
        Pages[0].OnShown();
        PageViewModel.NavigateTo = (type, arg) =>
        {
            // AccountViewModel has no entry in Pages. Requests for it open the settings page with
            // the "account" argument. First throws for any other type absent from the list.
            if (type == typeof(AccountViewModel)) { type = typeof(SettingsViewModel); arg = "account"; }
            PageViewModel page = Pages.First(p => p.GetType() == type);
            // Setting Current runs OnCurrentChanged, so the page is selected and shown before it
            // receives the argument.
            Current = page;
            page.OnNavigatedWith(arg);
        };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _timer.Tick += (_, _) =>
        {
            // DispatcherTimer ticks on the UI thread, so pages can update bound collections
            // directly.
            Current.OnTick();
            Footer = "MelnoVel AI — entraînement et analyse hors session";
        };
        _timer.Start();
    }

    /// <summary>Compte de joueur et synchronisation ; les pages accèdent à cette instance via <see cref="PageViewModel.S"/>.</summary>
    public AccountSession Session => S.Account;

    /// <summary>Numéro de version affiché sous le menu.</summary>
    public string VersionText => $"v{AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build} · Texas Hold'em";

    /// <summary>
    /// Falls back to 1.0.0 when the assembly carries no version.
    /// </summary>
    public static Version AppVersion { get; } = typeof(MainViewModel).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>Bandeau de mise à jour proposé au démarrage quand une version plus récente est déclarée.</summary>
    [ObservableProperty] private bool _updateAvailable;
    private string? _updateUrl;

    /// <summary>Interroge le serveur (point public, aucun secret) et propose la mise à jour si une version est déclarée.</summary>
    public async Task CheckForUpdateAsync(string serverUrl)
    {
        // Relative or loopback server addresses skip the check entirely.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out Uri? baseUri) || baseUri.IsLoopback) return;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            UpdateInfo? info = await http.GetFromJsonAsync<UpdateInfo>(new Uri(baseUri, "/download/version.json"));
            // Only a strictly newer version continues. For example, a declared 1.2.0 against an
            // app at 1.2.0 stops here.
            if (info is null || !Version.TryParse(info.Version, out Version? v) || v <= AppVersion) return;
            // Only http or https links are kept for the shell launch in InstallUpdate.
            if (!Uri.TryCreate(info.Url, UriKind.Absolute, out Uri? downloadUri)
                || (downloadUri.Scheme != Uri.UriSchemeHttps && downloadUri.Scheme != Uri.UriSchemeHttp)) return;
            _updateUrl = downloadUri.AbsoluteUri; UpdateText = $"La version {info.Version} de MelnoVel AI est disponible." + (string.IsNullOrWhiteSpace(info.Notes) ? "" : $" {info.Notes}");
            UpdateAvailable = true;
        }
        catch (Exception ex) { S.Log.Info("update", $"Vérification des mises à jour impossible : {ex.Message}"); }
    }

    [RelayCommand]
    private void InstallUpdate()
    {
        if (_updateUrl is null) return;
        // UseShellExecute hands the URL to the system's default handler instead of starting it as
        // an executable.
        Process.Start(new ProcessStartInfo(_updateUrl) { UseShellExecute = true });
        UpdateAvailable = false;
    }

    [RelayCommand]
    private void DismissUpdate() => UpdateAvailable = false;
    private sealed record UpdateInfo(string Version, string Url, string Notes);

    public AuthViewModel Auth { get; } = new();

    [RelayCommand]
    private void Navigate(PageViewModel page) => Current = page;

    [RelayCommand] private void OpenAccount() => PageViewModel.NavigateTo?.Invoke(typeof(AccountViewModel), null);

    [ObservableProperty] private string _footer = "";
    [ObservableProperty] private string _updateText = "";

    public LiveViewModel Live { get; } = new();

    partial void OnCurrentChanged(PageViewModel value)
    {
        // Exactly one page is flagged as selected: the one just made current.
        foreach (PageViewModel page in Pages) page.IsSelected = page == value;
        value.OnShown();
    }
}
