/*
 * Works out the user's achievements from stored data rather than from events. `Check` loads the
 * codes already earned, then derives counts from tournaments, practice attempts, sessions,
 * glossary stats and skill ratings. It collects each code whose condition holds and is not yet
 * earned, and passes it to `Award`. It returns only the badges whose insert actually added a row.
 * `Earned` and the streak methods read the same tables, and each call opens its own connection
 * from `_db`.
 */
using Microsoft.Data.Sqlite;
using MelnoVel.Core.Data;
using MelnoVel.Core.Debrief;

namespace MelnoVel.Core.Academy;

/// <summary>
/// Succès et médailles.
///
/// Règle d'architecture : l'acquisition se **calcule**, elle ne se déclenche pas.
/// Chaque succès se déduit de l'état persisté (tournois, sessions, vocabulaire,
/// compétences). Un succès n'est donc jamais "perdu" : il manquait à la base,
/// il sera recalculé.
/// </summary>
public sealed class AchievementService
{
    private MelnoVelDatabase _db;

    /// <summary>
    /// `Check` has no rule for this code, so it is only earned through a direct `Award` call.
    /// </summary>
    public const string ExpertWin = "expert_win";

    /// <summary>
    /// Rating thresholds out of 100 for the mastery medals; a skill rated 65 qualifies for tiers 1
    /// and 2.
    /// </summary>
    public static readonly (int Tier, string Name, double At)[] MedalTiers =
        [ (1, "bronze", 40), (2, "argent", 60), (3, "or", 80) ];

    public static IReadOnlyList<Badge> Trophies { get; } =
    [
        new("first_win", "Première victoire", "Remporter un tournoi d'entraînement.", "Tournois", "\xe7fc"),
        new("wins_5", "Série de champion", "Remporter 5 tournois d'entraînement.", "Tournois", "\xe7fc"),
        new("wins_20", "Légende de la table", "Remporter 20 tournois d'entraînement.", "Tournois", "\xe7fc"),
        new("podium", "Podium", "Finir dans les 3 premiers d'un tournoi d'au moins 6 joueurs.", "Tournois", "\xe734"),
        new("perfect_game", "Partie parfaite", "Obtenir une note de décision d'au moins 90/100 sur un tournoi.", "Tournois", "\xe735"),
        new("expert_win", "Tueur d'experts", "Remporter un tournoi contre des adversaires experts.", "Tournois", "\xe945"),
        new("streak_3", "Bonne habitude", "S'entraîner 3 jours de suite.", "Régularité", "\xe787"),
        new("streak_7", "Semaine parfaite", "S'entraîner 7 jours de suite.", "Régularité", "\xe787"),
        new("streak_30", "Discipline de pro", "S'entraîner 30 jours de suite.", "Régularité", "\xe787"),
        new("ex_100", "Centurion", "Réaliser 100 exercices corrigés.", "Volume", "\xe9d9"),
        new("ex_500", "Grinder", "Réaliser 500 exercices corrigés.", "Volume", "\xe9d9"),
        new("ex_1000", "Marathonien", "Réaliser 1 000 exercices corrigés.", "Volume", "\xe9d9"),
        new("perfect_series", "Sans faute", "Terminer une série d'au moins 10 situations avec 100 % de bonnes réponses.", "Précision", "\xe73e"),
        new("words_50", "Bilingue du poker", "Apprendre 50 mots du dictionnaire.", "Vocabulaire", "\xe82d"),
    ];

    /// Médailles de maîtrise : une par (compétence, palier), toutes décernables
    /// indépendamment.
    public static IReadOnlyList<Badge> Medals { get; } =
        Skills.All.SelectMany(s => MedalTiers.Select(t => new Badge(
            $"skill_{s.Id}_{t.Tier}",
            $"{s.Name} · {t.Name}",
            $"Atteindre {t.At:0}/100 en « {s.Name} ».",
            "Maîtrise",
            "\xe7c1",
            t.Tier,
            s.Id))).ToList();

    /// <summary>
    /// Trophies come first, then the medals in skill order, then tier order within each skill.
    /// </summary>
    public static IReadOnlyList<Badge> All { get; } = [.. Trophies, .. Medals];

    /// <summary>
    /// `First` throws when no badge has the code, so callers must pass a catalogued code.
    /// </summary>
    public static Badge Get(string code) => All.First(b => b.Code == code);

    public AchievementService(MelnoVelDatabase db) => _db = db;

    /// Tout ce que l'on a débloqué, avec la date du déblocage.
    public List<EarnedBadge> Earned(long userId = AcademyRepository.LocalUser)
    {
        using var conn = _db.Open();
        // `earned_at` is stored as text and parsed back with `DateTimeOffset.Parse`, so the rows
        // must hold the format written by `Db.Now()`.
        var rows = Db.Query(conn,
            @"SELECT code, earned_at
              FROM achievements
              WHERE user_id = $u
              ORDER BY earned_at",
            r => (Code: r.GetString(0), At: DateTimeOffset.Parse(r.GetString(1))),
            new() { ["$u"] = userId });
        // Rows whose code is not in `All` are dropped here, which keeps the `Get` call below from
        // throwing.
        return rows
            .Where(x => All.Any(b => b.Code == x.Code))
            .Select(x => new EarnedBadge(Get(x.Code), x.At))
            .ToList();
    }

    /// Débloque un succès (idempotent) ; retourne vrai s'il vient d'être obtenu.
    public bool Award(string code, long userId = AcademyRepository.LocalUser)
    {
        using var conn = _db.Open();
        // The affected-row count is 1 when the row is inserted and 0 when the insert is ignored,
        // so the result distinguishes a new award from a repeat.
        return Db.Execute(
            conn,
            "INSERT OR IGNORE INTO achievements(user_id, code, earned_at) VALUES ($u, $c, $t)",
            new() { ["$u"] = userId, ["$c"] = code, ["$t"] = Db.Now() }) > 0;
    }

    /// Recalcule tous les succès à partir des sessions et des tournois enregistrés ;
    /// retourne ceux qui viennent d'être obtenus.
    public IReadOnlyList<Badge> Check(long userId = AcademyRepository.LocalUser)
    {
        // Codes already held are skipped by `When`, so `due` lists only candidates that are not
        // yet in the table.
        var earned = Earned(userId).Select(e => e.Badge.Code).ToHashSet();
        var due = new List<string>();
        void When(bool condition, string code)
        {
            if (condition && !earned.Contains(code))
                due.Add(code);
        }

        var repo = new AcademyRepository(_db);
        var tournaments = new DebriefRepository(_db).List(userId, 1000);
        var wins = tournaments.Count(t => t.FinishPosition == 1);

        When(wins >= 1, "first_win");
        When(wins >= 5, "wins_5");
        When(wins >= 20, "wins_20");
        // Example: finishing 3rd of 6 players qualifies, but 3rd of 5 or 4th of 8 does not.
        When(tournaments.Any(t => t.Players >= 6 && t.FinishPosition <= 3), "podium");
        When(tournaments.Any(t => t.Score >= 90), "perfect_game");

        var practice = repo.CountPracticeAttempts(userId);
        When(practice >= 100, "ex_100");
        When(practice >= 500, "ex_500");
        When(practice >= 1000, "ex_1000");
        var sessions = new SessionRepository(_db).List(null, 5000, userId);
        When(sessions
                 .Any(s => SessionKinds.IsExercise(s.Kind)
                           && s.EndedAt is not null
                           && s.Items >= 10
                           && s.Score is >= 0.999),
             "perfect_series");

        // A day counts as active if a session started or a tournament ended on it.
        var activity = sessions.Select(s => s.StartedAt)
            .Concat(tournaments.Select(t => t.EndedAt));
        var best = BestStreak(activity);
        When(best >= 3, "streak_3");
        When(best >= 7, "streak_7");
        When(best >= 30, "streak_30");

        var words = new GlossaryService(_db).Stats(null, userId);
        When(words.Known >= 50, "words_50");

        // Each rated skill earns every tier at or below its rating; a rating of 85 queues tiers 1,
        // 2 and 3, for example `skill_X_1` to `skill_X_3`.
        foreach (var skill in repo.GetSkills(userId).Where(s => s.Rated))
        foreach (var tier in MedalTiers.Where(t => skill.Rating >= t.At))
        {
            When(true, $"skill_{skill.Skill}_{tier.Tier}");
        }

        // `ToList` forces `Award` to run for every due code. A code that another call inserted
        // meanwhile returns false and is left out of the result.
        return due.Where(code => Award(code, userId)).Select(Get).ToList();
    }

    /// Jours de suite travaillés jusqu'à aujourd'hui (ou hier, sans pénaliser
    /// l'heure de réveil).
    public int CurrentStreak(long userId = AcademyRepository.LocalUser)
    {
        // Dates are converted to local time before truncating, so activity late in the evening
        // counts for the local day.
        var days = new HashSet<DateTime>(
            new SessionRepository(_db).List(null, 5000, userId).Select(s => s.StartedAt.ToLocalTime().Date)
                .Concat(new DebriefRepository(_db).List(userId, 1000)
                            .Select(t => t.EndedAt.ToLocalTime().Date)));
        // If nothing happened today, counting starts from yesterday. Activity on the two previous
        // days gives a streak of 2, whether or not the user has trained yet today.
        var day = days.Contains(DateTime.Today) ? DateTime.Today : DateTime.Today.AddDays(-1);
        var streak = 0;
        while (days.Contains(day)) { streak++; day = day.AddDays(-1); }
        return streak;
    }

    public static int BestStreak(IEnumerable<DateTimeOffset> activity)
    {
        var days = activity.Select(a => a.ToLocalTime().Date).Distinct()
            .OrderBy(d => d).ToList();
        var best = 0;
        var run = 0;
        for (var i = 0; i < days.Count; i++)
        {
            // A day exactly one after the previous one extends the run, and any gap resets it to
            // 1. For days 1, 2, 3 and 5 the runs are 1, 2, 3 and 1, so the best is 3. Empty input
            // returns 0.
            run = i > 0 && days[i] == days[i - 1].AddDays(1) ? run + 1 : 1;
            best = Math.Max(best, run);
        }
        return best;
    }
}
