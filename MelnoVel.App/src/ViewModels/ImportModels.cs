namespace MelnoVel.App.ViewModels;

/// <summary>One picker entry - a site, player name, or table name - and the id it filters by.</summary>
/// <param name="Id">The value to filter by; <see langword="null"/> stands for "anything".</param>
/// <param name="Label">The text the picker shows.</param>
public sealed record ImportChoice(long? Id, string Label);

/// <summary>One existing session folder an import could be resumed into.</summary>
/// <param name="Site">The site name, shown beside the folder path.</param>
/// <param name="Path">The session folder; what picking it returns.</param>
/// <param name="Label">The line the list shows.</param>
public sealed record FolderChoice(string Site, string Path, string Label);

/// <summary>One headline number the dashboard shows.</summary>
/// <param name="Label">The short name of the number.</param>
/// <param name="Value">The number itself, already formatted.</param>
/// <param name="Hint">One line of what it means.</param>
public sealed record StatTile(string Label, string Value, string Hint);

/// <summary>One row in the leaks list. <paramref name="Ratio"/> is how loud the row should be.</summary>
public sealed record LeakLine(string Name, string Detail, double Ratio);

/// <summary>
///     One row in the hand browser. <paramref name="Key"/> is what selecting the row passes to the hand
///     view.
/// </summary>
/// <param name="Key">The browsable hand key.</param>
/// <param name="VerdictKind">The kind of verdict, which the UI turns into a colour.</param>
public sealed record HandLine(
    string Key,
    string Date,
    string Position,
    string Cards,
    string Net,
    bool Won,
    string Verdict,
    string VerdictKind,
    string Stakes);

/// <summary>The player's own action, marked on the street it was taken.</summary>
/// <param name="Note">The teaching note, or empty when there is none.</param>
public sealed record DecisionView(
    string Spot,
    string Verdict,
    string VerdictKind,
    string Answer,
    IReadOnlyList<string> Facts,
    string Note);

/// <summary>One street of the replay - its cards and the lines taken on it.</summary>
public sealed record ReplayStreet(string Name, string Board, IReadOnlyList<string> Lines);
