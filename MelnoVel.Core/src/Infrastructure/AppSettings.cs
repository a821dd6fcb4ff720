using System.Text.Json;

namespace MelnoVel.Core.Infrastructure;

public sealed class AppSettings
{
    public int MaxTables { get; set; } = 4;
    public double CaptureFps { get; set; } = 2.0;
    public int CaptureDownscale { get; set; } = 1;
    public double ConfidenceThreshold { get; set; } = 0.9;
    public double NameConfidenceThreshold { get; set; } = 0.75;
    public int MinSampleForStats { get; set; } = 30;
    /// <summary>
    /// These defaults read AppPaths.DataDirectory, which is fixed once AppPaths is first touched.
    /// MELNOVEL_DATA_DIR must be set before then.
    /// </summary>
    public string DatabasePath { get; set; } = Path.Combine(AppPaths.DataDirectory, "melnovel.db");
    public string ModelsDirectory { get; set; } = Path.Combine(AppPaths.DataDirectory, "models");
    public string ReportsDirectory { get; set; } = Path.Combine(AppPaths.DataDirectory, "reports");
    public string BackupDirectory { get; set; } = Path.Combine(AppPaths.DataDirectory, "backups");
    public string? PythonExecutable { get; set; }
    public string? PythonModuleDirectory { get; set; }
    public string DefaultLayout { get; set; } = "default-6max";
    public bool StartPythonWorker { get; set; } = true;

    /// <summary>URL du serveur MelnoVel (apprentissage commun + commerce).</summary>
    public string ServerUrl { get; set; } = "https://learning-hub.example";
    public string SyncAccount { get; set; } = "";      // adresse mail
    public string SyncStamp { get; set; } = "";        // empreinte technique
    public long SyncVersion { get; set; }              // dernier modèle fusionné
    public string LicencePublicKeyPem { get; set; } = "";
    public string TournamentsDay { get; set; } = "";   // YYYY-MM-DD du compteur
    public int TournamentsCount { get; set; }
    public bool LeagueJoined { get; set; }
    public bool CoachSpeak { get; set; } = true;       // le coach parle (off = texte seul)
    public string CoachVoice { get; set; } = "";       // voix Windows (vide = choix auto)
    public string CoachNaturalVoice { get; set; } = "piper:siwis"; // voix naturelle Piper française (vide = voix Windows)
    public double CoachVoiceRate { get; set; } = 1.05;
    public string VoiceModel { get; set; } = "base";   // tiny/base/small/medium
    public bool CoachHandsFree { get; set; }           // écoute continue
    public string TableTheme { get; set; } = "neon";   // look "MelnoVel Neon"
    public string TrainerCoachMode { get; set; } = "live"; // coach d'entrainement
    public string TrainerBotLevel { get; set; } = "adaptive"; // niveau adverse d'entrainement
    public bool SaveFramesForDiagnostics { get; set; }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static AppSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
        }
        catch (JsonException) { /* fall back to defaults */ }
        // Only malformed JSON falls back to defaults. A file that exists but cannot be read still
        // throws.
        return new AppSettings();
    }

    public void Save(string path)
    {
        // Creates the parent folder so the first save into a fresh data directory succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>
    /// Load does not call this, so callers must. Out-of-range values are clamped rather than
    /// rejected: MaxTables 0 becomes 1 and CaptureFps 60 becomes 30.
    /// </summary>
    public void Validate()
    {
        MaxTables = Math.Clamp(MaxTables, 1, 24);
        CaptureFps = Math.Clamp(CaptureFps, 0.2, 30.0);
        CaptureDownscale = Math.Clamp(CaptureDownscale, 1, 4);
        ConfidenceThreshold = Math.Clamp(ConfidenceThreshold, 0.5, 0.9999);
        NameConfidenceThreshold = Math.Clamp(NameConfidenceThreshold, 0.5, 0.9999);
        MinSampleForStats = Math.Clamp(MinSampleForStats, 5, 10000);
    }
}

public static class AppPaths
{
    public static string DataDirectory { get; }
    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public static string LogDirectory => Path.Combine(DataDirectory, "logs");

    // MELNOVEL_DATA_DIR overrides the default location; by default the
    // local application data folder is used.
    static AppPaths()
    {
        var raw = Environment.GetEnvironmentVariable("MELNOVEL_DATA_DIR");
        // An empty variable counts as unset. A relative value is resolved against the current
        // directory at first access.
        DataDirectory = raw is { Length: > 0 }
            ? Path.GetFullPath(raw)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelnoVel");
    }
}
