using MelnoVel.Core.Infrastructure;
using MelnoVel.Core.Models;
using MelnoVel.Core.Training;

namespace MelnoVel.Core.Academy;

// ──────────────────────────── modèle ────────────────────────────

public enum AssessmentLength { Quick, Complete }

/// <summary>Niveaux affichés.</summary>
public enum PlayerLevel { Beginner, ConfirmedBeginner, Intermediate, Advanced, Expert }

/// <summary>Ce que le joueur se déclare — informatif, jamais tranchant.</summary>
public enum SelfLevel { Novice, Beginner, Intermediate, Experienced, SemiPro, Pro }

/// <summary>
/// Les grands axes du domaine (langage commun des tests et du certificat).
/// </summary>
public enum SkillId
{
    /// <summary>
    /// Values follow declaration order, so inserting or reordering members changes the number
    /// behind existing names.
    /// </summary>
    Positions,
    PreflopOpen,
    BlindDefense,
    PotOdds,
    Outs,
    Equity,
    PushFold,
    CBet,
    RiverBet,
    Icm,
    HandRead,
    Draws,
    OpponentRead,
    Exploit,
    RangeRead,
}

/// <summary>
/// Declared from best to worst, so a higher value means a more serious error.
/// </summary>
public enum Verdict { Correct, Acceptable, MinorError, MajorError }

/// <summary>Niveau d'un terme du lexique.</summary>
public enum TermLevel { Beginner, Intermediate, Advanced }

/// <summary>La cadence de répétition dépend du statut de l'élève.</summary>
public enum TermStatus { New, Learning, Known }

/// <summary>
/// Math is not paired with an opposite like the four style tendencies.
/// </summary>
public enum Tendency { TooTight, TooLoose, TooPassive, TooAggressive, Math }

// ──────────────────────────── coach ────────────────────────────

/// <summary>
/// Seam modèle de langage. `Available` pour un premier rendu instantané.
/// </summary>
public interface ICoachLanguageModel
{
    bool Available { get; }
    /// <summary>
    /// The token can cancel a slow explanation; the default token never cancels.
    /// </summary>
    Task<string> ExplainAsync(CoachContext context, CancellationToken ct = default);
}
