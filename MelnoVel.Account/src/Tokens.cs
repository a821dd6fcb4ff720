using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelnoVel.Account;

/// <summary>Ce que le serveur renvoie à la connexion ou au renouvellement.</summary>
public sealed record TokenResponse(
    string AccessToken, DateTimeOffset AccessExpiresAt,
    string RefreshToken, DateTimeOffset RefreshExpiresAt,
    AccountInfo Account);

/// <summary>Erreur renvoyée par le compte cloud.</summary>
public sealed record ApiError(string Code, string Message);

/// <summary>Un jeton de licence signé — compréhensible par n'importe quel logiciel.</summary>
/// <param name="Payload">La licence, en clair, sous forme de texte JSON.</param>
/// <param name="Signature">La signature numérique de ce texte.</param>
public sealed record SignedLicence(string Payload, string Signature);

/// <summary>Le contenu d'une licence, tel que le serveur l'a délivré.</summary>
public sealed record LicencePayload
{
    /// <summary>Le compte auquel la licence a été délivrée — l'identité côté serveur, jamais côté poste.</summary>
    public required Guid UserId { get; init; }

    /// <summary>Adresse du compte.</summary>
    public required string Email { get; init; }

    /// <summary>Formule, par son identifiant stable.</summary>
    public required string Plan { get; init; }

    /// <summary>Vrai pour toute formule payante — le drapeau simple que le logiciel consulte en premier.</summary>
    public required bool Premium { get; init; }

    /// <summary>Le palier accordé avec la formule. <c>null</c> s'il est absent.</summary>
    public string Tier { get; init; }

    /// <summary>Jusqu'à quand la formule payante vaut — <c>null</c> tant qu'elle ne court pas.</summary>
    public DateTimeOffset? PremiumUntil { get; init; }

    /// <summary>Quand le serveur a délivré cette licence.</summary>
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>Jusqu'à quand elle vaut.</summary>
    public required DateTimeOffset ExpiresAt { get; init; }
}

#region pseudonyme de classement

/// <summary>Demande pour rejoindre une ligue.</summary>
/// <param name="Pseudonym">Le pseudonyme du joueur dans la ligue.</param>
public sealed record LeagueJoinRequest(string Pseudonym);

#endregion
