/*
 * Immutable rows for platforms, feature permissions per usage context, sessions and observed
 * players. Permission, session and player rows point back to a platform through PlatformId.
 */
namespace MelnoVel.Core.Data;

using MelnoVel.Core.Permissions;

public sealed record PlatformRow(long Id, string Name, bool Enabled);

public sealed record PermissionRow(
    long Id, long PlatformId, string FeatureCode, UsageContext Context,
    bool Allowed, string? VerifiedAt, string? SourceUrl);

public sealed record SessionRow(
    long Id, long PlatformId, string? StartedAt, string? EndedAt,
    int Tables, int Hands);

public sealed record PlayerRow(
    long Id, long PlatformId, string? LocalIdentifier, string? Nickname,
    string? FirstSeen, string? LastSeen, int HandsObserved);
