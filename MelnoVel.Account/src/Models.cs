/*
 * Immutable request and response records for account, referral, checkout and coach operations,
 * each compared by value as records are. Most are plain positional records; only CoachAskRequest
 * adds members beyond its constructor parameters.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelnoVel.Account;

// ---------- DTOs ----------
public sealed record RegisterRequest(string Email, string Password, string DisplayName, string? ReferralCode, bool AcceptTerms);
public sealed record LoginRequest(string Email, string Password, string Device);
public sealed record RefreshRequest(string RefreshToken);
public sealed record EmailRequest(string Email);
public sealed record TokenRequest(string Token);
public sealed record ResetPasswordRequest(string Token, string NewPassword);
public sealed record ReferralInfo(string Code, string Link, int Invited, int Confirmed, int Subscribed, int Rewards, int RemainingThisYear, int RewardDays);
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
public sealed record DeleteAccountRequest(string Password);
public sealed record CheckoutRequest(string Plan);
public sealed record UrlResponse(string Url);
public sealed record PlanInfo(string Id, string Name, string Price, string Tier = "", bool Yearly = false);

public sealed record CoachMessage(string Role, string Text);
/// <summary>
/// Only Question is required; when omitted, Context, Facts, History, Profile and Mode stay null and
/// Level defaults to "intermediate".
/// </summary>
public sealed record CoachAskRequest(
    string Question,
    string? Context = null,
    IReadOnlyList<string>? Facts = null,
    string Level = "intermediate",
    IReadOnlyList<CoachMessage>? History = null,
    bool Spoken = false,
    string? Profile = null,
    string? Mode = null)
{
    public const string MentalMode = "mental";
    /// <summary>
    /// Redeclares the positional Spoken property, seeding it from the constructor argument while
    /// keeping init so a with-expression can still change it.
    /// </summary>
    public bool Spoken { get; init; } = Spoken;
    /// <summary>
    /// Uses a case-sensitive ordinal comparison with MentalMode, so a null Mode or "Mental" both
    /// give false.
    /// </summary>
    public bool Mental => Mode == MentalMode;
}
public sealed record CoachAnswer(string Answer, int? RemainingToday);
/// <summary>Réponse du coach en streaming : quota restant et morceaux de texte au fil de l'eau.</summary>
public sealed record CoachStreamReader(int? RemainingToday, IAsyncEnumerable<string> Chunks);
public sealed record SpeakRequest(string Text, string? Voice = null);
