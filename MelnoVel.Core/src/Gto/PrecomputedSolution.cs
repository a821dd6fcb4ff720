namespace MelnoVel.Core.Gto;

/// <summary>Vorgefertigte Lösung aus dem Katalog.</summary>
public sealed record PrecomputedSolution
{
    /// <summary>Stabiler Schlüssel.</summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// String properties default to empty rather than null when not set.
    /// </summary>
    public string Source { get; init; } = "";

    public string Position { get; init; } = "";

    public double StackBb { get; init; }

    public string Situation { get; init; } = "";

    /// <summary>Hand → Aktion, z. B. { "AJo": "100% call" }.</summary>
    public Dictionary<string, string> Actions { get; init; } = new();
}
