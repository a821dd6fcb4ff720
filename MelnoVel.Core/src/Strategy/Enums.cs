namespace MelnoVel.Core.Strategy;

/// <summary>Exacte > précalculée > charte pédagogique > solveur à la demande > estimation.</summary>
public enum ReferenceSource
{
    /// <summary>
    /// Members follow the priority in the summary, so a lower value is preferred.
    /// </summary>
    ExactCalculation,
    PrecomputedSolver,
    PedagogicalChart,
    OnDemandSolver,
    Estimate,
}

/// <summary>Cash / MTT / SitAndGo chargent des lignes différentes.</summary>
public enum PokerFormat
{
    Cash,
    Mtt,
    SitAndGo,
}
