using MelnoVel.Core.Models;

namespace MelnoVel.Core.Training;

/// <summary>
/// A single recorded action in the current hand.
/// </summary>
public sealed record LoggedAction(
    TrainerPlayer Player,
    Street Street,
    TrainerAction Action,
    int Amount);
