using MelnoVel.Account;
using MelnoVel.Core.Data;

namespace MelnoVel.App;

/// <summary>Expose le serveur de compte comme stockage cloud à la synchronisation (indépendant de l'UI).</summary>
public sealed class AccountCloudStore(AccountSession session) : ICloudStore
{
    public async Task<CloudInfo?> InfoAsync()
    {
        var r = await session.SyncInfoAsync();
        return r is null ? null : new CloudInfo(r.Version, r.UpdatedAt, r.Device, r.Size);
    }

    public Task<byte[]?> DownloadAsync() => session.SyncDownloadAsync();

    public async Task<long> UploadAsync(byte[] data, long baseVersion, string device)
    {
        try
        {
            return await session.SyncUploadAsync(data, baseVersion, device);
        }
        catch (AccountException ex) when (ex.Code == "sync_conflict")
        {
            throw new CloudConflictException();
        }
    }
}

/// <summary>Déclenche une synchronisation cloud en arrière-plan et prévient l'UI si des données ont bougé.</summary>
public static class CloudSyncRunner
{
    /// <summary>Des données ont été modifiées côté client : l'appelant peut recharger ce qu'il affiche.</summary>
    public static event Action? Updated;

    public static async Task RunAsync(AppServices s)
    {
        // Does nothing when nobody is signed in.
        if (!s.Account.IsSignedIn || s.Account.Account is not { } acc) return;
        try
        {
            var outcome = await s.Cloud.SyncAsync(new AccountCloudStore(s.Account), acc.Id, "PC · " + Environment.MachineName);
            // Only a restore or a merge changes local data; Updated is raised on the UI thread,
            // and is skipped when there is no running Application.
            if (outcome is CloudSync.Outcome.Restored or CloudSync.Outcome.Merged)
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => Updated?.Invoke());
        }
        catch (Exception ex)
        {
            // Failures are only logged and never rethrown, so a background sync cannot bring down
            // its caller.
            s.Log.Info("sync", "Progression non synchronisée : " + ex.Message);
        }
    }
}
