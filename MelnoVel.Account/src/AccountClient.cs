/*
 * Wraps the MelnoVel account HTTP API. Each public method maps to one relative endpoint and goes
 * through one of four request paths: Send for JSON in and out, RawAsync for raw byte bodies,
 * SpeakAsync for audio, and OpenCoachStreamAsync for a streamed text answer. Every path adds the
 * current AccessToken as a Bearer header whenever it is set. Network failures and HttpClient
 * timeouts become an AccountException with code "offline" unless the caller's own token was
 * cancelled. Non-success statuses become an AccountException built from the server's JSON error
 * body when that body parses.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelnoVel.Account;

/// <summary>Erreur de l'espace compte, avec un code machine et un message utilisateur.</summary>
public sealed class AccountException : Exception
{
    /// <summary>
    /// Status stays null for the offline errors raised when no response arrived; every error built
    /// from a response passes its status code. Offline compares only Code, so a server-supplied
    /// "offline" code also reads as offline.
    /// </summary>
    public AccountException(string code, string message, HttpStatusCode? status = null)
        : base(message)
    {
        Code = code;
        Status = status;
    }

    /// <summary>Code d'erreur (<c>unauthorized</c>, <c>offline</c>, <c>error</c> ou celui fourni par le serveur).</summary>
    public string Code { get; }

    /// <summary>Statut HTTP de la réponse, ou <c>null</c> si le serveur était injoignable.</summary>
    public HttpStatusCode? Status { get; }

    /// <summary>Vrai lorsque le serveur MelnoVel n'a pas pu être joint.</summary>
    public bool Offline => Code == "offline";
}

/// <summary>Client de l'espace compte MelnoVel (API <c>POST/GET/PUT/DELETE /api/…</c>).</summary>
public sealed class AccountClient
{
    /// <summary>
    /// Web defaults write property names in camelCase and match them case-insensitively on read.
    /// The same options serve request bodies, responses and ApiError bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    /// <summary>
    /// The client keeps this HttpClient for every request and never disposes it. Relative paths
    /// such as "api/me" resolve against the HttpClient's BaseAddress.
    /// </summary>
    public AccountClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Jeton d'accès courant, ajouté comme <c>Authorization: Bearer</c> aux requêtes authentifiées.</summary>
    public string? AccessToken { get; set; }

    // --- Authentification ---

    public Task<TokenResponse> RegisterAsync(RegisterRequest r, CancellationToken ct = default)
        => Send<TokenResponse>(HttpMethod.Post, "api/auth/register", r, ct);

    /// <summary>
    /// Nothing in this class copies the returned tokens into AccessToken, so the caller must do
    /// that before any authenticated call.
    /// </summary>
    public Task<TokenResponse> LoginAsync(LoginRequest r, CancellationToken ct = default)
        => Send<TokenResponse>(HttpMethod.Post, "api/auth/login", r, ct);

    /// <summary>
    /// The refresh token travels in a JSON body wrapped in RefreshRequest, the same shape that
    /// LogoutAsync sends.
    /// </summary>
    public Task<TokenResponse> RefreshAsync(string refreshToken, CancellationToken ct = default)
        => Send<TokenResponse>(HttpMethod.Post, "api/auth/refresh", new RefreshRequest(refreshToken), ct);

    /// <summary>
    /// Send&lt;object?&gt; reads no success body; the task completes on any success status and
    /// throws AccountException otherwise.
    /// </summary>
    public Task LogoutAsync(string refreshToken, CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/auth/logout", new RefreshRequest(refreshToken), ct);

    /// <summary>
    /// A null body sends no content at all, so the account is identified only by the Bearer header.
    /// </summary>
    public Task ResendVerificationAsync(CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/auth/resend-verification", null, ct);

    public Task ForgotPasswordAsync(string email, CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/auth/forgot-password", new EmailRequest(email), ct);

    public Task ResetPasswordAsync(ResetPasswordRequest r, CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/auth/reset-password", r, ct);

    public Task VerifyEmailAsync(string token, CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/auth/verify-email", new TokenRequest(token), ct);

    public Task ChangePasswordAsync(ChangePasswordRequest r, CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/me/password", r, ct);

    // --- Compte & licence ---

    public Task<AccountInfo> MeAsync(CancellationToken ct = default)
        => Send<AccountInfo>(HttpMethod.Get, "api/me", null, ct);

    public Task<ReferralInfo> ReferralAsync(CancellationToken ct = default)
        => Send<ReferralInfo>(HttpMethod.Get, "api/referral", null, ct);

    /// <summary>
    /// Deletion uses POST with the password in a JSON body rather than the DELETE verb.
    /// </summary>
    public Task DeleteAccountAsync(string password, CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/me/delete", new DeleteAccountRequest(password), ct);

    public Task<SignedLicence> LicenceAsync(CancellationToken ct = default)
        => Send<SignedLicence>(HttpMethod.Get, "api/licence", null, ct);

    public Task<UrlResponse> CheckoutAsync(string plan, CancellationToken ct = default)
        => Send<UrlResponse>(HttpMethod.Post, "api/billing/checkout", new CheckoutRequest(plan), ct);

    // --- Coach IA ---

    public Task<CoachAnswer> AskCoachAsync(CoachAskRequest r, CancellationToken ct = default)
        => Send<CoachAnswer>(HttpMethod.Post, "api/coach/ask", r, ct);

    /// <summary>
    /// Pose une question au coach en streaming : ouvre la réponse (quota restant inclus) et retourne le lecteur
    /// de morceaux de texte. Lève une <see cref="AccountException"/> avant la lecture pour un serveur injoignable ou une erreur.
    /// </summary>
    public async Task<CoachStreamReader> OpenCoachStreamAsync(CoachAskRequest r, CancellationToken ct = default)
    {
        // The request is disposed when this method returns, while the response stays open for
        // streaming.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/coach/stream")
        {
            Content = JsonContent.Create(r, options: Json),
        };
        if (AccessToken != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        HttpResponseMessage res;
        // HttpRequestException covers connection failures and TaskCanceledException covers the
        // HttpClient timeout. Both become "offline" only while ct is not cancelled, so a caller's
        // own cancellation still surfaces as a cancellation exception.
        try
        {
            // ResponseHeadersRead : on obtient la main dès les en-têtes et on lit le corps au fil de l'eau.
            res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            throw new AccountException("offline", "Le serveur MelnoVel est injoignable. Vérifiez votre connexion internet.");
        }
        // On failure the response is disposed here and its body is tried as ApiError. Unlike Send,
        // a 401 or 429 gets no special code or message here: with an unreadable body a 503 yields
        // code "error" and "Erreur du serveur (503).".
        if (!res.IsSuccessStatusCode)
        {
            using (res)
            {
                ApiError? err = null;
                try { err = await res.Content.ReadFromJsonAsync<ApiError>(Json, ct); } catch { }
                throw new AccountException(err?.Code ?? "error", err?.Message ?? $"Erreur du serveur ({(int)res.StatusCode}).", res.StatusCode);
            }
        }
        // Only the first header value is read. "X-Coach-Remaining: 7" gives 7, while a missing
        // header or a value such as "abc" leaves null.
        int? remaining = null;
        if (res.Headers.TryGetValues("X-Coach-Remaining", out var vals) && int.TryParse(System.Linq.Enumerable.FirstOrDefault(vals), out var n))
            remaining = n;
        // On success the response is not disposed here. Ownership passes to Read, whose finally
        // disposes it once enumeration ends or the started enumerator is disposed.
        return new CoachStreamReader(remaining, Read(res, ct));
    }

    /// <summary>
    /// EnumeratorCancellation lets a token given through WithCancellation reach this loop together
    /// with the one passed from OpenCoachStreamAsync.
    /// </summary>
    private static async IAsyncEnumerable<string> Read(HttpResponseMessage res, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        try
        {
            var stream = await res.Content.ReadAsStreamAsync(ct);
            using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
            // Chunks hold at most 512 characters. StreamReader's UTF-8 decoder carries incomplete
            // byte sequences over to the next read, so an "é" split across two network reads still
            // arrives whole.
            var buffer = new char[512];
            int n;
            // ReadAsync returns 0 only at the end of the stream, which ends the loop and runs the
            // finally.
            while ((n = await reader.ReadAsync(buffer.AsMemory(), ct)) > 0)
                yield return new string(buffer, 0, n);
        }
        finally
        {
            res.Dispose();
        }
    }

    /// <summary>Synthèse vocale premium : envoie le texte, reçoit l'audio.</summary>
    public async Task<byte[]> SpeakAsync(SpeakRequest r, CancellationToken ct = default)
    {
        // Follows the same steps as RawAsync, but with a JSON body and a shorter offline message.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/coach/speak")
        {
            Content = JsonContent.Create(r, options: Json),
        };
        if (AccessToken != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        HttpResponseMessage res;
        try
        {
            // The default completion option buffers the whole audio response before returning,
            // unlike the coach stream.
            res = await _http.SendAsync(req, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            throw new AccountException("offline", "Le serveur MelnoVel est injoignable.");
        }
        using (res)
        {
            // The success body is returned as raw audio bytes without any format check.
            if (res.IsSuccessStatusCode)
                return await res.Content.ReadAsByteArrayAsync(ct);
            ApiError? err = null;
            try { err = await res.Content.ReadFromJsonAsync<ApiError>(Json, ct); } catch { }
            throw new AccountException(err?.Code ?? "error", err?.Message ?? $"Erreur du serveur ({(int)res.StatusCode}).", res.StatusCode);
        }
    }

    // --- Ligue multijoueurs ---

    public Task<LeagueResponse> LeagueAsync(CancellationToken ct = default)
        => Send<LeagueResponse>(HttpMethod.Get, "api/league", null, ct);

    public Task<LeagueResponse> JoinLeagueAsync(string pseudonym, CancellationToken ct = default)
        => Send<LeagueResponse>(HttpMethod.Post, "api/league/join", new LeagueJoinRequest(pseudonym), ct);

    public Task<LeagueResponse> LeagueProgressAsync(LeagueProgressRequest r, CancellationToken ct = default)
        => Send<LeagueResponse>(HttpMethod.Post, "api/league/progress", r, ct);

    public Task LeaveLeagueAsync(CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/league/leave", null, ct);

    /// <summary>Envoie une image JPEG en tant que photo de profil. Retourne la clé serveur de l'image.</summary>
    public async Task<string> SetAvatarAsync(byte[] jpeg, CancellationToken ct = default)
    {
        // The JPEG bytes are sent unchanged; ContentType goes on the content headers because it is
        // a content header, not a request header.
        using var req = new HttpRequestMessage(HttpMethod.Put, "api/me/avatar") { Content = new ByteArrayContent(jpeg) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        var data = await RawAsync(req, ct);
        // A response without "avatarKey" throws KeyNotFoundException from GetProperty rather than
        // AccountException. Only a JSON null value reaches the AccountException fallback.
        using var doc = JsonDocument.Parse(data);
        return doc.RootElement.GetProperty("avatarKey").GetString() ?? throw new AccountException("error", "Réponse du serveur inattendue.");
    }

    public Task RemoveAvatarAsync(CancellationToken ct = default)
        => Send<object?>(HttpMethod.Delete, "api/me/avatar", null, ct);

    /// <summary>Télécharge l'image d'un avatar par sa clé.</summary>
    public async Task<byte[]> AvatarAsync(string key, CancellationToken ct = default)
    {
        // Escaping keeps the key in one path segment: a key "a/b" becomes "api/avatars/a%2Fb".
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/avatars/" + Uri.EscapeDataString(key));
        return await RawAsync(req, ct);
    }

    /// <summary>Exécute une requête HTTP et retourne le corps brut, ou lève une erreur typée.</summary>
    private async Task<byte[]> RawAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // Serves avatar and sync calls, which exchange raw bytes instead of JSON models. The
        // caller's request must not already be sent, because its headers are still changed here.
        if (AccessToken != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        HttpResponseMessage res;
        try
        {
            res = await _http.SendAsync(req, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            throw new AccountException("offline", "Le serveur MelnoVel est injoignable. Vérifiez votre connexion internet.");
        }
        using (res)
        {
            // The whole body is returned on success and may be empty; SyncInfoAsync and
            // SyncDownloadAsync depend on that.
            if (res.IsSuccessStatusCode)
                return await res.Content.ReadAsByteArrayAsync(ct);
            ApiError? err = null;
            // The code falls back to "error" for every status, including 401, when the body is not
            // an ApiError.
            try { err = await res.Content.ReadFromJsonAsync<ApiError>(Json, ct); } catch { }
            throw new AccountException(err?.Code ?? "error", err?.Message ?? $"Erreur du serveur ({(int)res.StatusCode}).", res.StatusCode);
        }
    }

    // --- Live multijoueur ---

    public Task<LiveState> LiveStateAsync(long? version = null, bool wait = false, CancellationToken ct = default)
        => Send<LiveState>(HttpMethod.Get, version is long v ? $"api/live/state?v={v}&wait={(wait ? "true" : "false")}" : "api/live/state", null, ct);

    public Task RegisterLiveAsync(string pseudonym, CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/live/register", new LiveRegisterRequest(pseudonym), ct);

    public Task UnregisterLiveAsync(CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/live/unregister", null, ct);

    public Task LiveActAsync(LiveActRequest r, CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/live/act", r, ct);

    /// <summary>
    /// The emoji string is sent as given inside LiveReactRequest, with no check here.
    /// </summary>
    public Task LiveReactAsync(string emoji, CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/live/react", new LiveReactRequest(emoji), ct);

    public Task LiveBackAsync(CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/live/back", null, ct);

    // --- Synchronisation ---

    /// <summary>Disponibilité de la synchronisation et version cloud, ou <c>null</c> si la réponse est vide.</summary>
    public async Task<SyncInfoResponse?> SyncInfoAsync(CancellationToken ct = default)
    {
        // An empty success body maps to null. Any other body must deserialize as SyncInfoResponse,
        // or JsonSerializer throws.
        var data = await RawAsync(new HttpRequestMessage(HttpMethod.Get, "api/me/sync"), ct);
        return data.Length == 0 ? null : JsonSerializer.Deserialize<SyncInfoResponse>(data, Json);
    }

    /// <summary>Instantané compressé de la session compte, ou vide si aucun cloud.</summary>
    public Task<byte[]> SyncDownloadAsync(CancellationToken ct = default)
        => RawAsync(new HttpRequestMessage(HttpMethod.Get, "api/me/sync/data"), ct);

    /// <summary>Envoie un instantané compressé ; retourne la nouvelle version.</summary>
    public async Task<long> SyncUploadAsync(byte[] data, long baseVersion, string device, CancellationToken ct = default)
    {
        // The base version and device go in the query string, and the device name is escaped. For
        // example, base 12 and device "PC de salon" give "?base=12&device=PC%20de%20salon".
        using var req = new HttpRequestMessage(HttpMethod.Put, $"api/me/sync?base={baseVersion}&device={Uri.EscapeDataString(device)}")
        {
            Content = new ByteArrayContent(data),
        };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
        // The new version is read from the JSON response; an empty or non-JSON body throws
        // JsonException.
        return JsonSerializer.Deserialize<SyncUploadResponse>(await RawAsync(req, ct), Json)!.Version;
    }

    public Task ReportProgressAsync(ProgressReport r, CancellationToken ct = default)
        => Send<object?>(HttpMethod.Post, "api/me/progress", r, ct);

    public Task<PlansResponse> PlansAsync(CancellationToken ct = default)
        => Send<PlansResponse>(HttpMethod.Get, "api/plans", null, ct);

    /// <summary>Demande l'adresse du portail de facturation.</summary>
    public Task<UrlResponse> PortalAsync(CancellationToken ct = default)
        => Send<UrlResponse>(HttpMethod.Post, "api/billing/portal", null, ct);

    /// <summary>
    /// Shared JSON path: it builds the request, adds the token, sends, then either deserializes the
    /// body into T or turns the failure into an AccountException.
    /// </summary>
    private async Task<T?> Send<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        // Serializing with body.GetType() writes the members of the runtime type, not just those
        // of the declared object type.
        if (body != null)
            req.Content = JsonContent.Create(body, body.GetType(), options: Json);
        if (AccessToken != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        HttpResponseMessage res;
        try
        {
            res = await _http.SendAsync(req, ct);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            throw new AccountException("offline", "Le serveur MelnoVel est injoignable. Vérifiez votre connexion internet.");
        }
        using (res)
        {
            // When T is object (as for Send<object?>) or the status is 204, default is returned
            // without reading the body. Otherwise the body must deserialize as T.
            if (res.IsSuccessStatusCode)
                return typeof(T) == typeof(object) || res.StatusCode == HttpStatusCode.NoContent
                    ? default
                    : await res.Content.ReadFromJsonAsync<T>(Json, ct);
            // Error fallbacks apply only when ApiError parsing fails or leaves a field null. A 401
            // gets code "unauthorized" and a 429 gets the retry message, while any other status
            // gets "error" and, for example, "Erreur du serveur (500).".
            ApiError? err = null;
            try { err = await res.Content.ReadFromJsonAsync<ApiError>(Json, ct); } catch { }
            throw new AccountException(
                err?.Code ?? (res.StatusCode == HttpStatusCode.Unauthorized ? "unauthorized" : "error"),
                err?.Message ?? (res.StatusCode == HttpStatusCode.TooManyRequests
                    ? "Trop de tentatives : réessayez dans une minute."
                    : $"Erreur du serveur ({(int)res.StatusCode})."),
                res.StatusCode);
        }
    }
}
