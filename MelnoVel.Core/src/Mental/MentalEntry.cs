using System.Text.Json;

namespace MelnoVel.Core.Mental;

/// <summary>
/// One row of the mental wellbeing store: a check-in, a session, or the tilt
/// questionnaire profile. The kind travels as text, not a C# enum.
/// </summary>
/// <param name="Kind">The row's kind tag ("checkin", "session", "tilt_profile").</param>
/// <param name="CreatedAt">When the row was created.</param>
/// <param name="UpdatedAt">When the row was last updated.</param>
/// <param name="Data">The kind's own JSON payload; read it through the
/// <c>As*</c> helpers, which match <c>Kind</c> and return null on a mismatch.</param>
public sealed record MentalEntry(long Id, string Kind, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, string Data)
{
    /// <summary>The row as a check-in; null when the row is another kind.</summary>
    public CheckIn? AsCheckIn() => Kind == "checkin" ? MentalRepository.Read<CheckIn>(Data) : null;

    /// <summary>The row as a session; null when it is a different kind.</summary>
    public MentalSession? AsSession() => Kind == "session" ? MentalRepository.Read<MentalSession>(Data) : null;

    /// <summary>The row as a tilt profile; null when it is a different kind.</summary>
    public TiltAnswers? AsTiltAnswers() => Kind == "tilt_profile" ? MentalRepository.Read<TiltAnswers>(Data) : null;
}
