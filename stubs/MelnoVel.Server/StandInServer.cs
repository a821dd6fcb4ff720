// Stand-in : les points d'accès du serveur de remplacement (API minimale, JSON JsonSerializerDefaults.Web).
using System.Text;
using MelnoVel.Account;
using Microsoft.AspNetCore.Mvc;

namespace MelnoVel.Server;

public static class StandInServer
{
    /// <summary>Construit le serveur ; l'adresse vient de <c>--urls</c> ou d'<c>ASPNETCORE_URLS</c>.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<StandInState>();
        var app = builder.Build();
        Map(app, app.Services.GetRequiredService<StandInState>(), app.Configuration["MelnoVel:PublicUrl"]);
        return app;
    }

    /// <summary>Démarre le serveur dans le processus sur une adresse donnée (port 0 : un port libre, lu dans <c>Urls</c>).</summary>
    public static async Task<WebApplication> StartAsync(string url)
    {
        var app = Build(["--urls", url]);
        await app.StartAsync();
        return app;
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new ApiError(code, message), statusCode: status);

    private static readonly string[] Open =
    [
        "/api/auth/register", "/api/auth/login", "/api/auth/refresh", "/api/auth/logout",
        "/api/auth/forgot-password", "/api/licence/public-key", "/api/plans", "/api/avatars",
    ];

    private static void Map(WebApplication app, StandInState s, string? publicUrl)
    {
        string Base(HttpContext c) => publicUrl?.TrimEnd('/') ?? $"{c.Request.Scheme}://{c.Request.Host}";

        // Jeton Bearer exigé partout sous api/ sauf l'inscription, la connexion et le renouvellement
        // (qui ignorent un jeton d'accès expiré) et les ressources publiques.
        app.Use(async (c, next) =>
        {
            if (c.Request.Path.StartsWithSegments("/api") && !Open.Any(p => c.Request.Path.StartsWithSegments(p)))
            {
                StandInUser? u;
                lock (s) u = s.Caller(c);
                if (u is null)
                {
                    await Error(401, "unauthorized", "Session expirée : reconnectez-vous.").ExecuteAsync(c);
                    return;
                }
                c.Items[nameof(StandInUser)] = u;
            }
            await next(c);
        });

        app.MapGet("/health", () => "ok");
        app.MapGet("/download/version.json", (HttpContext c) => new
        {
            version = "0.0.0",
            url = Base(c) + "/download/",
            notes = "Serveur de remplacement : aucune mise à jour publiée.",
        });
        app.MapGet("/billing", () => Results.Text("Serveur de remplacement : aucun paiement, aucun abonnement à gérer.", "text/plain; charset=utf-8"));

        // --- Authentification et compte ---
        app.MapPost("/api/auth/register", (RegisterRequest r) =>
        {
            if (!AccountRules.IsEmail(r.Email)) return Error(400, "invalid_email", "Adresse e-mail invalide.");
            if (AccountRules.CheckPassword(r.Password) is { } weak) return Error(400, "weak_password", weak);
            if (!r.AcceptTerms) return Error(400, "terms_required", "Acceptez les conditions d'utilisation pour créer un compte.");
            var email = AccountRules.Normalize(r.Email);
            lock (s)
            {
                if (s.Users.ContainsKey(email)) return Error(409, "email_taken", "Un compte existe déjà avec cette adresse.");
                var u = new StandInUser
                {
                    Email = email,
                    DisplayName = string.IsNullOrWhiteSpace(r.DisplayName) ? email.Split('@')[0] : r.DisplayName.Trim(),
                    PasswordHash = StandInState.Hash(r.Password),
                };
                s.Users[email] = u;
                if (s.Users.Values.FirstOrDefault(x => x.ReferralCode == r.ReferralCode?.Trim().ToUpperInvariant()) is { } sponsor && sponsor != u)
                    sponsor.Invited++;
                return Results.Ok(s.Issue(u));
            }
        });
        app.MapPost("/api/auth/login", (LoginRequest r) =>
        {
            lock (s)
                return s.Users.TryGetValue(AccountRules.Normalize(r.Email), out var u) && u.PasswordHash == StandInState.Hash(r.Password)
                    ? Results.Ok(s.Issue(u))
                    : Error(401, "invalid_credentials", "Adresse e-mail ou mot de passe incorrect.");
        });
        app.MapPost("/api/auth/refresh", (RefreshRequest r) =>
        {
            lock (s)
            {
                // Jeton tournant : l'ancien ne sert qu'une fois.
                if (!s.Refresh.Remove(r.RefreshToken, out var t) || t.Expires <= DateTimeOffset.UtcNow)
                    return Error(401, "invalid_refresh", "Session expirée : reconnectez-vous.");
                return Results.Ok(s.Issue(t.User));
            }
        });
        app.MapPost("/api/auth/logout", (RefreshRequest r) =>
        {
            lock (s) s.Refresh.Remove(r.RefreshToken);
            return Results.NoContent();
        });
        app.MapPost("/api/auth/forgot-password", (EmailRequest _) => Results.NoContent());
        app.MapPost("/api/auth/resend-verification", () => Results.NoContent());

        app.MapGet("/api/me", (StandInUser u) => { lock (s) return s.Info(u); });
        app.MapPost("/api/me/password", (StandInUser u, ChangePasswordRequest r) =>
        {
            if (AccountRules.CheckPassword(r.NewPassword) is { } weak) return Error(400, "weak_password", weak);
            lock (s)
            {
                if (u.PasswordHash != StandInState.Hash(r.CurrentPassword)) return Error(400, "wrong_password", "Mot de passe actuel incorrect.");
                u.PasswordHash = StandInState.Hash(r.NewPassword);
            }
            return Results.NoContent();
        });
        app.MapPost("/api/me/delete", (StandInUser u, DeleteAccountRequest r) =>
        {
            lock (s)
            {
                if (u.PasswordHash != StandInState.Hash(r.Password)) return Error(400, "wrong_password", "Mot de passe incorrect.");
                s.Remove(u);
            }
            return Results.NoContent();
        });
        app.MapGet("/api/referral", (HttpContext c, StandInUser u) =>
        {
            lock (s)
                return new ReferralInfo(u.ReferralCode, $"{Base(c)}/inscription?parrain={u.ReferralCode}", u.Invited, 0, 0, 0, 12, 0);
        });

        // --- Facturation (aucun paiement) et licence (jamais délivrée) ---
        app.MapGet("/api/plans", () => new PlansResponse(0, Plans.Paid
            .Select(p => new PlanInfo(p, Plans.Name(p), Tiers.Price(Plans.PriceOf(p)), Tiers.Id(Plans.TierOf(p)), Plans.IsYearly(p))).ToList()));
        // Checkout here answers an empty URL, so no payment page can open and every account keeps
        // the tier it already has.
        app.MapPost("/api/billing/checkout", (CheckoutRequest _) => new UrlResponse(""));
        app.MapPost("/api/billing/portal", (HttpContext c) => new UrlResponse(Base(c) + "/billing"));
        app.MapGet("/api/licence", () => Error(404, "no_licence", "Ce serveur ne délivre pas de licence."));
        app.MapGet("/api/licence/public-key", () => Results.NotFound());

        // --- Coach : pas de modèle de langage, la réponse recompose la question et les faits reçus ---
        IResult? TakeQuestion(StandInUser u, CoachAskRequest r)
        {
            if (string.IsNullOrWhiteSpace(r.Question) || r.Question.Length > CoachLimits.MaxQuestionLength)
                return Error(400, "invalid_question", $"La question doit compter de 1 à {CoachLimits.MaxQuestionLength} caractères.");
            if (r.Context?.Length > CoachLimits.MaxContextLength)
                return Error(400, "context_too_long", "Le contexte envoyé au coach est trop long.");
            lock (s)
            {
                if (s.CoachLeft(u) == 0)
                    return Error(429, "coach_quota", $"Vous avez utilisé vos {Tiers.Limits(u.Tier).CoachPerMonth} questions au coach ce mois-ci.");
                u.CoachUsed++;
            }
            return null;
        }
        static string Answer(CoachAskRequest r)
        {
            var b = new StringBuilder(r.Mental ? "Côté mental, vous demandez" : "Vous demandez").Append($" : « {r.Question.Trim()} ».");
            if (r.Facts is { Count: > 0 } facts) b.Append(" Les faits calculés par le logiciel : ").Append(string.Join(" ; ", facts)).Append('.');
            return b.Append(" (Coach de remplacement : aucun modèle de langage ne répond sur ce serveur.)").ToString();
        }
        app.MapPost("/api/coach/ask", (StandInUser u, CoachAskRequest r) =>
        {
            if (TakeQuestion(u, r) is { } refused) return refused;
            lock (s) return Results.Ok(new CoachAnswer(Answer(r), s.CoachLeft(u)));
        });
        app.MapPost("/api/coach/stream", async (HttpContext c, StandInUser u, CoachAskRequest r) =>
        {
            if (TakeQuestion(u, r) is { } refused) return refused;
            lock (s) c.Response.Headers["X-Coach-Remaining"] = s.CoachLeft(u).ToString();
            c.Response.ContentType = "text/plain; charset=utf-8";
            // Texte brut en trois morceaux d'octets (un caractère peut être coupé entre deux morceaux).
            var bytes = Encoding.UTF8.GetBytes(Answer(r));
            foreach (var part in bytes.Chunk(bytes.Length / 3 + 1))
            {
                await c.Response.Body.WriteAsync(part);
                await c.Response.Body.FlushAsync();
            }
            return Results.Empty;
        });

        // --- Ligue de la semaine ---
        app.MapGet("/api/league", (StandInUser u) => { lock (s) return s.League(u); });
        app.MapPost("/api/league/join", (StandInUser u, LeagueJoinRequest r) =>
        {
            if (!LeagueRules.ValidPseudonym(r.Pseudonym))
                return Error(400, "invalid_pseudonym", "Pseudonyme : 3 à 20 caractères (lettres, chiffres, espaces, - _ .).");
            lock (s)
            {
                if (s.Users.Values.Any(x => x != u && string.Equals(x.Pseudonym, r.Pseudonym, StringComparison.OrdinalIgnoreCase)))
                    return Error(409, "pseudonym_taken", "Ce pseudonyme est déjà pris.");
                u.Pseudonym = r.Pseudonym;
                return Results.Ok(s.League(u));
            }
        });
        app.MapPost("/api/league/progress", (StandInUser u, LeagueProgressRequest r) =>
        {
            lock (s)
            {
                if (u.Pseudonym is null) return Results.Ok(s.League(u));
                // Totaux de la semaine plafonnés : le logiciel ne peut pas gonfler son score.
                var exercises = Math.Clamp(r.Exercises, 0, LeagueRules.MaxExercisesPerWeek);
                var wins = Math.Clamp(r.TournamentWins, 0, LeagueRules.MaxWinsPerWeek);
                var points = Math.Clamp(r.Points, 0, exercises * LeagueRules.MaxPointsPerExercise + wins * LeagueRules.PointsPerWin);
                if (LeagueRules.Grades.Contains(r.Grade)) u.Grade = r.Grade;
                s.Weeks[(LeagueRules.WeekOf(DateTimeOffset.UtcNow).Week, u)] =
                    new LeagueProgressRequest(u.Grade, points, exercises, Math.Clamp(r.Correct, 0, exercises), wins);
                return Results.Ok(s.League(u));
            }
        });
        app.MapPost("/api/league/leave", (StandInUser u) =>
        {
            lock (s)
            {
                u.Pseudonym = null;
                foreach (var k in s.Weeks.Keys.Where(k => k.User == u).ToList()) s.Weeks.Remove(k);
            }
            return Results.NoContent();
        });

        // --- Tournoi du soir : inscriptions seulement, aucune table n'est distribuée ---
        app.MapGet("/api/live/state", async (StandInUser u, long? v, bool? wait, CancellationToken ct) =>
        {
            Task changed;
            lock (s) changed = wait == true && v == s.LiveVersion ? s.LiveChanged.Task : Task.CompletedTask;
            // Attente longue : jusqu'au changement de version, 25 s au plus (le client attend 90 s).
            await Task.WhenAny(changed, Task.Delay(TimeSpan.FromSeconds(25), ct));
            lock (s) return s.Live(u);
        });
        app.MapPost("/api/live/register", (StandInUser u, LiveRegisterRequest r) =>
        {
            if (!LeagueRules.ValidPseudonym(r.Pseudonym))
                return Error(400, "invalid_pseudonym", "Pseudonyme : 3 à 20 caractères (lettres, chiffres, espaces, - _ .).");
            lock (s)
            {
                if (!Tiers.Limits(u.Tier).LiveTournament)
                    return Error(403, "premium_required", "Le tournoi du soir est réservé aux formules Starter, Pro et Elite.");
                s.LiveRegistered[u] = r.Pseudonym;
                s.BumpLive();
            }
            return Results.NoContent();
        });
        app.MapPost("/api/live/unregister", (StandInUser u) =>
        {
            lock (s) if (s.LiveRegistered.Remove(u)) s.BumpLive();
            return Results.NoContent();
        });
        // Live actions and reactions are only checked against the allowed values and then dropped
        // with a 204, because this stub has no table for them to change.
        app.MapPost("/api/live/act", (LiveActRequest r) => r.Action is "fold" or "check" or "call" or "raise" or "allin"
            ? Results.NoContent() : Error(400, "invalid_action", "Action inconnue."));
        app.MapPost("/api/live/react", (LiveReactRequest r) => LiveRules.Emojis.Contains(r.Emoji)
            ? Results.NoContent() : Error(400, "invalid_emoji", "Réaction inconnue."));
        app.MapPost("/api/live/back", (StandInUser _) => Results.NoContent());

        // --- Sauvegarde de progression (copie gzip de la base, gardée telle quelle) ---
        app.MapGet("/api/me/sync", (StandInUser u) =>
        {
            lock (s)
                return u.Sync is null ? Results.Ok() : Results.Ok(new SyncInfoResponse(u.SyncVersion, u.SyncAt, u.SyncDevice, u.Sync.Length));
        });
        app.MapGet("/api/me/sync/data", (StandInUser u) => { lock (s) return Results.Bytes(u.Sync ?? [], "application/gzip"); });
        app.MapPut("/api/me/sync", async (HttpContext c, StandInUser u, [FromQuery(Name = "base")] long baseVersion, string? device) =>
        {
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            lock (s)
            {
                if (baseVersion != u.SyncVersion)
                    return Error(409, "sync_conflict", "Un autre appareil a synchronisé entre-temps.");
                (u.Sync, u.SyncVersion, u.SyncAt, u.SyncDevice) = (body.ToArray(), u.SyncVersion + 1, DateTimeOffset.UtcNow, device ?? "");
                return Results.Ok(new SyncUploadResponse(u.SyncVersion));
            }
        });
        app.MapPost("/api/me/progress", (StandInUser u, ProgressReport r) =>
        {
            lock (s) u.Progress = r;
            return Results.NoContent();
        });

        // --- Photos de profil ---
        app.MapPut("/api/me/avatar", async (HttpContext c, StandInUser u) =>
        {
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            var jpeg = body.ToArray();
            if (AvatarRules.Check(jpeg) is { } bad) return Error(400, "invalid_avatar", bad);
            var key = Guid.NewGuid().ToString("N");
            lock (s)
            {
                if (u.AvatarKey is { } old) s.Avatars.Remove(old);
                s.Avatars[key] = jpeg;
                u.AvatarKey = key;
            }
            return Results.Ok(new { avatarKey = key });
        });
        app.MapDelete("/api/me/avatar", (StandInUser u) =>
        {
            lock (s)
            {
                if (u.AvatarKey is { } old) s.Avatars.Remove(old);
                u.AvatarKey = null;
            }
            return Results.NoContent();
        });
        app.MapGet("/api/avatars/{key}", (string key) =>
        {
            lock (s) return s.Avatars.TryGetValue(key, out var jpeg) ? Results.Bytes(jpeg, "image/jpeg") : Results.NotFound();
        });
    }
}
