/*
 * Immutable records describing account, progress, cloud-sync and subscription-plan results; they
 * only hold values, and AccountInfo requires Id and Email at construction while its other
 * properties fall back to defaults.
 */
using System;
using System.Collections.Generic;

namespace MelnoVel.Account
{
    /// <summary>Global rating + level (grade).</summary>
    public sealed record ProgressReport(
        string Grade,
        double GlobalRating,
        int Exercises,
        int Tournaments,
        int TournamentWins,
        int Badges,
        int Streak,
        DateTimeOffset? LastActivityAt,
        IReadOnlyDictionary<string, double> Skills);

    /// <summary>Cloud-sync progress snapshot.</summary>
    public sealed record SyncInfoResponse(long Version, DateTimeOffset UpdatedAt, string Device, long Size);

    public sealed record SyncUploadResponse(long Version);

    /// <summary>Available subscription plans.</summary>
    public sealed record PlansResponse(int TrialDays, IReadOnlyList<PlanInfo> Plans);

    public sealed record AccountInfo
    {
        /// <summary>
        /// Being required, Id must be set in the object initializer or the code does not compile.
        /// </summary>
        public required Guid Id { get; init; }
        public required string Email { get; init; }
        public string DisplayName { get; init; } = "";
        public bool EmailVerified { get; init; }

        // Subscription + entitlement.
        public string Plan { get; init; } = "free";
        /// <summary>
        /// With only Id and Email set, an AccountInfo has Plan "free", Status "none", Tier "free"
        /// and IsPremium false.
        /// </summary>
        public string Status { get; init; } = "none";
        public DateTimeOffset? PremiumUntil { get; init; }
        public DateTimeOffset? TrialEndsAt { get; init; }
        public bool CancelAtPeriodEnd { get; init; }
        /// <summary>
        /// A stored flag, not computed from Plan, Status or PremiumUntil.
        /// </summary>
        public bool IsPremium { get; init; }
        public string Tier { get; init; } = "free";
        public int? CoachLeftThisMonth { get; init; }
        public bool Gift { get; init; }

        /// <summary>Key of the chosen avatar, if any.</summary>
        public string? AvatarKey { get; init; }
    }
}
