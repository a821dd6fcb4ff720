namespace MelnoVel.App.ViewModels;

/// <summary>
/// One decision of a session, already presentable: the hand, the street, the situation, what was
/// played, what was recommended, the verdict and its <see cref="Kind"/>, and <see cref="Method"/>,
/// how the recommendation was derived.
/// </summary>
public sealed record DecisionLine(
    string Hand,
    string Street,
    string Situation,
    string Played,
    string Recommended,
    string Verdict,
    string Kind,
    string Method);
