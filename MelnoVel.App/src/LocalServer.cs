using System.Diagnostics;
using System.IO;
using System.Net.Http;
using MelnoVel.Core.Infrastructure;

namespace MelnoVel.App;

/// <summary>
/// Serveur backend du poste, démarré et arrêté avec l'application : l'utilisateur installe le
/// client et n'a rien d'autre à faire.
/// </summary>
public sealed class LocalServer : IDisposable
{
    private readonly AppLogger _log;
    private Process? _process;

    public LocalServer(AppLogger log) => _log = log;

    /// <summary>Vrai si l'adresse désigne ce poste (boucle locale ou localhost) : seul ce cas
    /// donne lieu à un démarrage automatique.</summary>
    public static bool IsLocal(string url)
    {
        // A relative or malformed address never counts as local, so it never triggers an automatic
        // start.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Le serveur compilé, dans le dossier voisin MelnoVel.Server ou dans le
    /// sous-dossier server du client ; null s'il est introuvable.</summary>
    public static string? FindServer()
    {
        foreach (var folder in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "..", "MelnoVel.Server"),
            Path.Combine(AppContext.BaseDirectory, "server"),
        })
        {
            // GetFullPath resolves the ".." so the returned and logged path is absolute.
            var exe = Path.GetFullPath(Path.Combine(folder, "MelnoVel.Server.exe"));
            if (File.Exists(exe)) return exe;
        }
        return null;
    }

    public static async Task<bool> IsUpAsync(string url, TimeSpan timeout)
    {
        try
        {
            using var http = new HttpClient { Timeout = timeout };
            // Any non-success status from /health counts as down.
            using var response = await http.GetAsync(url.TrimEnd('/') + "/health");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>Garantit un serveur joignable : une adresse distante est acceptée telle quelle ;
    /// en local, utilise celui qui tourne déjà, sinon démarre l'instance compilée. Renvoie
    /// false si le serveur local n'a pu être atteint.</summary>
    public async Task<bool> EnsureRunningAsync(string url)
    {
        // A remote address is accepted unchecked; a local server already answering within 1.5 s is
        // reused, so no second instance starts.
        if (!IsLocal(url) || await IsUpAsync(url, TimeSpan.FromSeconds(1.5)))
            return true;

        var exe = FindServer();
        if (exe is null)
        {
            _log.Warn("server", "Serveur local injoignable et version compilée introuvable " +
                                "(lancez .\\build.ps1 -Publish ou .\\start-server.ps1)");
            return false;
        }

        var startInfo = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The server listens on, and advertises, the same address the client uses, minus any
        // trailing slash.
        startInfo.Environment["ASPNETCORE_URLS"] = url.TrimEnd('/');
        // Server data goes to a per-user folder rather than beside the executable.
        startInfo.Environment["MelnoVel__DataDirectory"] = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelnoVel.Server");
        startInfo.Environment["MelnoVel__PublicUrl"] = url.TrimEnd('/');

        try
        {
            _process = Process.Start(startInfo);
            _log.Info("server", $"Serveur local démarré automatiquement ({exe})");
        }
        catch (Exception ex)
        {
            _log.Error("server", "Démarrage du serveur local impossible", ex);
            return false;
        }

        // Attend que le serveur réponde.
        for (int i = 0; i < 40; i++)
        {
            if (_process is { HasExited: true } p)
            {
                _log.Error("server", $"Le serveur local s'est arrêté au démarrage (code {p.ExitCode})");
                return false;
            }
            if (await IsUpAsync(url, TimeSpan.FromSeconds(1))) return true;
            await Task.Delay(250);
        }
        return false;
    }

    public void Dispose()
    {
        // Clearing the field first makes a second Dispose a no-op; the whole process tree is
        // killed, and errors such as an already-exited process are ignored.
        var p = _process;
        _process = null;
        if (p is null) return;
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); }
        catch (Exception) { }
        p.Dispose();
    }
}
