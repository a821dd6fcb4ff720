namespace MelnoVel.Core.Training;

public enum TrainerAction
{
    Fold,
    Check,
    Call,
    Bet,
    /// <summary>Relance complète ; le montant inclut ce qui est déjà engagé.</summary>
    Raise,
    AllIn,
    /// <summary>Post de mise obligatoire ; jamais une option de choix du joueur.</summary>
    PostSmallBlind,
    PostBigBlind,
    PostAnte,
}

/// <summary>
/// These are the same choices as TrainerAction minus the forced posts, so advice never suggests
/// posting.
/// </summary>
public enum AdviceKind { Fold, Check, Call, Bet, Raise, AllIn }

public enum BotLevel { Beginner, Intermediate, Expert }
