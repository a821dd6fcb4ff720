using System.Security.Cryptography;
using MelnoVel.Account;
using Xunit;

namespace MelnoVel.Tests;

public class AccountGateTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void QuotasAndFeaturesFollowTheTier()
    {
        var free = new FeatureGate(Tier.Free);
        Assert.True(free.CanStartExercises(14, false).Allowed);
        var refused = free.CanStartExercises(15, false);
        Assert.False(refused.Allowed);
        Assert.Contains("15 exercices", refused.Reason);
        Assert.True(free.CanStartExercises(15, assessment: true).Allowed);
        Assert.Equal(5, free.ExercisesLeft(10));
        Assert.False(free.CanStartTournament(1).Allowed);
        Assert.Equal(Now.AddDays(-7), free.HistorySince(Now));
        Assert.False(free.Premium);

        var starter = new FeatureGate(Tier.Starter);
        Assert.Equal((true, false), (starter.CanStartTournament(4).Allowed, starter.CanStartTournament(5).Allowed));
        Assert.False(starter.CanStartExercises(60, false).Allowed);
        Assert.Null(starter.HistorySince(Now));

        var pro = new FeatureGate(Tier.Pro);
        Assert.True(pro.CanStartExercises(10_000, false).Allowed);
        Assert.Null(pro.ExercisesLeft(10_000));

        Feature[] features = [Feature.ExpertBots, Feature.Voice, Feature.PredefinedPrograms, Feature.TiltDetector, Feature.HandAnalysis, Feature.FullHistory];
        bool[][] expected =
        [
            [false, false, false, false, false, false],
            [false, true, true, false, false, true],
            [true, true, true, true, false, true],
            [true, true, true, true, true, true],
        ];
        foreach (var tier in new[] { Tier.Free, Tier.Starter, Tier.Pro, Tier.Elite })
            Assert.Equal(expected[(int)tier], features.Select(new FeatureGate(tier).Has));
    }

    [Fact]
    public void LicenceVerifyRefusesBadSignatureAndExpiry()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        LicencePayload Payload(DateTimeOffset expires) => new()
        {
            UserId = Guid.NewGuid(), Email = "eleve@exemple.fr", Plan = "elite_monthly", Premium = true, Tier = "elite",
            PremiumUntil = expires, IssuedAt = Now.AddDays(-1), ExpiresAt = expires,
        };

        var good = Licences.Sign(Payload(Now.AddDays(30)), key);
        var verified = Licences.Verify(good, pem, Now);
        Assert.NotNull(verified);
        Assert.Equal(Tier.Elite, Licences.TierAt(verified, Now));

        Assert.Null(Licences.Verify(Licences.Sign(Payload(Now.AddDays(30)), other), pem, Now));
        Assert.Null(Licences.Verify(good with { Payload = Licences.Sign(Payload(Now.AddDays(300)), key).Payload }, pem, Now));
        Assert.Null(Licences.Verify(good with { Signature = "pas du base64" }, pem, Now));
        Assert.Null(Licences.Verify(Licences.Sign(Payload(Now.AddSeconds(-1)), key), pem, Now));
        Assert.Equal(Tier.Free, Licences.TierAt(verified, Now.AddDays(31)));
    }
}
