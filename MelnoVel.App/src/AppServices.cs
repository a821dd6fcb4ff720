/*
 * Builds every service for the process and holds them: Create loads and validates settings,
 * migrates the database, records each module's state in the registry, and wires the account, cloud
 * sync, local server and, when the native engine loads, the strategy and situation services.
 * Voice, history, hand store, mental and achievement services are built lazily on first property
 * access. The Python worker is set only by RestartPythonAsync, so CreateBehavior returns null
 * until that succeeds. DisposeAsync releases the server, the voice service if it was created, and
 * the worker, then logs the shutdown.
 */
using System.Collections.Generic;
using System.IO;
using MelnoVel.App.ViewModels;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Contracts;
using MelnoVel.Core.Data;
using MelnoVel.Core.Engine;
using MelnoVel.Core.Gto;
using MelnoVel.Core.Hands;
using MelnoVel.Core.Infrastructure;
using MelnoVel.Core.Ipc;
using MelnoVel.Core.Mental;
using MelnoVel.Core.Permissions;
using MelnoVel.Core.Strategy;

namespace MelnoVel.App;

/// <summary>Composition root — allocates every service once per process.</summary>
public sealed class AppServices : IAsyncDisposable
{
    public required AppSettings Settings { get; init; }
    public required AppLogger Log { get; init; }
    public required ModuleRegistry Modules { get; init; }
    public required MelnoVelDatabase Database { get; init; }
    public required PokerRepository Repository { get; init; }
    public required PermissionService Permissions { get; init; }
    /// <summary>
    /// Engine stays null when the native engine fails to load; Strategy and Generator are then null
    /// too, and CreateGto returns null.
    /// </summary>
    public IPokerEngine? Engine { get; private set; }
    public required AcademyRepository Academy { get; init; }
    public required ProgressService Progress { get; init; }

    public CloudSync? Cloud { get; private set; }
    public StrategyService? Strategy { get; private set; }
    public SituationGenerator? Generator { get; private set; }
    private VoiceService? _voice;
    /// <summary>
    /// Built on first access with the models directory and voice model the settings hold at that
    /// moment; later changes to those settings do not rebuild it.
    /// </summary>
    public VoiceService Voice => _voice ??= new VoiceService(Settings.ModelsDirectory, Settings.VoiceModel);
    public LocalServer? Server { get; private set; }
    public AccountSession? Account { get; private set; }

    /// <summary>
    /// Generator is captured at first access, so if the engine failed to load, the history service
    /// receives null.
    /// </summary>
    public HistoryService History => _history ??= new HistoryService(Database, Generator);
    /// <summary>
    /// hands.db sits beside the main database file; the null-forgiving operator assumes FilePath
    /// has a directory part.
    /// </summary>
    public HandStore Hands => _hands ??= new HandStore(
        Path.Combine(Path.GetDirectoryName(Database.FilePath)!, "hands.db"));
    public MentalRepository Mental => _mental ??= new MentalRepository(Database);
    public AchievementService Achievements => _achievements ??= new AchievementService(Database);

    /// <summary>
    /// Re-evaluates badges; a failure is logged and yields no badge.
    /// </summary>
    public IReadOnlyList<Badge> CheckBadges()
    {
        try { return Achievements.Check(); }
        catch (Exception ex) { Log.Error("badges", "Vérification des badges", ex); return System.Array.Empty<Badge>(); }
    }
    private HistoryService? _history;
    private HandStore? _hands;
    private MentalRepository? _mental;
    private AchievementService? _achievements;
    public PythonWorker? Worker { get; private set; }

    public const string ModDatabase = "Base de données";
    public const string ModEngine = "Moteur poker C++";
    public const string ModPython = "Moteur Python (statistiques)";
    public const string ModStrategy = "Moteur stratégique";
    public const string ModCoach = "Coach IA";

    /// <summary>The Coach language model — always present (see <see cref="ICoachLanguageModel"/>).</summary>
    public ICoachLanguageModel CoachModel { get; } = new NoLanguageModel();

    public static AppServices Create()
    {
        // Creating a directory that already exists is a no-op, so this is safe on every launch.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var settings = AppSettings.Load(AppPaths.SettingsFile);
        // Validation runs before any service reads the settings, so invalid saved values make
        // Create throw, and the caller reports that and shuts down.
        settings.Validate();
        var log = new AppLogger(AppPaths.LogDirectory);
        var modules = new ModuleRegistry();

        log.Info("app", "Démarrage de MelnoVel AI — données locales : " + AppPaths.DataDirectory);

        var database = new MelnoVelDatabase(settings.DatabasePath);
        // Each step returned by Migrate is logged as an applied migration.
        foreach (var step in database.Migrate())
        {
            log.Info("db", "Migration appliquée : " + step);
        }

        var integrity = database.IntegrityCheck();
        // A failed integrity check does not stop startup. The module is marked Degraded, and
        // the check's text appears in its detail.
        modules.Set(ModDatabase, integrity == "ok" ? ModuleState.Ready : ModuleState.Degraded,
                    $"Schéma v{database.SchemaVersion} — intégrité : {integrity}");

        var repository = new PokerRepository(database);
        var permissions = new PermissionService(repository);
        var academy = new AcademyRepository(database);
        var services = new AppServices
        {
            Settings = settings,
            Log = log,
            Modules = modules,
            Database = database,
            Repository = repository,
            Permissions = permissions,
            Academy = academy,
            Progress = new ProgressService(academy),
        };

        // Account and Cloud get SaveSettings as a callback, so their setting changes pass through
        // Validate before being written to disk.
        services.Account = new AccountSession(settings, log, services.SaveSettings);
        services.Cloud = new CloudSync(database, settings, services.SaveSettings, log);
        services.Server = new LocalServer(log);

        // The strategy module depends on the engine: on failure only the engine is marked Failed,
        // and the strategy module gets no registry entry at all.
        if (NativePokerEngine.TryCreate(out var engine, out var engineError))
        {
            services.Engine = engine;
            modules.Set(ModEngine, ModuleState.Ready, engine.Version);

            services.Strategy = new StrategyService(engine);
            services.Generator = new SituationGenerator(engine, services.Strategy);
            modules.Set(ModStrategy, ModuleState.Ready,
                        $"{services.Strategy.PushFoldLibrary.Solutions.Count} solutions pré-calculées · " +
                        $"{PreflopCharts.All.Count} charts pédagogiques · solveur à la demande");
        }
        else
        {
            modules.Set(ModEngine, ModuleState.Failed, "pokerengine.dll indisponible : " + engineError);
            log.Error("engine", "Moteur C++ indisponible : " + engineError);
        }

        // Always Degraded here, matching CoachModel, which is a NoLanguageModel.
        modules.Set(ModCoach, ModuleState.Degraded, "Explications calculées par le moteur · modèle de langage non branché");

        return services;
    }

    /// <summary>
    /// No background module is started here; heavier work starts on first use.
    /// </summary>
    public Task StartBackgroundModulesAsync() => Task.CompletedTask;

    /// <summary>Restarts the Python worker (after a crash or a moved module directory).</summary>
    public async Task RestartPythonAsync()
    {
        // The old worker is disposed and cleared first, so a restart that fails leaves Worker null
        // and CreateBehavior returns null.
        if (Worker != null)
        {
            await Worker.DisposeAsync();
            Worker = null;
        }

        var moduleDirectory = PythonWorker.FindModuleDirectory(Settings.PythonModuleDirectory);
        if (moduleDirectory == null)
        {
            Modules.Set(ModPython, ModuleState.Failed, "Dossier python/melnovel_ai introuvable");
            return;
        }

        Modules.Set(ModPython, ModuleState.Starting, "Démarrage…");
        var worker = new PythonWorker(Log);
        try
        {
            await worker.StartAsync(PythonWorker.ResolvePython(Settings.PythonExecutable, moduleDirectory), moduleDirectory);
            // Exited is subscribed only after StartAsync succeeds; a later exit marks the module
            // Failed with the worker's message.
            worker.Exited += msg => Modules.Set(ModPython, ModuleState.Failed, msg);
            Worker = worker;
            Modules.Set(ModPython, ModuleState.Ready, "v" + worker.WorkerVersion + " — profils comportementaux");
            Log.Info("python", "Moteur Python connecté");
        }
        catch (Exception ex)
        {
            // The partly started worker is disposed here, and Worker keeps its null value.
            await worker.DisposeAsync();
            Modules.Set(ModPython, ModuleState.Failed, ex.Message);
            Log.Error("python", "Démarrage impossible", ex);
        }
    }

    /// <summary>
    /// Returns a new GtoService on each call; its solutions folder is models/solutions under the
    /// settings' models directory.
    /// </summary>
    public GtoService? CreateGto() => Engine == null
        ? null
        : new GtoService(Engine, Permissions, Repository, Path.Combine(Settings.ModelsDirectory, "solutions"));

    /// <summary>
    /// The minimum sample size is read through a lambda, so each use sees the current setting
    /// instead of the value at creation time.
    /// </summary>
    public BehaviorService? CreateBehavior() =>
        Worker is { IsConnected: true } worker
            ? new BehaviorService(worker, Repository, Permissions, () => Settings.MinSampleForStats)
            : null;

    /// <summary>Persists settings; rejects invalid values.</summary>
    public void SaveSettings()
    {
        // Validate throws before Save on invalid values, so a rejected change never reaches the
        // settings file.
        Settings.Validate();
        Settings.Save(AppPaths.SettingsFile);
        Log.Info("settings", "Paramètres enregistrés");
    }

    public async ValueTask DisposeAsync()
    {
        // Only the voice service if it was ever created is disposed; the worker is awaited last,
        // before the final log line.
        Server?.Dispose();
        _voice?.Dispose();
        if (Worker != null)
        {
            await Worker.DisposeAsync();
        }
        Log.Info("app", "Arrêt de MelnoVel AI");
    }
}
