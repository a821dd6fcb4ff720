/*
 * Signs licence payloads as base64 JSON with an ECDSA SHA-256 signature, and verifies them by
 * checking the signature over the decoded bytes before deserializing, then rejecting expired
 * payloads. Verify returns null on bad encoding, key, signature or JSON rather than throwing.
 * TierAt falls back to Pro when premium is active but the tier is missing or parses as Free.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelnoVel.Account;

/// <summary>Premium activation keys: signed payloads (ECDSA P-256, private key server-side only).</summary>
public static class Licences
{
    /// <summary>
    /// Sign and Verify share these web defaults, so property names serialize and parse the same
    /// way.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static SignedLicence Sign(LicencePayload payload, ECDsa privateKey)
    {
        var json = JsonSerializer.Serialize(payload, Json);
        var bytes = Encoding.UTF8.GetBytes(json);
        var signature = privateKey.SignData(bytes, HashAlgorithmName.SHA256);
        // The payload carries the exact signed bytes, so verification needs no re-serialization.
        return new SignedLicence(Convert.ToBase64String(bytes), Convert.ToBase64String(signature));
    }

    /// <summary>Returns the payload if the signature is valid and the licence not expired, otherwise null.</summary>
    public static LicencePayload? Verify(SignedLicence licence, string publicKeyPem, DateTimeOffset now)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            var bytes = Convert.FromBase64String(licence.Payload);
            if (!ecdsa.VerifyData(bytes, Convert.FromBase64String(licence.Signature), HashAlgorithmName.SHA256))
            {
                return null;
            }
            var payload = JsonSerializer.Deserialize<LicencePayload>(bytes, Json);
            // Expiry is inclusive: a licence is still valid at the instant ExpiresAt equals now.
            return payload != null && payload.ExpiresAt >= now ? payload : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// A null PremiumUntil means premium never ends; at the PremiumUntil instant itself it has
    /// ended.
    /// </summary>
    public static bool IsPremiumAt(LicencePayload p, DateTimeOffset now) =>
        p.Premium && (p.PremiumUntil == null || p.PremiumUntil > now);

    /// <summary>Highest entitled plan: legacy Premium keys count as Pro.</summary>
    public static Tier TierAt(LicencePayload p, DateTimeOffset now) =>
        IsPremiumAt(p, now) ? (p.Tier is { } name && Tiers.Parse(name) is var t and not Tier.Free ? t : Tier.Pro) : Tier.Free;
}
