using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MelnoVel.Core.Opponents;
using MelnoVel.Core.Training;

namespace MelnoVel.App.ViewModels;

/// <summary>Un siege pret a etre affiche.</summary>
public sealed partial class TrainerSeat : ObservableObject
{
    public required int Index { get; init; }
    /// Position en % du cadre du feutre.
    public double X { get; init; }
    /// <summary>
    /// Seat and bet coordinates are init-only, so the geometry is fixed once built. Only the
    /// observable fields below raise change notifications.
    /// </summary>
    public double Y { get; init; }
    public double BetX { get; init; }
    public double BetY { get; init; }

    /// <summary>
    /// These are display-ready strings. An empty string means nothing is shown.
    /// </summary>
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _stack = "";
    [ObservableProperty] private string _bet = "";
    [ObservableProperty] private string _action = "";
    [ObservableProperty] private string _position = "";
    [ObservableProperty] private string _style = "";
    [ObservableProperty] private bool _isActor;
    [ObservableProperty] private bool _isDealer;
    [ObservableProperty] private bool _isHero;
    [ObservableProperty] private bool _folded;
    [ObservableProperty] private bool _eliminated;
    [ObservableProperty] private bool _showBacks;
    /// L'une des meilleures mains du moment (les ex aequo comptent tous).
    [ObservableProperty] private bool _winner;
    /// Nom de la main ("Brelan", "Quinte"...).
    [ObservableProperty] private string _handName = "";
    /// Badges HUD du joueur.
    [ObservableProperty] private string _hud = "";

    /// <summary>
    /// This collection is never replaced, so bindings stay attached. Update it by changing its
    /// contents.
    /// </summary>
    public ObservableCollection<CardChip> Cards { get; } = new();
}

/// <summary>Un profil a deviner, avec un nom pour l'affichage.</summary>
public sealed record ProfileChoice(OpponentProfile? Profile, string Name);

/// <summary>Une ligne de l'onglet Adversaires : guess + verite + pastille.</summary>
public sealed partial class OpponentLine : ObservableObject
{
    public required TrainerPlayer Player { get; init; }
    /// <summary>
    /// This reads through to Player on every access and raises no change notification of its own.
    /// </summary>
    public string Name => Player.Name;

    [ObservableProperty] private string _stats = "";
    [ObservableProperty] private ProfileChoice? _guess;
    [ObservableProperty] private string? _truth;
    /// <summary>
    /// Nothing in this class computes this from Guess and Truth. It must be set whenever either of
    /// them changes.
    /// </summary>
    [ObservableProperty] private bool _correct;
    [ObservableProperty] private bool _revealed;
}
