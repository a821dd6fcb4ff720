using MelnoVel.Core.Infrastructure;

namespace MelnoVel.Core.Data;

/// <summary>
/// Synchronisation au démarrage : rien / téléverser / restaurer / fusionner.
/// Pas un suivi de changements ligne à ligne : on compare l'empreinte locale et la version
/// du cloud avec celles de la dernière synchronisation.
/// </summary>
public sealed class CloudSync(MelnoVelDatabase db, AppSettings settings, Action saveSettings, AppLogger log)
{
    public enum Outcome { Nothing, Uploaded, Restored, Merged }

    public DateTimeOffset? LastSync { get; private set; }

    // Deux synchronisations concurrentes du même fichier racent le compteur de version (deux fusions en double).
    private readonly System.Threading.SemaphoreSlim _gate = new(1, 1);

    public async Task<Outcome> SyncAsync(ICloudStore store, Guid accountId, string device)
    {
        // The gate is awaited only here, so one sync runs at a time per instance.
        await _gate.WaitAsync();
        try
        {
            var account = accountId.ToString();
            // There is a single retry; a second conflict reaches the caller. The retry calls
            // InfoAsync again, so it works from the newer cloud version.
            try { return await RunAsync(store, account, device); }
            catch (CloudConflictException) { return await RunAsync(store, account, device); }   // un appareil a poussé entre deux, on recommence sur la version fraîche
        }
        finally { _gate.Release(); }
    }

    private async Task<Outcome> RunAsync(ICloudStore store, string account, string device)
    {
        var info = await store.InfoAsync();
        var outcome = Outcome.Nothing;

        // An empty SyncAccount means this device has never synced, so it skips this branch.
        if (settings.SyncAccount.Length > 0 && settings.SyncAccount != account)
        {
            // On change de compte : la progression du cloud appartient au nouveau compte, pas à l'ancien.
            if (info is not null)
            {
                // Local progress is overwritten by the new account's copy, not merged into it.
                await Task.Run(async () => CloudCopy.Replace(db, await store.DownloadAsync()));
                outcome = Outcome.Restored;
            }
            // With an empty cloud this records version 0, and PushAsync then records the uploaded
            // version.
            Remember(account, info?.Version ?? 0);
            if (info is null) outcome = await PushAsync(store, device, 0, account);   // première synchro de ce compte
            return Done(outcome);
        }

        var localChanged = CloudCopy.Stamp(db) != settings.SyncStamp;          // progression actuelle ≠ dernière copie connue du cloud

        if (info is null)
        {
            outcome = await PushAsync(store, device, 0, account);                // cloud vide (ou nouveau) : on le remplit
        }
        else if (info.Version == settings.SyncVersion && settings.SyncAccount == account)
        {
            if (localChanged) outcome = await PushAsync(store, device, info.Version, account);   // nouveau local : on pousse
        }
        else if (!localChanged && settings.SyncAccount == account)
        {
            var remote = await store.DownloadAsync();                            // rien de neuf ici, le cloud a avancé
            await Task.Run(() => CloudCopy.Replace(db, remote));
            Remember(account, info.Version);
            outcome = Outcome.Restored;
        }
        else
        {
            // A device that has never synced has an empty SyncAccount, so it lands here even when
            // nothing changed locally.
            var remote = await store.DownloadAsync();
            await Task.Run(() => CloudCopy.Combine(db, remote));                 // les deux ont progressé depuis la dernière synchro
            // The upload is based on the version the merge started from, and its outcome gives way
            // to Merged.
            await PushAsync(store, device, info.Version, account);
            outcome = Outcome.Merged;
        }
        return Done(outcome);
    }

    private Outcome Done(Outcome o)
    {
        // LastSync is set even when nothing was done.
        LastSync = DateTimeOffset.Now;
        if (o != Outcome.Nothing) log.Info("sync", $"Synchronisation de la progression : {o}");
        return o;
    }

    private async Task<Outcome> PushAsync(ICloudStore store, string device, long baseVersion, string account)
    {
        // Export runs its SQLite and compression work on the thread pool, off the caller's thread.
        var data = await Task.Run(() => CloudCopy.Export(db));
        var version = await store.UploadAsync(data, baseVersion, device);
        Remember(account, version);
        return Outcome.Uploaded;
    }

    private void Remember(string account, long version)
    {
        // Settings are saved after every upload or restore, so the next start compares against
        // this account, version and stamp.
        settings.SyncAccount = account;
        settings.SyncVersion = version;
        settings.SyncStamp = CloudCopy.Stamp(db);   // la copie du cloud EST désormais cet état-là
        saveSettings();
    }
}
