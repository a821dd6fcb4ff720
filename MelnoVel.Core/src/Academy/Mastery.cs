using System;
using System.Collections.Generic;
using System.Linq;
using MelnoVel.Core.Hands;
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Academy;

/// <summary>
/// The host's part of one evaluated answer: how the answer was judged.
/// <paramref name="Score"/> is on the caller's scale. <paramref name="EvLossBb"/> is the
/// signed cost in big blinds where one is known, so the host can tag an
/// error by size rather than by threshold alone.
/// </summary>
public sealed record Evaluation(Verdict Verdict, double Score, double? EvLossBb, string Chosen, StrategyResult Result);

/// <summary>
/// A learner profile. Every field defaults to a neutral value, so the host
/// hands in only what it owns and lets the rest ride along.
/// </summary>
public sealed record UserProfile
{
    /// <summary>Local numeric identifier.</summary>
    public long Id { get; init; } = 1;

    /// <summary>Display name on certificates and in the AI prompts.</summary>
    public string Username { get; init; } = "Joueur";

    /// <summary>Shown on the paper-proof certificate.</summary>
    public string Email { get; init; }

    /// <summary>Native language for teacher explanations: <c>fr</c> | <c>en</c> | <c>ar</c>.</summary>
    public string Language { get; init; } = "fr";

    /// <summary>ISO code; the leaderboard scopes by country or stays global on tap.</summary>
    public string Country { get; init; }

    /// <summary><c>individual</c> | <c>team</c>.</summary>
    public string AccountType { get; init; } = "individual";

    /// <summary><c>auto</c> | <c>beginner</c> | <c>standard</c> | <c>expert</c>.</summary>
    public string ExplanationLevel { get; init; } = "auto";

    /// <summary>The poker formats this user plays: cash, mtt, or both.</summary>
    public IReadOnlyList<PokerFormat> PreferredFormats { get; init; } = new[] { PokerFormat.Cash, PokerFormat.Mtt };

    /// <summary><c>first_deposit</c> | <c>build_consistency</c> | <c>study_group</c> | <c>main_game</c>; drives the daily reminder copy.</summary>
    public string Objective { get; init; }

    /// <summary>Typical session length ambition, 5-60.</summary>
    public int DailyMinutes { get; init; } = 20;

    /// <summary>Creation timestamp as an ISO string.</summary>
    public string CreatedAt { get; init; } = "";

    /// <summary>
    /// No initializer, so this stays null until the host sets it. CreatedAt, by contrast, starts as
    /// an empty string, so a missing-value check must test null here and not emptiness.
    /// </summary>
    public string AssessedAt { get; init; }
    /// <summary>
    /// Nullable, so null means no level was declared. Rank below can never be null and starts at
    /// the enum's default member, so a fresh profile always has a rank even before any assessment.
    /// </summary>
    public SelfLevel? SelfLevel { get; init; }

    /// <summary>Earned rank, distinct from the declared <see cref="SelfLevel"/>.</summary>
    public SelfLevel Rank { get; init; }

    /// <summary>
    /// Also null by default. Nothing in this record keeps it in step with Rank, so the host must
    /// set both together when a rank is earned.
    /// </summary>
    public string RankAt { get; init; }

    /// <summary>Skills whose lesson the user has opened.</summary>
    public IReadOnlyList<SkillId> LessonsSeen { get; init; } = Array.Empty<SkillId>();
}

/// <summary>
/// A single skill's rating. <paramref name="Attempts"/> and <paramref name="Successes"/> drive
/// the displayed percentage and the level gate.
/// </summary>
public sealed record SkillRating(SkillId Skill, double Rating, int Attempts, int Successes)
{
    /// <summary>True once the skill has at least one recorded attempt - the level gate.</summary>
    public bool Rated => Attempts > 0;

    /// <summary>Raw success fraction, 0-1; 0 when unrated, so callers need not special-case it.</summary>
    public double SuccessRate => Attempts == 0 ? 0d : (double)Successes / Attempts;
}
