using System.Net;
using System.Text;
using MelnoVel.Account;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Data;
using MelnoVel.Core.Infrastructure;
using MelnoVel.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MelnoVel.Tests;

/// <summary>Le serveur de remplacement démarré dans le processus sur un port libre, et l'AccountClient du logiciel branché dessus.</summary>
public abstract class StandInTest : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, so Url and State can only be used after it has run.
    /// </summary>
    private WebApplication _app = null!;
    protected string Url { get; private set; } = "";
    protected StandInState State => _app.Services.GetRequiredService<StandInState>();

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so test classes running in parallel
        // never collide; the address actually bound is read back from Urls afterwards.
        _app = await StandInServer.StartAsync("http://127.0.0.1:0");
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// The trailing slash makes relative request paths append to the base address instead of
    /// replacing its last segment. Each call returns a new client with no access token set.
    /// </summary>
    protected AccountClient Client() =>
        new(new HttpClient { BaseAddress = new Uri(Url + "/"), Timeout = TimeSpan.FromSeconds(90) });

    /// <summary>
    /// Registers with a fixed valid password and stores the returned access token, so later calls
    /// on this client are authenticated.
    /// </summary>
    protected async Task<AccountClient> SignUp(string email)
    {
        var c = Client();
        c.AccessToken = (await c.RegisterAsync(new RegisterRequest(email, "motdepasse1", "Élève", null, true))).AccessToken;
        return c;
    }
}

public class AccountServerTests : StandInTest
{
    [Fact] // Métier 1
    public async Task RegisterThenLogInAndRefusedLogin()
    {
        var c = Client();
        // The address is sent with surrounding spaces and capitals; the server trims and
        // lowercases it, as the next assertion checks.
        var reg = await c.RegisterAsync(new RegisterRequest(" Eleve@Exemple.fr ", "motdepasse1", "Léa", null, true));
        Assert.Equal("eleve@exemple.fr", reg.Account.Email);
        // Un jeton d'accès expiré envoyé avec la connexion ne la gêne pas.
        c.AccessToken = "jeton-expire";
        var login = await c.LoginAsync(new LoginRequest("eleve@exemple.fr", "motdepasse1", "PC"));
        c.AccessToken = login.AccessToken;
        Assert.Equal(reg.Account.Id, (await c.MeAsync()).Id);
        // A wrong password comes back as an AccountException carrying HTTP 401, not as an empty
        // result.
        var refused = await Assert.ThrowsAsync<AccountException>(() => c.LoginAsync(new LoginRequest("eleve@exemple.fr", "mauvais-mdp-1", "PC")));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
        await c.ForgotPasswordAsync("eleve@exemple.fr");
        // Reprise de session au démarrage : le jeton de renouvellement tourne et ne sert qu'une fois.
        var renewed = await c.RefreshAsync(login.RefreshToken);
        Assert.NotEqual(login.RefreshToken, renewed.RefreshToken);
        // Once it has been rotated, the first refresh token is refused when used a second time.
        await Assert.ThrowsAsync<AccountException>(() => c.RefreshAsync(login.RefreshToken));
    }

    [Fact] // Métier 2
    public async Task PasswordChangeLogoutAndDeletion()
    {
        var c = Client();
        var t = await c.RegisterAsync(new RegisterRequest("eleve@exemple.fr", "motdepasse1", "Léa", null, true));
        c.AccessToken = t.AccessToken;
        await c.ChangePasswordAsync(new ChangePasswordRequest("motdepasse1", "nouveau-mdp-2"));
        await Assert.ThrowsAsync<AccountException>(() => c.LoginAsync(new LoginRequest("eleve@exemple.fr", "motdepasse1", "PC")));
        await c.LoginAsync(new LoginRequest("eleve@exemple.fr", "nouveau-mdp-2", "PC"));
        // Logging out revokes the refresh token from registration, so refreshing with it
        // afterwards fails.
        await c.LogoutAsync(t.RefreshToken);
        await Assert.ThrowsAsync<AccountException>(() => c.RefreshAsync(t.RefreshToken));

        // Deletion asks for the current password, so the password that was replaced at the start
        // is rejected with wrong_password.
        Assert.Equal("wrong_password", (await Assert.ThrowsAsync<AccountException>(() => c.DeleteAccountAsync("motdepasse1"))).Code);
        await c.DeleteAccountAsync("nouveau-mdp-2");
        // After deletion, the access token the client still holds no longer authenticates, and the
        // address can no longer log in.
        Assert.Equal("unauthorized", (await Assert.ThrowsAsync<AccountException>(() => c.MeAsync())).Code);
        await Assert.ThrowsAsync<AccountException>(() => c.LoginAsync(new LoginRequest("eleve@exemple.fr", "nouveau-mdp-2", "PC")));
    }

    [Fact] // Métier 2 : photo de profil
    public async Task ProfilePhotoIsStoredThenRemoved()
    {
        var c = await SignUp("eleve@exemple.fr");
        byte[] jpeg = [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9];
        // The server returns a key for the stored image. The key must be 32 lowercase hexadecimal
        // characters, the profile must report it, and downloading it must return the same bytes.
        var key = await c.SetAvatarAsync(jpeg);
        Assert.Matches("^[0-9a-f]{32}$", key);
        Assert.Equal(key, (await c.MeAsync()).AvatarKey);
        Assert.Equal(jpeg, await c.AvatarAsync(key));
        await c.RemoveAvatarAsync();
        Assert.Null((await c.MeAsync()).AvatarKey);
        // Once the photo is removed, its old key no longer serves the image.
        await Assert.ThrowsAsync<AccountException>(() => c.AvatarAsync(key));
    }

    [Fact] // Métier 3
    public async Task CheckoutLeavesTheAccountFreeWithoutLicence()
    {
        var c = await SignUp("eleve@exemple.fr");
        Assert.Equal("", (await c.CheckoutAsync(Plans.Of(Tier.Pro, false))).Url);
        var me = await c.MeAsync();
        Assert.Equal((Tier.Free, false), (Tiers.Parse(me.Tier), me.IsPremium));
        Assert.StartsWith("http://", (await c.PortalAsync()).Url);
        await Assert.ThrowsAsync<AccountException>(() => c.LicenceAsync());
        using var http = new HttpClient();
        Assert.False((await http.GetAsync(Url + "/api/licence/public-key")).IsSuccessStatusCode);
    }

    [Fact] // Métier 4
    public async Task ReferralCodeCountsTheFriendWhoSignsUp()
    {
        var c = await SignUp("parrain@exemple.fr");
        var info = await c.ReferralAsync();
        // The invitation link is built on the server address and carries the code. Registering a
        // friend with that code in the referral field raises Invited from 0 to 1.
        Assert.StartsWith(Url, info.Link);
        Assert.Contains(info.Code, info.Link);
        Assert.Equal(0, info.Invited);
        await Client().RegisterAsync(new RegisterRequest("filleul@exemple.fr", "motdepasse1", "Filleul", info.Code, true));
        Assert.Equal(1, (await c.ReferralAsync()).Invited);
    }

    [Fact]
    public async Task ClientErrorPaths()
    {
        // Without an access token, the client gets code unauthorized with status 401.
        var anonymous = await Assert.ThrowsAsync<AccountException>(() => Client().MeAsync());
        Assert.Equal(("unauthorized", HttpStatusCode.Unauthorized), (anonymous.Code, anonymous.Status));
        // Le corps ApiError du serveur devient le code et le message de l'exception.
        var weak = await Assert.ThrowsAsync<AccountException>(() => Client().RegisterAsync(new RegisterRequest("eleve@exemple.fr", "court", "Léa", null, true)));
        // The exception message equals the text of AccountRules.CheckPassword for the same
        // password, so the server reports the shared rule's wording.
        Assert.Equal(("weak_password", AccountRules.CheckPassword("court")), (weak.Code, weak.Message));
        // With no response from port 1 there is no HTTP answer at all, so the exception is flagged
        // Offline and has no status.
        var offline = new AccountClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1/") });
        var down = await Assert.ThrowsAsync<AccountException>(() => offline.MeAsync());
        Assert.True(down.Offline);
        Assert.Null(down.Status);
    }
}

public class CoachLeagueLiveServerTests : StandInTest
{
    [Fact] // Métier 11
    public async Task CoachAnswersFromItsFactsStreamsAndCountsTheQuota()
    {
        var c = await SignUp("eleve@exemple.fr");
        var ask = new CoachAskRequest("Dois-je relancer AKo au bouton ?", "Main de l'exercice", ["Équité 62 %", "Cote du pot 3:1"]);
        // The Free-tier limit comes from the shared tier limits; each accepted question lowers
        // RemainingToday by one.
        var free = Tiers.Limits(Tier.Free).CoachPerMonth;
        var answer = await c.AskCoachAsync(ask);
        Assert.Contains(ask.Question, answer.Answer);
        Assert.Contains("Équité 62 % ; Cote du pot 3:1", answer.Answer);
        Assert.Equal(free - 1, answer.RemainingToday);

        // The streamed variant, here with Spoken set, yields chunks that concatenate to the plain
        // answer, and it uses up one more question.
        var stream = await c.OpenCoachStreamAsync(ask with { Spoken = true });
        var text = new StringBuilder();
        await foreach (var chunk in stream.Chunks) text.Append(chunk);
        Assert.Equal(answer.Answer, text.ToString());
        Assert.Equal(free - 2, stream.RemainingToday);

        // A question one character over CoachLimits.MaxQuestionLength is refused with 400 and uses
        // no quota. Example: with a limit of 5, two questions have been asked, the loop asks three
        // more (i = 2, 3, 4), and only the sixth is refused with coach_quota.
        Assert.Equal(HttpStatusCode.BadRequest, (await Assert.ThrowsAsync<AccountException>(() =>
            c.AskCoachAsync(ask with { Question = new string('?', CoachLimits.MaxQuestionLength + 1) }))).Status);
        for (var i = 2; i < free; i++) await c.AskCoachAsync(ask);
        Assert.Equal("coach_quota", (await Assert.ThrowsAsync<AccountException>(() => c.AskCoachAsync(ask))).Code);
    }

    [Fact] // Métier 23
    public async Task LeagueRanksTheWeekByCappedPoints()
    {
        var me = await SignUp("moi@exemple.fr");
        var rival = await SignUp("rival@exemple.fr");
        var joined = await me.JoinLeagueAsync("Moi");
        Assert.True(joined.Joined);
        // The player has no position until some progress has been reported.
        Assert.Null(joined.MyPosition);
        Assert.Equal(LeagueRules.WeekOf(DateTimeOffset.UtcNow).Week, joined.Week);
        await rival.JoinLeagueAsync("Rival");
        // The rival keeps its 150 points because its counts allow at least 8 × 20 = 160.
        await rival.LeagueProgressAsync(new LeagueProgressRequest("Novice", 150, 10, 8, 0));
        // 3 exercices et 1 victoire plafonnent les points à 3 × 20 + 30.
        var r = await me.LeagueProgressAsync(new LeagueProgressRequest("Novice", 1_000_000, 3, 3, 1));
        // 90 is below 150, so the caller ranks second of two. Entries are sorted by points, and
        // IsMe marks the caller's own row.
        Assert.Equal((2, 2), (r.MyPosition, r.Participants));
        Assert.Equal(new[] { ("Rival", 150, false), ("Moi", 90, true) }, r.Entries.Select(e => (e.Pseudonym, e.Points, e.IsMe)));
        await me.LeaveLeagueAsync();
        Assert.False((await me.LeagueAsync()).Joined);
    }

    [Fact] // Métier 24
    public async Task LiveRegistrationWakesTheLongPoll()
    {
        var c = await SignUp("eleve@exemple.fr");
        var free = await c.LiveStateAsync();
        Assert.Equal(("registration", false), (free.Phase, free.Premium));
        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<AccountException>(() => c.RegisterLiveAsync("Léa"))).Status);

        // Raises the tier straight in the server state instead of through checkout, which would
        // leave the account on Free.
        State.SetTier("eleve@exemple.fr", Tier.Starter);
        var state = await c.LiveStateAsync();
        Assert.True(state.Premium);
        // A waiting poll sent with the current version stays open while nothing changes. The 300
        // ms check shows it has not returned early; the registration then raises the version and
        // completes the poll.
        var poll = c.LiveStateAsync(state.Version, wait: true);
        await Task.Delay(300);
        Assert.False(poll.IsCompleted);
        await c.RegisterLiveAsync("Léa");
        var woke = await poll;
        Assert.True(woke.Version > state.Version);
        Assert.Equal((true, "Léa", 1), (woke.IAmRegistered, woke.MyPseudonym, woke.Registered));

        // Each live action call only has to succeed; only the final unregistration is checked
        // through the state.
        await c.LiveActAsync(new LiveActRequest("call", 0, 1));
        await c.LiveReactAsync(LiveRules.Emojis[0]);
        await c.LiveBackAsync();
        await c.UnregisterLiveAsync();
        Assert.False((await c.LiveStateAsync()).IAmRegistered);
    }
}

public class CloudSyncServerTests : StandInTest
{
    /// <summary>Le stockage cloud de la synchronisation sur AccountClient, comme AccountCloudStore de l'application le fait sur AccountSession.</summary>
    private sealed class ClientCloudStore(AccountClient api) : ICloudStore
    {
        /// <summary>
        /// A missing cloud copy, reported as null by SyncInfoAsync, maps to a null CloudInfo.
        /// </summary>
        public async Task<CloudInfo> InfoAsync() =>
            await api.SyncInfoAsync() is { } r ? new CloudInfo(r.Version, r.UpdatedAt, r.Device, r.Size) : null!;

        public Task<byte[]> DownloadAsync() => api.SyncDownloadAsync();

        public async Task<long> UploadAsync(byte[] data, long baseVersion, string device)
        {
            // The server's sync_conflict code is turned into CloudConflictException; other account
            // errors pass through unchanged.
            try { return await api.SyncUploadAsync(data, baseVersion, device); }
            catch (AccountException ex) when (ex.Code == "sync_conflict") { throw new CloudConflictException(); }
        }
    }

    /// <summary>
    /// Each simulated device gets its own migrated database file in the shared temporary folder.
    /// Its CloudSync gets settings pointing at that file, an empty callback, and a logger writing
    /// under logs.
    /// </summary>
    private static (MelnoVelDatabase Db, CloudSync Sync) Device(string dir, string name)
    {
        var db = new MelnoVelDatabase(Path.Combine(dir, name + ".db"));
        db.Migrate();
        return (db, new CloudSync(db, new AppSettings { DatabasePath = db.FilePath }, () => { }, new AppLogger(Path.Combine(dir, "logs"))));
    }

    [Fact] // Métier 25
    public async Task SecondDeviceGetsTheProgressAndAStaleBaseIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory("melnovel-sync-").FullName;
        try
        {
            var api = await SignUp("eleve@exemple.fr");
            var id = (await api.MeAsync()).Id;
            var store = new ClientCloudStore(api);
            var (dbA, pcA) = Device(dir, "a");
            var (dbB, pcB) = Device(dir, "b");
            // Gives device A a badge so its first sync has progress to upload.
            new AchievementService(dbA).Award("first_win");

            // No cloud copy exists before the first upload.
            Assert.Null(await api.SyncInfoAsync());
            Assert.Equal(CloudSync.Outcome.Uploaded, await pcA.SyncAsync(store, id, "PC A"));
            var info = await api.SyncInfoAsync();
            Assert.Equal((1L, "PC A"), (info!.Version, info.Device));
            // Le second poste reçoit la progression du premier, puis le premier reprend la copie du second.
            await pcB.SyncAsync(store, id, "PC B");
            Assert.Contains(new AchievementService(dbB).Earned(), e => e.Badge.Code == "first_win");
            Assert.Equal(CloudSync.Outcome.Restored, await pcA.SyncAsync(store, id, "PC A"));
            Assert.Equal(CloudSync.Outcome.Nothing, await pcB.SyncAsync(store, id, "PC B"));

            // The cloud version has moved past 1 since B's copy was taken up, so an upload based
            // on version 1 is refused with 409 and sync_conflict. Through the adapter, the same
            // refusal becomes CloudConflictException.
            var stale = await Assert.ThrowsAsync<AccountException>(() => api.SyncUploadAsync(CloudCopy.Export(dbA), 1, "PC A"));
            Assert.Equal(("sync_conflict", HttpStatusCode.Conflict), (stale.Code, stale.Status));
            await Assert.ThrowsAsync<CloudConflictException>(() => store.UploadAsync(CloudCopy.Export(dbA), 1, "PC A"));
            // Reporting progress for the same account only has to succeed; nothing else is
            // asserted.
            await api.ReportProgressAsync(new ProgressReport("Novice", 1200, 1, 0, 0, 1, 1, DateTimeOffset.UtcNow, new Dictionary<string, double>()));
        }
        finally
        {
            // Pooled SQLite connections can keep the database files open, which would make the
            // recursive delete fail.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
