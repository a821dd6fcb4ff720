/*
 * Holds the player's account state. A refresh token is kept on disk under Windows per-user data
 * protection and traded for short-lived access tokens through the account client. When the server
 * cannot be reached, a cached signed licence is used instead. Most public server calls first go
 * through EnsureAccessAsync, which renews the access token or clears the session on a non-offline
 * failure. Accept and ClearSession are where tokens, account, licence, files and State change
 * together. The generated change hooks raise Changed and reload the player's own avatar whenever
 * State or Account is set.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using MelnoVel.Account;
using MelnoVel.App.ViewModels;
using MelnoVel.Core.Infrastructure;

namespace MelnoVel.App;

/// <summary>
/// État du/des compte(s) local (et hors-ligne).
/// </summary>
public sealed partial class AccountSession : ObservableObject
{
    private readonly AppSettings _settings;
    private readonly AppLogger _log;
    private readonly Action _saveSettings;
    private readonly AccountClient _api;
    private readonly string _dir;
    /// <summary>
    /// Null means there is no session, and EnsureAccessAsync then refuses every server call; it is
    /// set by StartAsync, Accept and ClearSession.
    /// </summary>
    private string? _refreshToken;
    /// <summary>
    /// Expiry of the access token currently held by _api; EnsureAccessAsync renews once it falls
    /// within two minutes of now.
    /// </summary>
    private DateTimeOffset _accessExpires;
    /// <summary>
    /// Setting State also re-raises the computed properties listed here, so bindings on Badge or
    /// NeedsSignIn update without extra code.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(IsSignedIn), nameof(NeedsSignIn), nameof(Badge), nameof(Starting))]
    private SessionState _state;
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(Badge), nameof(IsPremium), nameof(DisplayName))]
    private AccountInfo? _account;
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(IsPremium), nameof(Badge), nameof(DisplayName))]
    private LicencePayload? _licence;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Badge))]
    private bool _online;
    [ObservableProperty] private ImageSource? _avatar;
    /// <summary>
    /// Key last requested for the player's own avatar; lets ShowOwnAvatarAsync skip repeats and
    /// drop results that arrive after a newer key was asked for.
    /// </summary>
    private string? _avatarShown;
    /// <summary>
    /// Time the checkout page was opened; RefreshAfterCheckoutAsync only polls within an hour of it
    /// and resets it once the account is premium.
    /// </summary>
    private DateTimeOffset? _checkoutOpenedAt;

    public bool IsSignedIn => State == SessionState.SignedIn;
    /// <summary>
    /// Offline counts as needing sign-in: it is only reached when the server is unreachable and no
    /// valid cached licence exists.
    /// </summary>
    public bool NeedsSignIn => State is SessionState.SignedOut or SessionState.Offline;
    public bool Starting => State == SessionState.Starting;

    /// <summary>
    /// The server account's flag wins whenever an account is loaded; otherwise the cached licence
    /// is checked at the current time, and with neither the result is false.
    /// </summary>
    public bool IsPremium => Account?.IsPremium ?? Licence is { } l
                             && Licences.IsPremiumAt(l, DateTimeOffset.UtcNow);

    /// <summary>
    /// Same precedence as IsPremium: account tier string, then licence tier at the current time,
    /// then Free.
    /// </summary>
    public Tier Tier => Account is { } a ? Tiers.Parse(a.Tier)
        : Licence is { } l ? Licences.TierAt(l, DateTimeOffset.UtcNow) : Tier.Free;

    /// <summary>
    /// A new gate is built on each read from the current Tier, so it follows account or licence
    /// changes.
    /// </summary>
    public FeatureGate Gate => new(Tier);

    /// <summary>URL du serveur (Réglages).</summary>
    public string ServerUrl => _settings.ServerUrl;

    /// <summary>
    /// For example, SignedIn with a premium tier while Online is false shows the tier name followed
    /// by " · hors ligne"; SignedOut and Offline both fall to "Non connecté".
    /// </summary>
    public string Badge => State switch
    {
        SessionState.Starting => "Connexion…",
        SessionState.SignedIn => Tiers.Name(Tier) + (Online ? "" : " · hors ligne"),
        _ => "Non connecté",
    };

    /// <summary>
    /// Falls back from the account's display name to the licence e-mail, then to "Invité" when
    /// neither is loaded.
    /// </summary>
    public string DisplayName => Account?.DisplayName ?? Licence?.Email ?? "Invité";

    /// <summary>Événement : l'état du compte a changé (nom de joueur, etc.).</summary>
    public event Action? Changed;

    public AccountSession(AppSettings settings, AppLogger log, Action saveSettings)
    {
        _settings = settings;
        _log = log;
        _saveSettings = saveSettings;
        _dir = AppPaths.DataDirectory;
        // A non-empty MELNOVEL_SERVER_URL overrides the configured server for the account client
        // only.
        var url = Environment.GetEnvironmentVariable("MELNOVEL_SERVER_URL");
        var server = url is { Length: > 0 } ? url : settings.ServerUrl;
        var http = new HttpClient { BaseAddress = new Uri(server.TrimEnd('/') + "/"),
                                    Timeout = TimeSpan.FromSeconds(90) };
        // Every account request carries the app version in three parts, for example 1.4.2.
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version",
            MainViewModel.AppVersion.ToString(3));
        _api = new AccountClient(http);
    }

    private string SessionFile => Path.Combine(_dir, "session.dat");
    private string LicenceFile => Path.Combine(_dir, "licence.json");
    private string GuestFile => Path.Combine(_dir, "guest.flag");

    private async Task ShowOwnAvatarAsync(string? key)
    {
        // The same key as last time, including null after null, does nothing.
        if (key == _avatarShown) return;
        _avatarShown = key;
        var img = await AvatarAsync(key);
        // Assigns only if no newer key was requested during the await, so a slow fetch cannot
        // overwrite a later avatar.
        if (_avatarShown == key) Avatar = img;
    }

    /// <summary>Cache disque des avatars.</summary>
    private string AvatarDir => Path.Combine(_dir, "avatars");

    private readonly Dictionary<string, ImageSource> _avatars = new();

    /// <summary>L'avatar d'un joueur (clé lowercase hex) : cache mémoire puis
    /// disque, puis serveur. Null si la clé est vide, invalide ou injoignable.</summary>
    public async Task<ImageSource?> AvatarAsync(string? key)
    {
        // The key must be exactly 32 lowercase hex characters, which also lets it be used
        // unchanged as the cache file name.
        if (string.IsNullOrEmpty(key)
            || key.Length != 32
            || !key.All(char.IsAsciiHexDigitLower)) return null;
        if (_avatars.TryGetValue(key, out var img)) return img;
        var file = Path.Combine(AvatarDir, key + ".jpg");
        byte[]? data = null;
        try
        {
            // A read error is ignored and the code falls through to a server download.
            if (File.Exists(file)) data = await File.ReadAllBytesAsync(file);
        }
        catch (IOException) { }
        if (data is null)
        {
            try
            {
                // Any AccountException here (EnsureAccessAsync may also sign the user out), I/O
                // error or permission error returns null, including a failed cache write after a
                // successful download.
                await EnsureAccessAsync();
                data = await _api.AvatarAsync(key);
                Directory.CreateDirectory(AvatarDir);
                await File.WriteAllBytesAsync(file, data);
            }
            catch (Exception ex) when (ex is AccountException or IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
        img = AvatarImages.FromBytes(data);
        // Only decoded images are kept in memory; a null decode is not stored, so the next call
        // retries from disk.
        if (img is not null) _avatars[key] = img;
        return img;
    }

    /// <summary>Envoie un avatar JPEG et le garde en cache disque.</summary>
    public async Task SetAvatarAsync(byte[] jpeg)
    {
        await EnsureAccessAsync();
        // The server returns the new key, and the file is cached under it, so AvatarAsync finds it
        // without downloading.
        var key = await _api.SetAvatarAsync(jpeg);
        try
        {
            Directory.CreateDirectory(AvatarDir);
            await File.WriteAllBytesAsync(Path.Combine(AvatarDir, key + ".jpg"), jpeg);
        }
        catch (IOException) { }
        // Replacing Account fires OnAccountChanged, which displays the new avatar.
        if (Account is not null) Account = Account with { AvatarKey = key };
    }

    public async Task RemoveAvatarAsync()
    {
        await EnsureAccessAsync();
        await _api.RemoveAvatarAsync();
        // A null key makes ShowOwnAvatarAsync set Avatar to null.
        if (Account is not null) Account = Account with { AvatarKey = null };
    }

    /// <summary>Démarrage : restaure la session en ligne, sinon garde la licence
    /// en cache (hors ligne, mais seulement si la signature est valide).</summary>
    public async Task StartAsync()
    {
        _refreshToken = LoadRefreshToken();
        if (_refreshToken is null)
        {
            // With no stored token, a leftover guest flag is removed and the user starts signed
            // out.
            if (File.Exists(GuestFile)) File.Delete(GuestFile);
            State = SessionState.SignedOut;
            return;
        }
        try
        {
            // RefreshLicenceAsync does not throw, so only the token exchange decides between the
            // two catch branches below.
            var r = await _api.RefreshAsync(_refreshToken);
            Accept(r);
            await RefreshLicenceAsync();
        }
        catch (AccountException e) when (e.Offline)
        {
            Online = false;
            var cached = LoadLicence();
            Licence = cached;
            // Offline start stays signed in only if a cached licence verifies; premium and tier
            // then come from that licence.
            State = cached is null ? SessionState.Offline : SessionState.SignedIn;
            if (cached is null) _log.Warn("account", "Serveur injoignable et aucune licence hors ligne valable");
        }
        catch (AccountException e)
        {
            // Any other server refusal means the stored token is no longer accepted, so local
            // session files are wiped.
            _log.Info("account", "Session expirée : " + e.Message);
            ClearSession();
            State = SessionState.SignedOut;
        }
    }

    public async Task LoginAsync(string email, string password)
    {
        // The email is trimmed and the machine name is sent along with the credentials.
        var r = await _api.LoginAsync(new LoginRequest(email.Trim(), password, Environment.MachineName));
        Accept(r);
        await RefreshLicenceAsync();
    }

    public async Task RegisterAsync(string email, string password, string name,
        string? referralCode = null)
    {
        // A blank referral code is sent as null; a present one is trimmed.
        var r = await _api.RegisterAsync(new RegisterRequest(email.Trim(), password, name,
            string.IsNullOrWhiteSpace(referralCode) ? null : referralCode.Trim(), true));
        Accept(r);
        await RefreshLicenceAsync();
    }

    public Task ForgotPasswordAsync(string email) => _api.ForgotPasswordAsync(email.Trim());

    public Task<PlansResponse> PlansAsync() => _api.PlansAsync();

    public async Task LogoutAsync()
    {
        if (_refreshToken is not null)
        {
            // A failed server logout is only logged; the local session is cleared either way.
            try { await _api.LogoutAsync(_refreshToken); }
            catch (AccountException e) { _log.Info("account", "Déconnexion locale uniquement : " + e.Message); }
        }
        ClearSession();
        State = SessionState.SignedOut;
    }

    /// <summary>Recharge profil + licence (après paiement, ou bouton Réglages).</summary>
    public async Task RefreshAccountAsync()
    {
        // RefreshLicenceAsync swallows its own errors, so only EnsureAccessAsync or MeAsync
        // failures propagate, and Online is set true only after both succeed.
        await EnsureAccessAsync();
        var me = await _api.MeAsync();
        Account = me;
        await RefreshLicenceAsync();
        Online = true;
    }

    public async Task ResendVerificationAsync()
    {
        await EnsureAccessAsync();
        await _api.ResendVerificationAsync();
    }

    public async Task ChangePasswordAsync(string current, string next)
    {
        await EnsureAccessAsync();
        await _api.ChangePasswordAsync(new ChangePasswordRequest(current, next));
    }

    public async Task DeleteAccountAsync(string password)
    {
        await EnsureAccessAsync();
        await _api.DeleteAccountAsync(password);
        // Local state is cleared only after the server accepts the deletion; a failure leaves the
        // session intact.
        ClearSession();
        State = SessionState.SignedOut;
    }

    public async Task<CoachAnswer> AskCoachAsync(CoachAskRequest request)
    {
        // Like every server call below, access is renewed first, so any of them can sign the user
        // out if the refresh is rejected.
        await EnsureAccessAsync();
        return await _api.AskCoachAsync(request);
    }
    public async Task<CoachStreamReader> OpenCoachStreamAsync(CoachAskRequest request,
        CancellationToken ct = default)
    {
        await EnsureAccessAsync();
        return await _api.OpenCoachStreamAsync(request, ct);
    }

    /// <summary>Synthèse vocale d'un texte par le serveur.</summary>
    public async Task<byte[]> SpeakAsync(string text, string? voice)
    {
        await EnsureAccessAsync();
        return await _api.SpeakAsync(new SpeakRequest(text, voice));
    }

    /// <summary>Envoie une session terminée au serveur.</summary>
    public async Task ReportProgressAsync(ProgressReport r)
    {
        await EnsureAccessAsync();
        await _api.ReportProgressAsync(r);
    }

    /// <summary>Informations sur la sauvegarde de progression.</summary>
    public async Task<SyncInfoResponse> SyncInfoAsync()
    {
        await EnsureAccessAsync();
        return await _api.SyncInfoAsync();
    }

    public async Task<byte[]> SyncDownloadAsync()
    {
        await EnsureAccessAsync();
        return await _api.SyncDownloadAsync();
    }

    /// <summary>Envoie la sauvegarde de progression ; renvoie la version du serveur.</summary>
    public async Task<long> SyncUploadAsync(byte[] data, long baseVersion, string device)
    {
        await EnsureAccessAsync();
        return await _api.SyncUploadAsync(data, baseVersion, device);
    }

    public async Task<LeagueResponse> LeagueAsync()
    {
        await EnsureAccessAsync();
        return await _api.LeagueAsync();
    }

    public async Task<ReferralInfo> ReferralAsync()
    {
        await EnsureAccessAsync();
        return await _api.ReferralAsync();
    }

    public async Task<LiveState> LiveStateAsync(long? version = null, bool wait = false)
    {
        await EnsureAccessAsync();
        return await _api.LiveStateAsync(version, wait);
    }
    public async Task RegisterLiveAsync(string pseudonym)
    {
        await EnsureAccessAsync();
        await _api.RegisterLiveAsync(pseudonym);
    }
    public async Task UnregisterLiveAsync()
    {
        await EnsureAccessAsync();
        await _api.UnregisterLiveAsync();
    }
    public async Task LiveActAsync(LiveActRequest r)
    {
        await EnsureAccessAsync();
        await _api.LiveActAsync(r);
    }
    public async Task LiveReactAsync(string emoji)
    {
        await EnsureAccessAsync();
        await _api.LiveReactAsync(emoji);
    }
    public async Task LiveBackAsync()
    {
        await EnsureAccessAsync();
        await _api.LiveBackAsync();
    }

    public async Task<LeagueResponse> JoinLeagueAsync(string pseudonym)
    {
        await EnsureAccessAsync();
        return await _api.JoinLeagueAsync(pseudonym);
    }

    public async Task<LeagueResponse> LeagueProgressAsync(LeagueProgressRequest r)
    {
        await EnsureAccessAsync();
        return await _api.LeagueProgressAsync(r);
    }

    public async Task LeaveLeagueAsync()
    {
        await EnsureAccessAsync();
        await _api.LeaveLeagueAsync();
    }

    /// <summary>Ouvre la page de paiement du plan choisi.</summary>
    public async Task OpenCheckoutAsync(string plan)
    {
        await EnsureAccessAsync();
        var url = (await _api.CheckoutAsync(plan)).Url;
        // An empty URL opens no browser; the account and licence are simply reloaded.
        if (string.IsNullOrEmpty(url)) { await RefreshAccountAsync(); return; }
        OpenBrowser(url);
        // Set only after the browser launched, so a rejected URL starts no polling window.
        _checkoutOpenedAt = DateTimeOffset.UtcNow;
    }

    public async Task RefreshAfterCheckoutAsync()
    {
        // For example, a checkout opened 30 minutes ago by a non-premium account triggers a
        // reload; after 61 minutes, or once premium, nothing happens.
        if (_checkoutOpenedAt is not { } opened
            || DateTimeOffset.UtcNow - opened > TimeSpan.FromHours(1)
            || Account?.IsPremium == true)
        {
            return;
        }
        try { await RefreshAccountAsync(); }
        catch (AccountException e) { _log.Info("account", "Actualisation après paiement : " + e.Message); }
        if (Account?.IsPremium == true) _checkoutOpenedAt = null;
    }

    public async Task OpenPortalAsync()
    {
        await EnsureAccessAsync();
        OpenBrowser((await _api.PortalAsync()).Url);
    }

    private static void OpenBrowser(string url)
    {
        // Only http and https addresses are handed to the shell; anything else raises an
        // AccountException before a process starts.
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            throw new AccountException("error", "Adresse de paiement invalide.", null);
        }
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    // --- Internes ---
    private void Accept(TokenResponse t)
    {
        // Tokens are stored before Account changes, because the change hook loads the avatar
        // through EnsureAccessAsync, which needs them in place.
        _api.AccessToken = t.AccessToken;
        _accessExpires = t.AccessExpiresAt;
        _refreshToken = t.RefreshToken;
        SaveRefreshToken(t.RefreshToken);
        if (File.Exists(GuestFile)) File.Delete(GuestFile);
        Account = t.Account;
        Online = true;
        // State is set last, so Changed observers see account and tokens already updated.
        State = SessionState.SignedIn;
    }

    /// <summary>Renouvelle le jeton d'accès s'il manque ou expire dans moins
    /// de deux minutes.</summary>
    private async Task EnsureAccessAsync()
    {
        if (_refreshToken is null)
            throw new AccountException("invalid_session", "Connectez-vous d'abord.", null);
        // For example, a token expiring in 90 seconds is renewed, while one expiring in five
        // minutes is reused.
        if (_api.AccessToken is not null
            && _accessExpires > DateTimeOffset.UtcNow.AddMinutes(2)) return;
        try
        {
            var t = await _api.RefreshAsync(_refreshToken);
            Accept(t);
        }
        catch (AccountException e) when (!e.Offline)
        {
            // An offline failure propagates without touching the session; any other refusal clears
            // it and signs out before rethrowing.
            ClearSession();
            State = SessionState.SignedOut;
            throw;
        }
    }

    /// <summary>Récupère la clé de signature du serveur (une fois) et la licence
    /// courante. Échec non bloquant : la licence en cache reste valable jusqu'à
    /// son expiration.</summary>
    private async Task RefreshLicenceAsync()
    {
        try
        {
            // The public key is fetched only while the setting is blank, from the ServerUrl
            // setting with a separate 10-second client, then saved.
            if (string.IsNullOrWhiteSpace(_settings.LicencePublicKeyPem))
            {
                using var http = new HttpClient
                {
                    BaseAddress = new Uri(ServerUrl.TrimEnd('/') + "/"),
                    Timeout = TimeSpan.FromSeconds(10),
                };
                _settings.LicencePublicKeyPem =
                    await http.GetStringAsync("api/licence/public-key");
                _saveSettings();
            }
            var signed = await _api.LicenceAsync();
            var payload = Licences.Verify(signed, _settings.LicencePublicKeyPem,
                DateTimeOffset.UtcNow);
            // A licence that fails verification is not written, and the current Licence value is
            // kept.
            if (payload is null)
            {
                _log.Warn("account", "Licence reçue invalide (clé du serveur changée ?)");
                return;
            }
            // Only verified licences reach disk, so LoadLicence can rely on re-verifying what it
            // reads.
            File.WriteAllText(LicenceFile, JsonSerializer.Serialize(signed, Licences.Json));
            Licence = payload;
        }
        catch (Exception e) when (e is AccountException or HttpRequestException
                                  or TaskCanceledException or IOException)
        {
            _log.Warn("account", "Licence non renouvelée : " + e.Message);
        }
    }

    private LicencePayload? LoadLicence()
    {
        try
        {
            // Without a saved public key the cached licence cannot be checked and is ignored.
            if (!File.Exists(LicenceFile) || string.IsNullOrWhiteSpace(_settings.LicencePublicKeyPem))
                return null;
            var signed = JsonSerializer.Deserialize<SignedLicence>(File.ReadAllText(LicenceFile), Licences.Json);
            // Verification uses the current time, so the cached licence is checked against now
            // rather than accepted as stored.
            return signed is null ? null
                : Licences.Verify(signed, _settings.LicencePublicKeyPem, DateTimeOffset.UtcNow);
        }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    private void SaveRefreshToken(string token)
    {
        // CurrentUser scope means only the same Windows user can decrypt the stored token.
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null,
            DataProtectionScope.CurrentUser);
        File.WriteAllBytes(SessionFile, bytes);
    }

    private string? LoadRefreshToken()
    {
        try
        {
            if (!File.Exists(SessionFile)) return null;
            // A missing, unreadable or undecryptable file yields null, which StartAsync treats as
            // signed out.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(SessionFile), null,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception e) when (e is CryptographicException or IOException) { return null; }
    }

    private void ClearSession()
    {
        _api.AccessToken = null;
        _refreshToken = null;
        Account = null;
        Licence = null;
        // The guest flag is left in place here; only the token and licence files are removed.
        foreach (var f in new[] { SessionFile, LicenceFile })
        {
            if (File.Exists(f)) File.Delete(f);
        }
    }

    /// <summary>
    /// Changed fires on every State change, including repeated sign-outs that set SignedOut again.
    /// </summary>
    partial void OnStateChanged(SessionState value) => Changed?.Invoke();
    partial void OnAccountChanged(AccountInfo? value)
    {
        Changed?.Invoke();
        // Fire-and-forget: the own avatar follows the account's key, and a null account clears it.
        _ = ShowOwnAvatarAsync(value?.AvatarKey);
    }
}
