/*
 * Immutable positional records with value equality, one per kind of row: hands, hand players,
 * actions, card observations and model versions. Timestamps stay strings; optional columns are
 * nullable.
 */
using Microsoft.Data.Sqlite;
using MelnoVel.Core.Models;

namespace MelnoVel.Core.Data;

public sealed record HandRow(long Id, long TableId, string Reference, string StartedAt, string? EndedAt, string Street, double? Pot, double? Confidence, long PlatformId);
public sealed record HandPlayerRow(long PlayerId, string Nickname, int? Seat, string? Position, double? StartingStack);
public sealed record ActionRow(long PlayerId, string Street, string ActionType, double? Amount, int Sequence, double? Confidence);
/// <summary>
/// PlayerId is nullable, so an observation can exist without any player attached.
/// </summary>
public sealed record CardObservationRow(long? PlayerId, string CardCode, CardZone Zone, double Confidence);
public sealed record ModelVersionRow(long Id, string Name, string Version, string? Hash, string InstalledAt);
