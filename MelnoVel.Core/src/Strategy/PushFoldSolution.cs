namespace MelnoVel.Core.Strategy;

/// <summary>Paramètres d'un nash push/fold SB-vs-BB.</summary>
/// <remarks>Tapis et ante en BB.</remarks>
public sealed record PushFoldParameters(int StackBb, double AnteBb)
{
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator. An ante of 0.125 gives "ante0.125"
    /// and 0 gives "ante0". Antes are rounded to three decimals, so close values share one key.
    /// </summary>
    public string Key => FormattableString.Invariant($"HU-SBvsBB-{StackBb}bb-ante{AnteBb:0.###}");
}

/// <summary>
/// Solution d'équilibre push/fold : fréquences de push (SB) et de call (BB) pour chacune
/// des 169 classes de main.
/// </summary>
public sealed record PushFoldSolution
{
    /// <summary>
    /// Each array is indexed by hand class and needs at least HandClasses.Count entries, or the
    /// percentages throw.
    /// </summary>
    public required PushFoldParameters Parameters { get; init; }
    /// <summary>Fréquence de push par classe (0–1).</summary>
    public required double[] PushFrequency { get; init; }
    /// <summary>Fréquence de call par classe (0–1).</summary>
    public required double[] CallFrequency { get; init; }
    /// <summary>EV du push par classe (BB).</summary>
    public required double[] PushEv { get; init; }
    /// <summary>EV du call par classe (BB).</summary>
    public required double[] CallEv { get; init; }
    public int Iterations { get; init; }

    /// <summary>Part (0–1) des combos poussées, pondérée par le nombre de combinaisons.</summary>
    public double PushPercent => Enumerable.Range(0, HandClasses.Count)
        .Sum(i => PushFrequency[i] * HandClasses.Combos(i)) / HandClasses.TotalCombos;

    /// <summary>Part (0–1) des combos payées côté BB, pondérée par le nombre de combinaisons.</summary>
    public double CallPercent => Enumerable.Range(0, HandClasses.Count)
        .Sum(i => CallFrequency[i] * HandClasses.Combos(i)) / HandClasses.TotalCombos;
}
