namespace MelnoVel.Core.Data;

/// <summary>
/// Informations sur une sauvegarde cloud : révision, date de mise à jour,
/// appareil d'origine et taille.
/// </summary>
public sealed record CloudInfo(long Version, DateTimeOffset UpdatedAt, string Device, long Size);

/// <summary>
/// The message is fixed; the conflicting revision is not carried by the exception.
/// </summary>
public sealed class CloudConflictException : Exception
{
    public CloudConflictException() : base(
        "Un autre appareil a synchronisé entre-temps.") { }
}
