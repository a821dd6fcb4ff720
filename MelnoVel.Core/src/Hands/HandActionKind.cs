namespace MelnoVel.Core.Hands;

public enum HandActionKind
{
    Ante,
    SmallBlind,
    BigBlind,
    Fold,
    Check,
    Call,
    Bet,
    /// <summary>Relance complète ; le montant inclut la mise déjà engagée de ce tour.</summary>
    Raise,
    Overbet,
}

public enum HandStreet
{
    /// <summary>
    /// Unlike Models.Street, this has no Showdown value.
    /// </summary>
    Preflop,
    Flop,
    Turn,
    River,
}

public enum HandSite
{
    PokerStars,
    Winamax,
}
