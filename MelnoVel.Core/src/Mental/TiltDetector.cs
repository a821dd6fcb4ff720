/*
 * Splits each tournament's recorded decisions into those made in the few hands after a trigger
 * hand (a bad beat or a big loss in big blinds) and all the others. It scores both groups with the
 * same quality measures and grades the gap between them into a tilt level with a French
 * explanation. TiltMonitor does the same job live: HandEnded stores the latest trigger and resets
 * an error count, then Decision counts errors in the hands that follow. Decision returns nothing
 * until HandEnded has seen a trigger.
 */
using System.Globalization;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Debrief;

namespace MelnoVel.Core.Mental;

/// <summary>
/// Detects "tilt" — playing worse after bad luck — from the local debriefs already
/// recorded. This is about plain poker play, not financial betting: tilt means
/// chasing a bad beat with hands you would normally fold.
/// </summary>
/// <remarks>
/// Pure and deterministic: no clock, no I/O. Decisions taken in the hands following a
/// trigger are compared with all other decisions; the report wording is in French.
/// </remarks>
public static class TiltDetector
{
    /// <summary>
    /// Number of hands after a trigger whose decisions count as "after"; a trigger at hand 40
    /// covers hands 41 through 48.
    /// </summary>
    public const int Window = 8;
    public const double BigLossBb = 15d;
    public const double BadBeatEquity = 0.6;
    public const int MinEvents = 3;
    public const int MinDecisionsAfter = 12;

    /// <summary>
    /// A bad beat needs a loss and a known all-in equity of at least 0.6, so hands with no all-in
    /// equity never qualify.
    /// </summary>
    public static bool IsBadBeat(HandRecord h) =>
        h.Delta < 0 && h.AllInEquity is { } equity && equity >= BadBeatEquity;

    /// <summary>
    /// A DeltaBb of -15 is a trigger; -14.9 is not, unless the hand is also a bad beat.
    /// </summary>
    public static bool IsTrigger(HandRecord h) => IsBadBeat(h) || h.DeltaBb <= -BigLossBb;

    public static bool IsError(DecisionRecord d) => d.Verdict is Verdict.MinorError or Verdict.MajorError;

    private static bool Aggressive(string action) =>
        action is "Relance" or "Tapis" or "Mise" or "Suit";

    private static bool PassiveAdvice(string recommended)
    {
        var advice = recommended.Trim().ToLowerInvariant();
        // The advice is trimmed and lowercased before the prefix check, so leading spaces or
        // capitals still match.
        return advice.StartsWith("passer") || advice.StartsWith("checker");
    }

    /// <summary>
    /// The action must exactly match one of the four aggressive labels, with the same case, while
    /// the advice starts with passer or checker.
    /// </summary>
    public static bool TooLoose(DecisionRecord d) =>
        IsError(d) && Aggressive(d.Action) && PassiveAdvice(d.Recommended);

    public static DecisionQuality Quality(IEnumerable<DecisionRecord> decisions)
    {
        // The input is materialized once so the five aggregates below do not enumerate the source
        // five times.
        var list = decisions.ToList();
        return new DecisionQuality(
            list.Count,
            list.Count(IsError),
            list.Count(d => d.Verdict == Verdict.MajorError),
            list.Sum(d => d.EvLossBb),
            list.Count(TooLoose));
    }

    public static TiltReport Analyze(IEnumerable<TournamentDebrief> tournaments)
    {
        var decisionsAfter = new List<DecisionRecord>();
        var decisionsOther = new List<DecisionRecord>();
        var triggersCount = 0;
        var badBeatsCount = 0;
        var bigLossesCount = 0;
        var tournamentsCount = 0;
        foreach (var debrief in tournaments)
        {
            tournamentsCount++;
            var triggers = debrief.Hands.OrderBy(h => h.HandNumber).ToList()
                .Where(IsTrigger).ToList();
            triggersCount += triggers.Count;
            badBeatsCount += triggers.Count(IsBadBeat);
            // A hand that is both a bad beat and a big loss counts only as a bad beat, so bad
            // beats plus big losses always equals the trigger count.
            bigLossesCount += triggers.Count(h => !IsBadBeat(h));
            // Each decision goes into exactly one list. Decisions on the trigger hand itself fall
            // outside the window because the comparison is strict.
            foreach (var d in debrief.DecisionList)
                (triggers.Any(h => d.HandNumber > h.HandNumber
                                   && d.HandNumber <= h.HandNumber + Window) ? decisionsAfter : decisionsOther)
                        .Add(d);
        }
        var after = Quality(decisionsAfter);
        var other = Quality(decisionsOther);
        // Both groups need at least 12 decisions, so a history with almost no calm hands also
        // yields NotEnoughData.
        if (triggersCount < MinEvents
            || after.Decisions < MinDecisionsAfter
            || other.Decisions < MinDecisionsAfter)
        {
            return new TiltReport(TiltLevel.NotEnoughData,
                triggersCount, badBeatsCount, bigLossesCount, tournamentsCount,
                after, other,
                $"Pas encore assez de données : il faut au moins {MinEvents} coups durs et {MinDecisionsAfter} décisions après ceux-ci "
                    + $"(pour l'instant : {triggersCount} coup{(triggersCount > 1 ? "s" : "")} dur{(triggersCount > 1 ? "s" : "")}, {after.Decisions} décision{(after.Decisions > 1 ? "s" : "")}). "
                    + "Jouez quelques tournois dans l'Entraîneur : le détecteur se remplit tout seul.");
        }
        // Accuracy gap in percentage points: 0.80 elsewhere and 0.68 after gives 12.
        var accuracyDrop = (other.Accuracy - after.Accuracy) * 100.0;
        // When the baseline EV loss per decision is at most 0.05, a fixed ratio replaces the
        // division, which avoids dividing by a near-zero baseline.
        var lossRatio = other.EvLossPerDecision <= 0.05
            ? (after.EvLossPerDecision > 0.3 ? 3.0 : 1.0)
            : after.EvLossPerDecision / other.EvLossPerDecision;
        // A drop of 12 with a ratio of 2.5 gives Strong. A drop of 12 with a ratio of 1.2 gives
        // Light, because the drop is at least 6.
        var level = accuracyDrop >= 15 || (accuracyDrop >= 8 && lossRatio >= 2)
            ? TiltLevel.Strong
            : accuracyDrop >= 6 || lossRatio >= 1.6
                ? TiltLevel.Light
                : TiltLevel.None;
        var summary = $"Après un coup dur, votre précision est de {after.Accuracy * 100:0} % sur les {Window} mains suivantes, contre {other.Accuracy * 100:0} % le reste du temps";
        // The note needs at least three errors after a trigger, a loose share of at least 60%, and
        // a share more than 15 points above the baseline.
        var looseNote = after.Errors >= 3 && after.LooseShare >= 0.6 && after.LooseShare > other.LooseShare + 0.15
            ? $" La plupart de ces erreurs ({after.LooseShare * 100:0} %) consistent à trop s'engager : suivre, miser ou relancer quand il fallait passer. C'est le tilt « je veux me refaire »."
            : "";
        // The None wording leaves out the loose note even when its conditions hold.
        var explanation = level switch
        {
            TiltLevel.Strong => summary + $" : une baisse nette de {accuracyDrop.ToString("0", Fr)} points. Les coups durs vous coûtent cher."
                + looseNote + " "
                + "Parade : après un coup dur, respiration de 30 secondes et une règle simple : pas de main limite pendant les 5 mains suivantes.",
            TiltLevel.Light => summary + ". Une légère baisse : rien d'alarmant, mais c'est un signe à surveiller."
                + looseNote + " "
                + "Parade : nommez le coup dur (« bad beat, la décision était bonne ») puis concentrez-vous sur la main suivante.",
            _ => summary + ". Les coups durs n'affectent pas vos décisions : excellent sang-froid, continuez comme ça."
        };
        return new TiltReport(level, triggersCount, badBeatsCount, bigLossesCount, tournamentsCount, after, other, explanation);
    }

    /// <summary>
    /// Used only to format the accuracy drop in the Strong wording.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
}

/// <summary>
/// Lightweight live monitoring: watches a freshly finished hand for a trigger.
/// </summary>
public sealed class TiltMonitor
{
    /// <summary>
    /// Null until the first trigger is seen; the next trigger overwrites it.
    /// </summary>
    private int? _lastTriggerHand;
    private int _errorsSince;

    public string? Message { get; private set; }

    public string? HandEnded(HandRecord hand)
    {
        // Hands that are not triggers leave the state and Message unchanged.
        if (!TiltDetector.IsTrigger(hand)) return null;
        _lastTriggerHand = hand.HandNumber;
        _errorsSince = 0;
        Message = TiltDetector.IsBadBeat(hand)
            ? $"Bad beat : vous étiez favori à {hand.AllInEquity * 100:0} %. Votre décision était bonne, seul le résultat est mauvais. Une grande respiration avant la main suivante."
            : $"Coup dur : {-hand.DeltaBb:0} grosses blindes perdues. Prenez quelques secondes : la main suivante est une nouvelle main.";
        return Message;
    }

    public string? Decision(DecisionRecord d)
    {
        if (_lastTriggerHand is not { } t || d.HandNumber > t + TiltDetector.Window) return null;
        if (!TiltDetector.IsError(d)) return null;
        _errorsSince++;
        // The warning fires only on the second error. Later errors return null until a new trigger
        // resets the count.
        if (_errorsSince != 2) return null;
        Message = "Attention : deux erreurs depuis le coup dur. C'est souvent le début du tilt. Faites une courte pause (bouton Pause) et respirez avant de reprendre.";
        return Message;
    }
}
