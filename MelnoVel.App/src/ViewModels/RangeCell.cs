using CommunityToolkit.Mvvm.ComponentModel;
using MelnoVel.Core.Ranges;
using MelnoVel.Core.Strategy;
using System.Windows.Media;

namespace MelnoVel.App.ViewModels;

/// <summary>One cell of the 13x13 reference grid: its reference state and its display brushes.</summary>
public sealed partial class RangeCell : ObservableObject
{
    /// <summary>Brushes shared by every cell, frozen once so nothing on the rendering thread has to hold a lock.</summary>
    private static readonly Brush Empty = Freeze(Color.FromRgb(14, 22, 38));
    private static readonly Brush Accent = Freeze(Color.FromRgb(34, 211, 238));
    private static readonly Brush Raise = Freeze(Color.FromRgb(248, 113, 113));
    private static readonly Brush Call = Freeze(Color.FromRgb(52, 211, 153));
    /// <summary>
    /// Alpha 85 of 255 leaves this fill about one third opaque.
    /// </summary>
    private static readonly Brush Missing = Freeze(Color.FromArgb(85, 251, 191, 36));
    private static readonly Brush Extra = Freeze(Color.FromRgb(248, 113, 113));
    private static readonly Brush Dark = Freeze(Color.FromRgb(3, 19, 26));
    private static readonly Brush Light = Freeze(Color.FromRgb(148, 163, 184));

    private static Brush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);

        b.Freeze();
        return b;
    }

    public required int Class { get; init; }
    public string Label => HandClasses.Name(Class);
    public bool Pair => HandClasses.IsPair(Class);

    /// <summary>
    /// Setting State also raises change notices for the three brush properties, which have no
    /// stored value of their own and would otherwise not refresh.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Background), nameof(Foreground), nameof(BorderBrush))]
    private CellState _state;

    /// <summary>
    /// Any state not listed falls back to the Empty fill.
    /// </summary>
    public Brush Background => State switch
    {
        CellState.Reference or CellState.User => Accent,
        CellState.ReferenceRaise => Raise,
        CellState.ReferenceCall or CellState.Correct => Call,
        CellState.Missing => Missing,
        CellState.Extra => Extra,
        _ => Empty,
    };

    /// <summary>
    /// None and Missing have a dark or mostly see-through fill, so they take light text.
    /// </summary>
    public Brush Foreground => State is CellState.None or CellState.Missing ? Light : Dark;
    /// <summary>
    /// Unlike the shared brushes, this freezes a fresh brush on every read: solid amber for
    /// Missing, faint translucent slate otherwise.
    /// </summary>
    public Brush BorderBrush => State == CellState.Missing ? Freeze(Color.FromRgb(251, 191, 36)) : Freeze(Color.FromArgb(48, 148, 163, 184));
}

/// <summary>One range spot offered for practice, with its title, group and best answer.</summary>
public sealed record RangeSpotChoice(RangeSpot Spot, string Title, string Group, string Best);

/// <summary>One past attempt, as the history list shows it: when it was taken and its score.</summary>
public sealed record RangeHistoryLine(string When, string Score);
