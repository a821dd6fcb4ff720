using MelnoVel.Core.Contracts;
using MelnoVel.Core.Data;

namespace MelnoVel.Core.Permissions;

// Périmètre d'exécution : salle et contexte d'usage.
public sealed record ExecutionScope(long PlatformId, UsageContext Context);

// Décision d'autorisation pour une fonctionnalité, dans un contexte donné, avec sa raison et la source
// éventuelle de la règle appliquée.
public sealed record PermissionDecision(bool Allowed, string Feature, UsageContext Context,
                                        string Reason, string? SourceUrl = null);

// Refus levé par `Demand` lorsque la fonctionnalité est bloquée pour la salle/le contexte demandé.
public sealed class PermissionDeniedException : Exception
{
    /// <summary>
    /// Exposes the full decision so callers can show the reason and source without parsing the
    /// message.
    /// </summary>
    public PermissionDecision Decision { get; }
    public PermissionDeniedException(PermissionDecision decision)
        : base($"Fonctionnalité bloquée : {Features.Label(decision.Feature)} ({decision.Context}) — {decision.Reason}")
        => Decision = decision;
}

public sealed class PermissionService : IPermissionService
{
    private readonly PokerRepository _repository;

    public PermissionService(PokerRepository repository) => _repository = repository;

    // Refus par défaut ; en contexte Live, les fonctionnalités sensibles exigent en plus une source
    // et une date de vérification sur la règle enregistrée.
    public PermissionDecision CheckFeaturePermission(long platformId, string featureCode, UsageContext context)
    {
        // An unknown feature is rejected before any repository access.
        if (!Features.All.Contains(featureCode))
            return new(false, featureCode, context, "Fonctionnalité inconnue");
        // A missing or disabled room denies every feature, even one with an allow rule.
        var platform = _repository.ListPlatforms().FirstOrDefault(p => p.Id == platformId);
        if (platform == null) return new(false, featureCode, context, "Salle inconnue");
        if (!platform.Enabled) return new(false, featureCode, context, "La salle « " + platform.Name + " » est désactivée");
        var row = _repository.GetPermission(platformId, featureCode, context);
        // No stored rule means deny. Nothing is allowed unless a row says so.
        if (row == null) return new(false, featureCode, context, "Aucune règle documentée (refus par défaut)");
        // The source is passed on with the denial so the rule behind it can be shown.
        if (!row.Allowed) return new(false, featureCode, context, "Interdit par les règles enregistrées pour cette salle", row.SourceUrl);
        // Only Live combined with a live-sensitive feature needs this extra check. Any
        // other context is allowed on the row alone.
        if (context == UsageContext.Live && Features.LiveSensitive.Contains(featureCode))
        {
            // A blank or whitespace-only source or date counts as missing, so the feature stays
            // denied.
            if (string.IsNullOrWhiteSpace(row.SourceUrl) || string.IsNullOrWhiteSpace(row.VerifiedAt))
                return new(false, featureCode, context,
                           "Autorisation en direct non documentée : une source et une date de vérification sont requises",
                           row.SourceUrl);
        }
        return new(true, featureCode, context, "Autorisé", row.SourceUrl);
    }

    // Toutes les fonctionnalités pour une salle et un contexte donnés.
    public IReadOnlyList<PermissionDecision> GetAvailableFeatures(long platformId, UsageContext context) =>
        Features.All.Select(f => CheckFeaturePermission(platformId, f, context)).ToList();

    // Lève PermissionDeniedException si la fonctionnalité est refusée.
    public void Demand(ExecutionScope scope, string featureCode)
    {
        // Uses the same checks as CheckFeaturePermission, so Demand and GetAvailableFeatures
        // cannot disagree.
        var decision = CheckFeaturePermission(scope.PlatformId, featureCode, scope.Context);
        if (!decision.Allowed) throw new PermissionDeniedException(decision);
    }
}
