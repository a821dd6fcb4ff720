/*
 * Backs the settings and profile page. OnShown copies the stored settings, the learning profile,
 * coach memory, platforms, models and database info into observable properties, and each save
 * command writes the edited values back and then reloads them. Selecting a platform rebuilds a
 * permission grid from stored rows. Models are hashed with SHA-256 when registered and hashed
 * again when verified. Backup, restore and bulk deletions ask for a file or a confirmation first,
 * and every command reports its outcome through the single Message property. ShowAccount switches
 * between the settings and the account subpage, and OnTick reaches the diagnostic view only while
 * that view is open.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Data;
using MelnoVel.Core.Permissions;
using MelnoVel.Core.Strategy;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows;
using MelnoVel.Core.Infrastructure;
using Microsoft.Win32;

namespace MelnoVel.App.ViewModels;

/// <summary>Paramètres : automatisation par salle, import des modèles vérifiés par empreinte, sauvegarde et confidentialité.</summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    public override string Title => "Profil";

    public ObservableCollection<PlatformRow> Platforms { get; } = new();

    /// <summary>
    /// Changing the selection runs OnSelectedPlatformChanged, which rebuilds Permissions for the
    /// new platform or leaves the list empty when the selection is null.
    /// </summary>
    [ObservableProperty] private PlatformRow? _selectedPlatform;
    /// <summary>
    /// Copied from the selected row when the selection changes, and written back only by
    /// SavePermissions.
    /// </summary>
    [ObservableProperty] private bool _platformEnabled;
    public ObservableCollection<PermissionEdit> Permissions { get; } = new();
    [ObservableProperty] private string _newPlatformName = "";

    [ObservableProperty] private int _maxTables;
    [ObservableProperty] private double _captureFps;
    [ObservableProperty] private int _captureDownscale;
    [ObservableProperty] private double _confidenceThreshold;
    [ObservableProperty] private double _nameConfidenceThreshold;
    [ObservableProperty] private int _minSample;
    /// <summary>
    /// A blank or whitespace value is stored as null by SaveGeneral.
    /// </summary>
    [ObservableProperty] private string? _pythonExecutable;
    [ObservableProperty] private string _layout = "";
    [ObservableProperty] private bool _startPython;

    public ObservableCollection<ModelVersionRow> Models { get; } = new();
    [ObservableProperty] private string _storageInfo = "";

    /// <summary>
    /// One shared status line: each command overwrites it, so only the latest outcome is shown.
    /// </summary>
    [ObservableProperty] private string? _message;

    // ── Profil d'apprentissage et mémoire du coach
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string? _objective;
    [ObservableProperty] private bool _prefCash;
    [ObservableProperty] private bool _prefMtt;
    [ObservableProperty] private bool _prefSng;
    [ObservableProperty] private int _dailyMinutes;
    /// <summary>
    /// Holds a key from ExplanationLevels; the default "auto" matches the first entry.
    /// </summary>
    [ObservableProperty] private string _explanationLevel = "auto";
    [ObservableProperty] private bool _hasMemory;
    /// <summary>
    /// Each key is the value stored in the profile, and each value is the label shown for it.
    /// </summary>
    public KeyValuePair<string, string>[] ExplanationLevels { get; } =
    [
        new("auto", "Automatique (selon mon niveau)"),
        new("beginner", "Débutant : simple et concret"),
        new("intermediate", "Intermédiaire : ranges et cotes"),
        new("advanced", "Avancé : EV, fréquences, sources"),
    ];
    public ObservableCollection<CoachMemoryEntry> Memory { get; } = new();

    // Replie les réglages peu utilisés pour une interface plus sobre.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AdvancedLabel))] private bool _advancedOpen;
    public string AdvancedLabel => AdvancedOpen ? "Masquer" : "Afficher";
    [RelayCommand]
    private void ToggleAdvanced() => AdvancedOpen = !AdvancedOpen;
    [ObservableProperty] private bool _diagnosticOpen;
    public LogsViewModel Diagnostic { get; } = new();
    [RelayCommand]
    private void ToggleDiagnostic() => DiagnosticOpen = !DiagnosticOpen;

    public const string AccountTab = "account";

    // Les sous-pages de réglages sont pilotées par les onglets de la page.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowSettings))] private bool _showAccount;
    /// <summary>
    /// Mirrors ShowAccount in reverse: setting ShowSettings to true sets ShowAccount to false. The
    /// NotifyPropertyChangedFor on ShowAccount raises the change for both, so tab bindings stay in
    /// step.
    /// </summary>
    public bool ShowSettings { get => !ShowAccount; set => ShowAccount = !value; }
    public AccountViewModel AccountPage { get; } = new();

    public override void OnNavigatedWith(object? argument)
    {
        // Only the exact string "account" opens the account tab; any other argument, including
        // null, leaves the current tab as it is.
        if (argument as string == AccountTab) ShowAccount = true;
    }

    public override void OnShown()
    {
        // The account page gets its full OnShown only when it is visible; otherwise Refresh is
        // called.
        if (ShowAccount) AccountPage.OnShown(); else AccountPage.Refresh();
        LoadProfile();
        var s = S.Settings;
        MaxTables = s.MaxTables;
        CaptureFps = s.CaptureFps;
        CaptureDownscale = s.CaptureDownscale;
        ConfidenceThreshold = s.ConfidenceThreshold;
        NameConfidenceThreshold = s.NameConfidenceThreshold;
        MinSample = s.MinSampleForStats;
        PythonExecutable = s.PythonExecutable;
        Layout = s.DefaultLayout;
        StartPython = s.StartPythonWorker;
        LoadPlatforms();
        LoadModels();
        RefreshStorage();
    }

    private void RefreshStorage()
    {
        // Converts bytes to megabytes by dividing by 1024 twice, so 5,242,880 bytes shows as "5.0
        // Mo". A missing database file shows 0.
        var size = File.Exists(S.Database.FilePath) ? new FileInfo(S.Database.FilePath).Length / 1024d / 1024d : 0;
        StorageInfo = $"{S.Database.FilePath} — {size:0.0} Mo — schéma v{S.Database.SchemaVersion}";
    }

    private void LoadPlatforms()
    {
        // Remembers the selected id so the same platform is selected again after the reload; if it
        // is gone, the first platform is taken, and an empty list gives null.
        var keep = SelectedPlatform?.Id;
        Platforms.Clear();
        foreach (var platform in S.Repository.ListPlatforms()) Platforms.Add(platform);
        SelectedPlatform = Platforms.FirstOrDefault(p => p.Id == keep) ?? Platforms.FirstOrDefault();
    }

    partial void OnDiagnosticOpenChanged(bool value)
    {
        if (value) Diagnostic.OnShown();
    }

    partial void OnShowAccountChanged(bool value)
    {
        if (value) AccountPage.OnShown();
    }

    public override void OnTick()
    {
        if (DiagnosticOpen) Diagnostic.OnTick();
    }

    private void LoadProfile()
    {
        var profile = S.Academy.GetProfile();
        Username = profile.Username;
        Objective = profile.Objective;
        DailyMinutes = profile.DailyMinutes;
        ExplanationLevel = profile.ExplanationLevel;
        // Each flag is true when that format appears in the stored preferred formats.
        PrefCash = profile.PreferredFormats.Contains(PokerFormat.Cash);
        PrefMtt = profile.PreferredFormats.Contains(PokerFormat.Mtt);
        PrefSng = profile.PreferredFormats.Contains(PokerFormat.SitAndGo);
        Memory.Clear();
        foreach (var entry in S.Academy.GetMemory()) Memory.Add(entry);
        // Recomputed on every load, so deleting the last memory entry clears the flag.
        HasMemory = Memory.Count > 0;
    }

    /// <summary>Enregistre le profil utilisateur ; l'objectif et le temps disponible conditionnent le programme généré.</summary>
    [RelayCommand]
    private void SaveProfile()
    {
        var formats = new List<PokerFormat>();
        if (PrefCash) formats.Add(PokerFormat.Cash);
        if (PrefMtt) formats.Add(PokerFormat.Mtt);
        if (PrefSng) formats.Add(PokerFormat.SitAndGo);
        // At least one format is required; with none ticked, nothing is saved and only the message
        // changes.
        if (formats.Count == 0) { Message = "Choisissez au moins un format."; return; }
        // The with expression starts from the stored profile, so fields this page does not edit
        // keep their values. A blank username becomes "Joueur", others are trimmed, and minutes
        // are clamped to 5–240, so 0 saves as 5 and 300 as 240.
        var profile = S.Academy.GetProfile() with
        {
            Username = string.IsNullOrWhiteSpace(Username) ? "Joueur" : Username.Trim(),
            Objective = Objective,
            PreferredFormats = formats,
            DailyMinutes = Math.Clamp(DailyMinutes, 5, 240),
            ExplanationLevel = ExplanationLevel
        };
        S.Academy.SaveProfile(profile);
        Message = "Profil enregistré. Le programme de demain tiendra compte de vos formats et de votre temps disponible.";
        // Reloading makes the form show the normalised values that were actually saved, such as
        // the trimmed name or clamped minutes.
        LoadProfile();
    }

    /// <summary>Efface progression, tentatives, historique du programme et mémoire du coach. Les profils adverses et les mains importées sont des données distinctes, conservées.</summary>
    [RelayCommand]
    private void ResetProgress()
    {
        // Any answer other than Yes, including closing the box, cancels without erasing anything.
        if (MessageBox.Show("Effacer toute votre progression (niveaux, exercices, programmes, mémoire du coach) ? Cette action est définitive.",
                "Remise à zéro", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        S.Academy.ResetProgress();
        S.Log.Info("academy", "Progression remise à zéro");
        Message = "Progression remise à zéro. Vous pouvez repasser l'évaluation initiale.";
        LoadProfile();
    }

    [RelayCommand]
    private void DeleteMemory(CoachMemoryEntry entry)
    {
        // The command parameter may be null, for example when the binding has no item.
        if (entry is null) return;
        S.Academy.DeleteMemory(entry.Id);
        LoadProfile();
    }

    partial void OnSelectedPlatformChanged(PlatformRow? value)
    {
        // Cleared before the null check, so a deselection leaves an empty grid rather than the
        // previous platform's rows.
        Permissions.Clear();
        if (value is null) return;
        PlatformEnabled = value.Enabled;
        var existing = S.Repository.ListPermissions(value.Id);
        // Builds one row for each context and feature pair, grouped by context. With four features
        // that gives 12 rows, in the order Study, Replay, then Live.
        foreach (var context in new[] { UsageContext.Study, UsageContext.Replay, UsageContext.Live })
            foreach (var feature in Features.All)
            {
                // A pair with no stored row is shown as denied, with no source and no verification
                // date.
                var row = existing.FirstOrDefault(x => x.FeatureCode == feature && x.Context == context);
                Permissions.Add(new PermissionEdit
                {
                    Feature = feature, Context = context,
                    Allowed = row?.Allowed ?? false, SourceUrl = row?.SourceUrl, VerifiedAt = row?.VerifiedAt,
                });
            }
    }

    /// <summary>Ajoute une salle : toutes ses fonctionnalités restent refusées tant que vous ne les avez pas documentées.</summary>
    [RelayCommand]
    private void AddPlatform()
    {
        if (string.IsNullOrWhiteSpace(NewPlatformName)) return;
        try
        {
            // Any exception from the add is shown in Message. NewPlatformName is cleared only
            // after success, so a rejected name stays in the box to be corrected.
            var id = S.Repository.AddPlatform(NewPlatformName);
            NewPlatformName = "";
            LoadPlatforms();
            SelectedPlatform = Platforms.First(p => p.Id == id);
            Message = "Salle ajoutée : toutes ses fonctionnalités sont interdites tant que vous ne les avez pas documentées.";
        }
        catch (Exception ex) { Message = ex.Message; }
    }

    [RelayCommand]
    private void SavePermissions()
    {
        if (SelectedPlatform is null) return;
        // Repère les autorisations « en direct » sans source officielle (le service les refusera lui-même).
        var blocked = Permissions.Where(p => p.Allowed && p.Sensitive && string.IsNullOrWhiteSpace(p.SourceUrl)).ToList();
        S.Repository.SetPlatformEnabled(SelectedPlatform.Id, PlatformEnabled);
        foreach (var permission in Permissions)
            S.Repository.UpsertPermission(SelectedPlatform.Id, permission.Feature, permission.Context,
                permission.Allowed, permission.SourceUrl);
        S.Log.Info("permissions", $"Règles mises à jour pour « {SelectedPlatform.Name} »");
        // The reload reselects the same platform by id, and the permission grid can then be
        // rebuilt from what was just stored.
        LoadPlatforms();
        Message = blocked.Count == 0
            ? "Règles enregistrées."
            : $"Règles enregistrées. {blocked.Count} autorisation(s) en direct sans source resteront bloquées : "
              + string.Join(", ", blocked.Select(m => m.FeatureLabel));
    }

    private void LoadModels()
    {
        Models.Clear();
        foreach (var model in S.Repository.ListModels()) Models.Add(model);
    }

    /// <summary>Ajoute un modèle téléchargé manuellement dans le dossier de l'application puis calcule son empreinte SHA-256.</summary>
    [RelayCommand]
    private void RegisterModel()
    {
        var dialog = new OpenFileDialog { Filter = "Modèles (*.pt;*.onnx;*.pdmodel)|*.pt;*.onnx;*.pdmodel|Tous les fichiers|*.*" };
        if (dialog.ShowDialog() != true) return;
        using var stream = File.OpenRead(dialog.FileName);
        // The hash is taken from the chosen source file before any copy, as lower-case hex with 64
        // characters.
        var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        Directory.CreateDirectory(S.Settings.ModelsDirectory);
        var destination = Path.Combine(S.Settings.ModelsDirectory, Path.GetFileName(dialog.FileName));
        // Full paths are compared without regard to case, so a file already in the models folder
        // is not copied onto itself. Otherwise a file with the same name is overwritten.
        if (!string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            File.Copy(dialog.FileName, destination, true);
        // The model name is the file name without its extension; the version is the current local
        // date written as year.month.day.
        S.Repository.RegisterModel(Path.GetFileNameWithoutExtension(destination),
            System.DateTime.Now.ToString("yyyy.MM.dd"), hash);
        // Only the first 12 hex characters of the hash are logged.
        S.Log.Info("models", $"Modèle enregistré : {destination} (SHA-256 {hash[..12]}…)");
        LoadModels();
        Message = $"Modèle copié dans {S.Settings.ModelsDirectory} et empreinte SHA-256 enregistrée.";
    }

    /// <summary>Vérifie chaque modèle : fichier présent et empreinte identique à celle enregistrée.</summary>
    [RelayCommand]
    private void VerifyModels()
    {
        var results = new List<string>();
        foreach (var m in Models)
        {
            // Matches a file to a model by base name only, taking the first match, so "det.onnx"
            // and "det.pt" both match a model named "det". A missing folder gives null and is
            // reported as absent.
            var path = Directory.Exists(S.Settings.ModelsDirectory)
                ? Directory.EnumerateFiles(S.Settings.ModelsDirectory).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == m.Name)
                : null;
            if (path is null) { results.Add($"{m.Name} : fichier absent"); continue; }
            using var stream = File.OpenRead(path);
            var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            // The exact string comparison works because both hashes are lower-case hex.
            results.Add(m.Name + (hash == m.Hash ? " : intègre" : " : EMPREINTE DIFFÉRENTE"));
        }
        // An empty Models list gives a distinct message instead of an empty string.
        Message = results.Count == 0 ? "Aucun modèle enregistré." : string.Join(" · ", results);
    }

    [RelayCommand]
    private void DeleteModel(ModelVersionRow m)
    {
        if (m is null) return;
        S.Repository.DeleteModel(m.Id);
        LoadModels();
    }

    /// <summary>
    /// The text returned by the integrity check is shown as it comes, after the prefix.
    /// </summary>
    [RelayCommand]
    private void CheckIntegrity() => Message = "Contrôle d'intégrité : " + S.Database.IntegrityCheck();

    /// <summary>Enregistre les paramètres généraux : la fréquence de capture s'applique aux nouvelles tables.</summary>
    [RelayCommand]
    private void SaveGeneral()
    {
        var s = S.Settings;
        s.MaxTables = MaxTables; s.CaptureFps = CaptureFps; s.CaptureDownscale = CaptureDownscale;
        s.ConfidenceThreshold = ConfidenceThreshold; s.NameConfidenceThreshold = NameConfidenceThreshold;
        s.MinSampleForStats = MinSample;
        // A blank path is saved as null rather than as an empty string.
        s.PythonExecutable = string.IsNullOrWhiteSpace(PythonExecutable) ? null : PythonExecutable;
        s.DefaultLayout = Layout; s.StartPythonWorker = StartPython;
        S.SaveSettings();
        // Reloading through OnShown makes every field reflect the settings as saved, and also
        // refreshes the profile, platforms and models.
        OnShown();
        Message = "Paramètres enregistrés. La fréquence de capture s'applique aux nouvelles tables.";
    }

    // ── Sauvegarde, restauration, confidentialité
    [RelayCommand]
    private void Backup(System.Windows.Controls.PasswordBox box)
    {
        try
        {
            // CreateDirectory makes sure the backup folder exists and returns its full path. The
            // suggested name carries the current date and time, down to the minute.
            var dialog = new SaveFileDialog
            {
                Filter = "Sauvegarde MelnoVel (*.pvbak)|*.pvbak",
                InitialDirectory = Directory.CreateDirectory(S.Settings.BackupDirectory).FullName,
                FileName = $"melnovel-{DateTime.Now:yyyyMMdd-HHmm}.pvbak"
            };
            if (dialog.ShowDialog() != true) return;
            // The password comes from the PasswordBox passed as the command parameter. The box is
            // cleared only after success, so after an error the entry stays for a retry.
            new BackupService(S.Database).CreateEncryptedBackup(dialog.FileName, box.Password);
            box.Clear();
            S.Log.Info("backup", $"Sauvegarde chiffrée créée : {dialog.FileName}");
            Message = $"Sauvegarde chiffrée créée : {dialog.FileName}";
        }
        catch (Exception exception) { Message = exception.Message; }
    }

    [RelayCommand]
    private void Restore(System.Windows.Controls.PasswordBox box)
    {
        // Restoring takes two steps, picking a file and then confirming. Cancelling at either step
        // changes nothing.
        var dialog = new OpenFileDialog { Filter = "Sauvegarde MelnoVel (*.pvbak)|*.pvbak", InitialDirectory = S.Settings.BackupDirectory };
        if (dialog.ShowDialog() != true) return;
        if (MessageBox.Show("Vos données (progression et mains importées) seront remplacées par celles de la sauvegarde ; "
                + "une copie .avant-restauration est conservée. Continuer ?", "Restauration",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            new BackupService(S.Database).Restore(dialog.FileName, box.Password);
            box.Clear();
            S.Log.Info("backup", $"Base restaurée depuis {dialog.FileName}");
            Message = "Base restaurée.";
            // Every field is reloaded, because the restored database replaces the profile, models,
            // platforms and storage figures.
            OnShown();
        }
        catch (Exception exception) { Message = exception.Message; }
    }

    /// <summary>Supprime toutes les sessions importées (et leurs tables et mains) ; accessible d'un geste.</summary>
    [RelayCommand]
    private void DeleteAllSessions()
    {
        if (MessageBox.Show("Supprimer toutes les sessions, tables et mains enregistrées ? Cette action est définitive.",
                "Confidentialité", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // int.MaxValue as the limit lists every session. The count in the log and message comes
        // from this list, taken before the deletions.
        var sessions = S.Repository.ListSessions(int.MaxValue);
        foreach (var s in sessions) S.Repository.DeleteSession(s.Id);
        S.Log.Info("privacy", $"{sessions.Count} session(s) supprimée(s)");
        Message = $"{sessions.Count} session(s) supprimée(s).";
        // Updates the size figure after the deletions.
        RefreshStorage();
    }

    [RelayCommand]
    private void DeleteAllProfiles()
    {
        if (MessageBox.Show("Supprimer tous les profils adverses et leurs statistiques ? Cette action est définitive.",
                "Confidentialité", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Profiles are deleted one by one from the list taken first; an empty list gives a count
        // of zero.
        var all = S.Repository.ListPlayers();
        foreach (var p in all) S.Repository.DeletePlayer(p.Id);
        S.Log.Info("privacy", $"{all.Count} profil(s) supprimé(s)");
        Message = $"{all.Count} profil(s) supprimé(s).";
    }

    [RelayCommand]
    private void OpenDataFolder()
        => Process.Start(new ProcessStartInfo(AppPaths.DataDirectory) { UseShellExecute = true });
}
