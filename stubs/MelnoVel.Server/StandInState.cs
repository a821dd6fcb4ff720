// Stand-in : l'état en mémoire du serveur de remplacement (comptes, jetons, ligue, tournoi, sauvegardes).
using System.Security.Cryptography;
using System.Text;
using MelnoVel.Account;

namespace MelnoVel.Server;

/// <summary>Un compte du serveur de remplacement.</summary>
public sealed class StandInUser
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Email { get; init; }
    public required string DisplayName { get; init; }
    public required string PasswordHash { get; set; }
    public Tier Tier { get; set; }
    public string ReferralCode => Id.ToString("N")[..8].ToUpperInvariant();
    public int Invited { get; set; }
    public string? AvatarKey { get; set; }
    public string CoachMonth { get; set; } = "";
    public int CoachUsed { get; set; }
    public string? Pseudonym { get; set; }
    public string Grade { get; set; } = LeagueRules.Grades[0];
    public byte[]? Sync { get; set; }
    public long SyncVersion { get; set; }
    public DateTimeOffset SyncAt { get; set; }
    public string SyncDevice { get; set; } = "";
    public ProgressReport? Progress { get; set; }

    /// <summary>Lu par les points d'accès protégés : le middleware d'authentification l'a déposé dans la requête.</summary>
    public static ValueTask<StandInUser?> BindAsync(HttpContext c) => ValueTask.FromResult(c.Items[nameof(StandInUser)] as StandInUser);
}

/// <summary>Tout l'état du serveur de remplacement ; chaque point d'accès le verrouille le temps de sa lecture ou écriture.</summary>
public sealed class StandInState
{
    internal readonly Dictionary<string, StandInUser> Users = new();
    internal readonly Dictionary<string, (StandInUser User, DateTimeOffset Expires)> Access = new(), Refresh = new();
    internal readonly Dictionary<(string Week, StandInUser User), LeagueProgressRequest> Weeks = new();
    internal readonly Dictionary<StandInUser, string> LiveRegistered = new();
    internal readonly Dictionary<string, byte[]> Avatars = new();
    internal long LiveVersion = 1;
    internal TaskCompletionSource LiveChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Seul moyen de changer une formule (aucun paiement ici) : réservé aux tests, aucun point d'accès ni réglage ne l'appelle.</summary>
    public void SetTier(string email, Tier tier)
    {
        lock (this) Users[AccountRules.Normalize(email)].Tier = tier;
    }

    internal static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    internal StandInUser? Caller(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal)
               && Access.TryGetValue(header[7..], out var t) && t.Expires > DateTimeOffset.UtcNow ? t.User : null;
    }

    internal TokenResponse Issue(StandInUser u)
    {
        var now = DateTimeOffset.UtcNow;
        var access = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var refresh = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        Access[access] = (u, now.AddMinutes(15));
        Refresh[refresh] = (u, now.AddDays(30));
        return new TokenResponse(access, now.AddMinutes(15), refresh, now.AddDays(30), Info(u));
    }

    internal int CoachLeft(StandInUser u)
    {
        var month = DateTimeOffset.UtcNow.ToString("yyyy-MM");
        if (u.CoachMonth != month) (u.CoachMonth, u.CoachUsed) = (month, 0);
        return Math.Max(0, Tiers.Limits(u.Tier).CoachPerMonth - u.CoachUsed);
    }

    /// <summary>
    /// No subscription is kept, so the reported plan comes from the tier alone. Free gives the free
    /// plan with no status, and any other tier reports Plans.Of(tier, false) as Active.
    /// </summary>
    internal AccountInfo Info(StandInUser u) => new()
    {
        Id = u.Id,
        Email = u.Email,
        DisplayName = u.DisplayName,
        Plan = u.Tier == Tier.Free ? Plans.Free : Plans.Of(u.Tier, false),
        Status = u.Tier == Tier.Free ? SubscriptionStatus.None : SubscriptionStatus.Active,
        IsPremium = u.Tier != Tier.Free,
        Tier = Tiers.Id(u.Tier),
        CoachLeftThisMonth = CoachLeft(u),
        AvatarKey = u.AvatarKey,
    };

    internal void Remove(StandInUser u)
    {
        Users.Remove(u.Email);
        foreach (var d in new[] { Access, Refresh })
            foreach (var k in d.Where(p => p.Value.User == u).Select(p => p.Key).ToList()) d.Remove(k);
        foreach (var k in Weeks.Keys.Where(k => k.User == u).ToList()) Weeks.Remove(k);
        if (u.AvatarKey is { } key) Avatars.Remove(key);
        if (LiveRegistered.Remove(u)) BumpLive();
    }

    internal LeagueResponse League(StandInUser u)
    {
        var (week, start, end) = LeagueRules.WeekOf(DateTimeOffset.UtcNow);
        // Une ligue par grade : on se classe parmi les joueurs du même grade cette semaine.
        var ranked = Weeks.Where(p => p.Key.Week == week && p.Key.User.Pseudonym != null && p.Value.Grade == u.Grade)
            .OrderByDescending(p => p.Value.Points).ThenBy(p => p.Key.User.Pseudonym, StringComparer.Ordinal).ToList();
        var entries = ranked.Take(LeagueRules.TopEntries).Select((p, i) => new LeagueEntry(i + 1, p.Key.User.Pseudonym!,
            p.Value.Points, p.Value.Exercises, p.Value.TournamentWins, p.Key.User == u, p.Key.User.AvatarKey)).ToList();
        var mine = ranked.FindIndex(p => p.Key.User == u);
        return new LeagueResponse(u.Pseudonym != null, u.Pseudonym, week, start, end, u.Grade, entries,
            mine < 0 ? null : mine + 1, ranked.Count);
    }

    internal void BumpLive()
    {
        LiveVersion++;
        var changed = LiveChanged;
        LiveChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
        changed.TrySetResult();
    }

    internal LiveState Live(StandInUser u)
    {
        var now = DateTimeOffset.UtcNow;
        // Tournoi du soir à 19 h UTC (21 h à Paris l'été) ; ce remplaçant reste en phase d'inscription.
        var starts = new DateTimeOffset(now.UtcDateTime.Date.AddHours(19), TimeSpan.Zero);
        if (starts <= now) starts = starts.AddDays(1);
        return new LiveState
        {
            Version = LiveVersion,
            Phase = "registration",
            TournamentId = starts.ToString("yyyy-MM-dd"),
            StartsAt = starts,
            ServerTime = now,
            Registered = LiveRegistered.Count,
            IAmRegistered = LiveRegistered.ContainsKey(u),
            MyPseudonym = LiveRegistered.GetValueOrDefault(u),
            Premium = Tiers.Limits(u.Tier).LiveTournament,
            Message = "Serveur de remplacement : les inscriptions sont enregistrées, aucune table n'est distribuée.",
        };
    }
}
