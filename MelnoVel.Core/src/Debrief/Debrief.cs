/*
 * Turns a finished trainer tournament into a debrief and stores it. DebriefBuilder.Build reads the
 * game, its hand records and its decision records, and computes a 0–100 decision score, a letter
 * grade, EV lost, luck, a stack curve, up to five pivotal hands and per-skill reviews. It then
 * writes a French summary from those figures. Pivot explains each pivotal hand by looking up that
 * hand's decisions through its DecisionIndexes into the same decision list. DebriefRepository
 * saves the whole debrief as JSON next to a few summary columns, lists those columns per user,
 * reloads one debrief by id and deletes it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Data;
using MelnoVel.Core.Training;

namespace MelnoVel.Core.Debrief;

/// <summary>Construction du bilan d'un tournoi à partir des mains et des décisions de la session.</summary>
public static class DebriefBuilder
{
    /// <summary>
    /// Uses the plural only when n is greater than 1, so 0 and 1 take the singular, as French does:
    /// Plural(0, "main", "mains") gives "0 main".
    /// </summary>
    public static string Plural(int n, string singular, string plural) => $"{n} {(n > 1 ? plural : singular)}";

    /// <summary>Fraction de 1 pour un verdict (exact 1, acceptable 0,75, petite erreur 0,4, erreur importante 0).</summary>
    public static double ScoreOf(Verdict v) => v switch
    {
        Verdict.Correct => 1.0,
        Verdict.Acceptable => 0.75,
        Verdict.MinorError => 0.4,
        _ => 0.0
    };

    /// <summary>
    /// Expects a 0–100 score, as Build produces, and the thresholds are inclusive: 85 gives A,
    /// while 84.9 gives B.
    /// </summary>
    public static string GradeOf(double score) => score >= 85 ? "A" : score >= 70 ? "B" : score >= 55 ? "C" : score >= 40 ? "D" : "E";

    /// <summary>
    /// Each hand's DecisionIndexes must be valid positions in decisions, because Pivot indexes
    /// straight into that list.
    /// </summary>
    public static TournamentDebrief Build(TrainerGame game, DateTimeOffset started, IReadOnlyList<HandRecord> hands, IReadOnlyList<DecisionRecord> decisions)
    {
        TrainerPlayer hero = game.Hero;
        // Averages the verdict fractions, scales the mean to 100 and rounds it to one decimal. For
        // example, one Correct (1.0) and one MinorError (0.4) average 0.7, giving 70.0 and grade
        // B. With no decisions the score is 0, and the grade later becomes a dash.
        double score = decisions.Count == 0 ? 0 : Math.Round(decisions.Average(d => ScoreOf(d.Verdict)) * 100, 1);
        int good = decisions.Count(d => d.Verdict is Verdict.Correct or Verdict.Acceptable);
        int bad = decisions.Count(d => d.Verdict == Verdict.MajorError);
        double evLost = Math.Round(decisions.Sum(d => d.EvLossBb), 1);
        // Hands with a null luck value add nothing to the total.
        double luck = hands.Sum(h => h.LuckChips ?? 0);

        // The curve starts at hand 0 with the configured starting stack, so the first real hand
        // has a baseline to compare against.
        var curve = new List<StackPoint> { new(0, game.Config.StartingStack) };
        curve.AddRange(hands.Select(h => new StackPoint(h.HandNumber, h.StackAfter)));

        // Keeps the five hands with the largest absolute chip swing, biggest first, and skips
        // hands where the stack did not change.
        var pivotal = hands.Where(h => h.Delta != 0).OrderByDescending(h => Math.Abs(h.Delta)).Take(5)
            .Select(h => Pivot(h, decisions)).ToList();

        // Leaves out decisions that have no skill. Each remaining skill gets its decision count,
        // its minor plus major errors and its summed EV loss, and the list is ordered from the
        // costliest skill down.
        var skillReviews = decisions.Where(d => d.Skill is not null)
            .GroupBy(d => d.Skill!.Value)
            .Select(g => new SkillReview(g.Key, g.Count(),
                g.Count(d => d.Verdict is Verdict.MinorError or Verdict.MajorError),
                Math.Round(g.Sum(d => d.EvLossBb), 1)))
            .OrderByDescending(r => r.EvLossBb).ToList();
        // Recommends at most two skills: the costliest in EV among those with at least one error.
        var recommended = skillReviews.Where(r => r.Errors > 0).Take(2).Select(r => r.Skill).ToList();

        // A recorded finish position wins. Otherwise the hero is ranked among players still in by
        // counting those with a larger stack, so a hero out-chipped by two remaining players is
        // third.
        int position = hero.FinishPosition ?? 1 + game.Players.Count(p => !p.Eliminated && p.Stack > hero.Stack);

        var phrases = new List<string>();
        phrases.Add(position == 1
            ? $"Vous remportez le tournoi ({game.Players.Count} joueurs) en {Plural(game.HandNumber, "main", "mains")}."
            : $"Vous terminez {position}e sur {game.Players.Count} après {Plural(game.HandNumber, "main", "mains")}.");
        phrases.Add(decisions.Count == 0
            ? "Aucune décision à analyser."
            : $"Note de décision : {score:0}/100 ({GradeOf(score)}). {good} décision{(good > 1 ? "s" : "")} sur {decisions.Count} jugée{(good > 1 ? "s" : "")} bonne{(good > 1 ? "s" : "")} ou acceptable{(good > 1 ? "s" : "")}, {Plural(bad, "erreur importante", "erreurs importantes")}, environ {evLost.ToString("0.#", Fr)} BB d'EV perdue.");

        // The luck sentence appears only when at least one hand has a luck value, and it counts
        // those same hands.
        var shown = hands.Where(h => h.LuckChips is not null).ToList();
        if (shown.Count > 0)
            phrases.Add($"Chance sur {(shown.Count > 1 ? $"les {shown.Count} tapis montrés" : "le tapis montré")} : {luck.ToString("+0;-0;0", Fr)} jetons par rapport à l'espérance ({(luck > 0 ? "les cartes vous ont aidé" : luck < 0 ? "les cartes ne vous ont pas aidé" : "neutre")}).");

        if (pivotal.Count > 0)
        {
            // Because pivotal is sorted by swing size, the first loss and the first gain found are
            // the largest ones within the top five.
            var worst = pivotal.FirstOrDefault(p => p.Hand.Delta < 0);
            var best = pivotal.FirstOrDefault(p => p.Hand.Delta > 0);
            if (best is not null) phrases.Add($"Main la plus rentable : n°{best.Hand.HandNumber} ({best.Hand.HeroCards}, {best.Hand.Delta.ToString("+#,0", Fr)} jetons).");
            if (worst is not null) phrases.Add($"Main la plus coûteuse : n°{worst.Hand.HandNumber} ({worst.Hand.HeroCards}, {worst.Hand.Delta.ToString("#,0", Fr)} jetons) — {worst.Verdict.ToLowerInvariant()}.");
        }
        if (recommended.Count > 0)
            phrases.Add("À travailler en priorité : " + string.Join(", ", recommended.Select(s => Skills.Get(s).Name)) + ".");

        // EndedAt is the moment the debrief is built.
        return new TournamentDebrief
        {
            StartedAt = started,
            EndedAt = DateTimeOffset.Now,
            Players = game.Players.Count,
            FinishPosition = position,
            HandsPlayed = game.HandNumber,
            StartingStack = game.Config.StartingStack,
            FinalStack = hero.Stack,
            Score = score,
            Grade = decisions.Count == 0 ? "—" : GradeOf(score),
            Decisions = decisions.Count,
            GoodDecisions = good,
            MajorErrors = bad,
            EvLossBb = evLost,
            LuckChips = Math.Round(luck),
            StackCurve = curve,
            Hands = hands.ToList(),
            DecisionList = decisions.ToList(),
            Pivotal = pivotal,
            SkillReviews = skillReviews,
            RecommendedSkills = recommended,
            Summary = string.Join(" ", phrases)
        };
    }

    /// <summary>
    /// Builds the verdict label and the explanatory note for one pivotal hand.
    /// </summary>
    private static PivotalHand Pivot(HandRecord h, IReadOnlyList<DecisionRecord> decisions)
    {
        // La décision au verdict le moins bon (puis la plus coûteuse en EV) — pour nommer la décision clé.
        DecisionRecord? pick = h.DecisionIndexes.Select(i => decisions[i]).OrderBy(d => ScoreOf(d.Verdict)).ThenByDescending(d => d.EvLossBb).FirstOrDefault();
        // Without any hero decision the label says so; otherwise the worst decision's verdict
        // labels the whole hand.
        string verdict = pick is null ? "Pas de décision de votre part" : pick.Verdict switch
        {
            Verdict.Correct => "Décisions correctes",
            Verdict.Acceptable => "Décisions acceptables",
            Verdict.MinorError => "Petite erreur",
            _ => "Erreur importante"
        };
        var notes = new List<string>();
        // Only errors get a note comparing the chosen action with the recommended one, and the EV
        // figure is shown only above 0.05 BB.
        if (pick is not null && pick.Verdict is Verdict.MinorError or Verdict.MajorError)
            notes.Add($"{pick.Street} : vous avez choisi « {pick.Action.ToLowerInvariant()} », le coach recommandait « {pick.Recommended} »" + (pick.EvLossBb > 0.05 ? $" (≈ {pick.EvLossBb.ToString("0.0", Fr)} BB d'EV perdue)." : "."));
        // All-in hands explain the result through equity. A loss while holding 50% or more is put
        // on the cards, and a win while below 50% is credited to them.
        if (h.AllInEquity is double eq)
        {
            // Positive luck reads as luck and negative luck as bad luck. A hand without a luck
            // value leaves this part empty.
            string luck = h.LuckChips is double l ? (l >= 0 ? l.ToString("+#,0", Fr) + " jetons de chance" : l.ToString("#,0", Fr) + " jetons de malchance") : "";
            string approx = h.LuckApproximate ? " (estimation : plusieurs adversaires ou pots annexes)" : "";
            string context = h.Delta < 0 && eq >= 0.5 ? "Vous étiez devant quand l'argent est entré : la perte vient des cartes, pas de la décision."
                : h.Delta > 0 && eq < 0.5 ? "Vous étiez derrière quand l'argent est entré : les cartes vous ont sauvé." : "";
            notes.Add($"Tapis à {eq.ToString("P0", Fr)} d'équité contre {h.Opponents} : {luck}{approx}. {context}".Trim());
        }
        else if (h.WentToShowdown)
            notes.Add($"Abattage contre {h.Opponents}.");
        // Falls back to the hand's outcome text, so every pivotal hand ends up with a note.
        if (notes.Count == 0) notes.Add(h.Outcome + ".");
        return new PivotalHand(h, verdict, string.Join(" ", notes));
    }

    /// <summary>
    /// Every number in the summary is formatted with French conventions, such as comma decimals.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
}

/// <summary>Une ligne du bilan (liste).</summary>
public sealed record TournamentSummary(long Id, string Source, DateTimeOffset EndedAt, int Players, int FinishPosition, int Hands, double Score, string Grade);

/// <summary>Persistance des bilans (table <c>training_tournaments</c>, le JSON intégral dans debrief_json).</summary>
public sealed class DebriefRepository
{
    /// <summary>
    /// The same default options write and read debrief_json, so the stored JSON follows the
    /// TournamentDebrief property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();
    private readonly MelnoVelDatabase db;

    public DebriefRepository(MelnoVelDatabase db) => this.db = db;

    /// <summary>Enregistre un bilan, renvoie son identifiant.</summary>
    public long Save(TournamentDebrief d, string source = "trainer", long userId = 1)
    {
        using var con = db.Open();
        // Dates are stored as round-trip "o" strings, which List parses back with
        // DateTimeOffset.Parse.
        return Db.Insert(con, """
            INSERT INTO training_tournaments(user_id, source, started_at, ended_at, players, finish_position, hands, score, grade, debrief_json)
            VALUES ($u, $s, $st, $en, $p, $f, $h, $sc, $g, $j)
            """, new Dictionary<string, object?>
        {
            ["$u"] = userId, ["$s"] = source, ["$st"] = d.StartedAt.ToString("o"), ["$en"] = d.EndedAt.ToString("o"),
            ["$p"] = d.Players, ["$f"] = d.FinishPosition, ["$h"] = d.HandsPlayed, ["$sc"] = d.Score, ["$g"] = d.Grade,
            ["$j"] = JsonSerializer.Serialize(d, Json)
        });
    }

    /// <summary>
    /// Returns rows newest first by id, capped at limit. Only the summary columns are read, never
    /// the JSON.
    /// </summary>
    public List<TournamentSummary> List(long userId = 1, int limit = 200)
    {
        using var con = db.Open();
        return Db.Query(con, "SELECT id, source, ended_at, players, finish_position, hands, score, grade FROM training_tournaments\nWHERE user_id = $u ORDER BY id DESC LIMIT $l",
            r => new TournamentSummary(r.GetInt64(0), r.GetString(1), DateTimeOffset.Parse(r.GetString(2)), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5), r.GetDouble(6), r.GetString(7)),
            new Dictionary<string, object?> { ["$u"] = userId, ["$l"] = limit });
    }

    public TournamentDebrief? Get(long id)
    {
        using var con = db.Open();
        // A missing row leaves json null, and the method then returns null.
        string? json = Db.Scalar(con, "SELECT debrief_json FROM training_tournaments WHERE id = $id", new Dictionary<string, object?> { ["$id"] = id }) as string;
        // The row id is applied after reading, so the returned debrief carries its database key.
        return json is null ? null : JsonSerializer.Deserialize<TournamentDebrief>(json, Json) with { Id = id };
    }

    public void Delete(long id)
    {
        using var con = db.Open();
        // Deleting an id that has no row removes nothing.
        Db.Execute(con, "DELETE FROM training_tournaments WHERE id = $id", new Dictionary<string, object?> { ["$id"] = id });
    }
}
