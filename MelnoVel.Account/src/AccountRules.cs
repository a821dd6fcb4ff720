namespace MelnoVel.Account;

/// <summary>Règles de compte, identiques sur le serveur et dans le logiciel.</summary>
public static class AccountRules
{
    /// <summary>Longueur minimale d'un mot de passe — recommandation actuelle (NIST SP 800-63B).</summary>
    public const int MinPasswordLength = 10;

    /// <summary>Retourne un message si le mot de passe est trop faible, sinon <see langword="null"/>.</summary>
    public static string? CheckPassword(string password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinPasswordLength)
        {
            return $"Le mot de passe doit contenir au moins {MinPasswordLength} caractères.";
        }
        if (password.Length > 200)
        {
            return "Le mot de passe est trop long.";
        }
        // Needs at least one letter and one non-letter. Digits, symbols and spaces all count as
        // non-letters, so "abcdefghij" fails but "abcdefghi!" passes.
        if (!password.Any(char.IsLetter) || !password.Any(c => !char.IsLetter(c)))
        {
            return "Le mot de passe doit mélanger des lettres et au moins un chiffre ou un symbole.";
        }
        return null;
    }

    /// <summary>Adresse normalisée (minuscules, sans espaces) — c'est par elle qu'on retrouve le compte.</summary>
    public static string Normalize(string email) => email.Trim().ToLowerInvariant();

    /// <summary>Vrai si l'adresse a une forme plausible d'adresse e-mail.</summary>
    public static bool IsEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || email.Length > 254)
        {
            return false;
        }
        try
        {
            System.Net.Mail.MailAddress address = new(email.Trim());
            // Comparing with the trimmed input refuses forms MailAddress would accept, such as a
            // display name with the address in angle brackets. The dot test refuses hosts like
            // "localhost".
            return address.Address == email.Trim() && address.Host.Contains('.');
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>Règles d'une photo de profil, identiques sur le serveur et dans le logiciel.</summary>
public static class AvatarRules
{
    /// <summary>Taille maximale d'une photo préparée (JPEG 256 px), en octets.</summary>
    public const int MaxBytes = 512 * 1024;

    /// <summary>Retourne un message si l'image ne peut pas servir de photo, sinon <see langword="null"/>.</summary>
    public static string? Check(byte[] jpeg)
    {
        if (jpeg is null || jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8 || jpeg[^2] != 0xFF || jpeg[^1] != 0xD9)
        {
            return "La photo doit être une image JPEG.";
        }
        return jpeg.Length > MaxBytes ? "La photo est trop lourde (512 Ko au maximum)." : null;
    }
}
