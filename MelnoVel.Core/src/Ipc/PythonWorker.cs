using System.Diagnostics;
using MelnoVel.Core.Infrastructure;

namespace MelnoVel.Core.Ipc;

/// <summary>
/// Le processus Python des statistiques (module python/melnovel_ai), lancé avec <c>python -m</c>.
/// Sa première ligne sur la sortie standard donne sa version.
/// </summary>
public sealed class PythonWorker(AppLogger log) : IAsyncDisposable
{
    private Process? _process;

    /// <summary>Le processus s'est arrêté ; le texte dit comment.</summary>
    public event Action<string>? Exited;

    public string WorkerVersion { get; private set; } = "";

    public bool IsConnected => _process is { HasExited: false };

    /// <summary>Le dossier du module : celui des réglages s'il existe, sinon python/melnovel_ai
    /// cherché depuis le dossier du programme en remontant.</summary>
    public static string? FindModuleDirectory(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured))
            return Directory.Exists(configured) ? Path.GetFullPath(configured) : null;
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "python", "melnovel_ai");
            if (Directory.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>L'interpréteur : celui des réglages, sinon l'environnement .venv à côté du module,
    /// sinon celui du PATH.</summary>
    public static string ResolvePython(string? configured, string moduleDir)
    {
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        var venv = Path.Combine(Path.GetDirectoryName(moduleDir)!, ".venv",
            OperatingSystem.IsWindows() ? Path.Combine("Scripts", "python.exe") : Path.Combine("bin", "python"));
        if (File.Exists(venv)) return venv;
        return OperatingSystem.IsWindows() ? "python" : "python3";
    }

    public async Task StartAsync(string python, string moduleDir)
    {
        var info = new ProcessStartInfo(python)
        {
            WorkingDirectory = Path.GetDirectoryName(moduleDir)!,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add("-m");
        info.ArgumentList.Add(Path.GetFileName(moduleDir));
        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) log.Debug("python", e.Data); };
        process.Exited += (_, _) => Exited?.Invoke($"Moteur Python arrêté (code {process.ExitCode})");
        process.Start();
        _process = process;
        process.BeginErrorReadLine();
        var version = await process.StandardOutput.ReadLineAsync()
                      ?? throw new InvalidOperationException("Le moteur Python s'est arrêté au démarrage.");
        WorkerVersion = version.Trim();
    }

    public async ValueTask DisposeAsync()
    {
        if (_process is null) return;
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                await _process.WaitForExitAsync();
            }
        }
        catch (InvalidOperationException) { /* déjà arrêté */ }
        _process.Dispose();
        _process = null;
    }
}
