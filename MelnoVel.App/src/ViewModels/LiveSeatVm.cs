using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace MelnoVel.App.ViewModels;

/// <summary>One seat chip around the live felt — player or bot. Identity is set
/// once at build; the live state lights the actor and shows the chosen action.</summary>
public sealed partial class LiveSeatVm : ObservableObject
{
    /// <summary>
    /// Init-only, so a seat's number is fixed once the chip is built.
    /// </summary>
    public int Seat { get; init; }
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _initial = "";
    /// <summary>
    /// Held as display text rather than a number, so any arithmetic happens before it is set.
    /// </summary>
    [ObservableProperty] private string _stack = "";
    [ObservableProperty] private string _action = "";
    [ObservableProperty] private string? _bet;
    [ObservableProperty] private bool _isBot;
    [ObservableProperty] private bool _isMe;
    [ObservableProperty] private bool _isActor;
    [ObservableProperty] private bool _folded;
    [ObservableProperty] private bool _dealer;
    [ObservableProperty] private bool _away;

    /// <summary>Whether the seat shows card backs for its hole cards.</summary>
    [ObservableProperty] private bool _showBacks;

    /// <summary>The seat's hole cards. Empty until dealt.</summary>
    [ObservableProperty] private IReadOnlyList<CardChip> _cards = Array.Empty<CardChip>();

    /// <summary>Avatar-pack key (e.g. "lucky", "laidback", or a user id for bots), used
    /// to pick the chip's face image. Empty falls back to the gold initial.</summary>
    public string AvatarKey { get; set; } = "";

    /// <summary>The chip's avatar face — the loaded portrait image (for the chosen pack
    /// key), or null while it's still loading / the pack is "Initials" so the seat falls
    /// back to the gold initial.</summary>
    [ObservableProperty] private System.Windows.Media.ImageSource? _avatar;

    /// <summary>An in-character reaction over the chip, or null. Cleared live
    /// when its <see cref="ReactionUntil"/> window lapses (checked each tick).</summary>
    [ObservableProperty] private string? _reaction;
    /// <summary>
    /// Not observable, so setting it raises no change notification; only the tick reads it to
    /// decide when Reaction lapses.
    /// </summary>
    public DateTimeOffset? ReactionUntil { get; set; }
    /// <summary>Seconds left on a seated player's action clock, or 0 for bots and idle seats.
    /// Drives a draining ring around the actor's chip, as in a real table.</summary>
    [ObservableProperty] private double _timeLeft;

    /// <summary>
    /// Felt coordinates for the chip (X, Y) and its bet marker (BetX, BetY); each is observable, so
    /// the view follows any move.
    /// </summary>
    [ObservableProperty] private double _x;
    [ObservableProperty] private double _y;
    [ObservableProperty] private double _betX;
    [ObservableProperty] private double _betY;
}
