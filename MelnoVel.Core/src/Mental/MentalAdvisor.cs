/*
 * Turns a user's daily check-in and logged sessions into French advice text. Assess maps check-in
 * scores to a readiness verdict, which CoachSummary and WeeklyReport reuse. RiskMessage and
 * WeeklyReport scan closed sessions for risk flags. Breath and BreathScale turn elapsed seconds
 * into a guided-breathing phase and a circle size, both driven by the same phase-length constants.
 * No state is kept: data comes from arguments or MentalRepository, and time windows are measured
 * from DateTimeOffset.Now unless WeeklyReport is given a time.
 */
namespace MelnoVel.Core.Mental;

/// <summary>Verdict de préparation mentale du jour.</summary>
public sealed record Readiness(ReadinessLevel Level, string Title, string Advice);

/// <summary>Position dans l'exercice de respiration guidée.</summary>
public sealed record BreathPhase(string Label, int SecondsLeft, int Cycle, int Cycles, bool Done);

/// <summary>
/// Préparation mentale, respiration guidée et coaching : des conseils tirés du
/// journal de l'utilisateur.
/// </summary>
public static class MentalAdvisor
{
    /// <summary>Ligne d'aide sans frais.</summary>
    public const string HelpLine = "Joueurs Info Service : 09 74 75 13 13 (appel non surtaxé, 7j/7 de 8h à 2h)";

    /// <summary>Site d'information sur le jeu responsable.</summary>
    public const string HelpSite = "https://www.joueurs-info-service.fr";

    /// <summary>Durées des phases de la respiration guidée (secondes) et nombre de cycles.</summary>
    public const int InhaleSeconds = 4, HoldSeconds = 4, ExhaleSeconds = 6, BreathCycles = 8;

    /// <summary>Évalue la préparation du jour à partir d'un check-in.</summary>
    public static Readiness Assess(CheckIn c)
    {
        // Rules are tested in order and the first match wins, so a day that is both tired and low
        // in mood gets Rest rather than Caution. For example, Energy 2, Sleep 3, Mood 4 and Calm 4
        // fails this test and lands in the fatigue caution below.
        if ((c.Energy <= 2 && c.Sleep <= 2) || c.Mood == 1 || c.Calm == 1)
            return new Readiness(ReadinessLevel.Rest, "Repos conseillé",
                "Aujourd'hui, vous n'êtes pas dans de bonnes conditions pour prendre des décisions difficiles. " +
                "Si vous voulez progresser, faites une séance courte d'exercices ou de vocabulaire. " +
                "Si vous deviez jouer de l'argent réel, c'est un bon jour pour ne pas le faire.");

        // Here exactly one of energy or sleep is 2 or less, since both together would already have
        // matched Rest.
        if (c.Energy <= 2 || c.Sleep <= 2)
            return new Readiness(ReadinessLevel.Caution, "Prudence : fatigue",
                "La fatigue fait baisser la lecture du board et la concentration. Préférez une séance courte " +
                "(20 minutes) et fixez une durée maximale avant de commencer.");

        // A mood or calm of 1 has already returned Rest, so this catches the remaining low values
        // that are 2 or less.
        if (c.Calm <= 2 || c.Mood <= 2)
            return new Readiness(ReadinessLevel.Caution, "Prudence : tension",
                "Commencez par l'exercice de respiration (2 minutes). Le stress rend plus sensible au tilt : " +
                "soyez attentif à vos déclencheurs et gardez des limites strictes.");

        // Both remaining outcomes are Green, so WeeklyReport never counts them as risky days; only
        // the wording depends on the average.
        if (c.Average >= 4)
            return new Readiness(ReadinessLevel.Green, "Feu vert",
                "Très bonnes conditions. C'est le bon jour pour travailler une compétence difficile ou faire un " +
                "tournoi d'entraînement complet.");

        return new Readiness(ReadinessLevel.Green, "Conditions correctes",
            "Faites votre routine avant de jouer (objectif, limites, intention) et restez attentif aux signes " +
            "de tilt.");
    }

    /// <summary>Volet du coaching dédié au risque — null quand il n'y a aucun signal.</summary>
    public static string? RiskMessage(IEnumerable<MentalSession> recentSessions, TiltProfileResult? profile = null)
    {
        // Only closed sessions that ended in the last 30 days by the current clock are counted.
        var month = recentSessions.Where(s => s.Closed && s.EndedAt >= DateTimeOffset.Now.AddDays(-30)).ToList();
        var chasing = month.Count(s => s.Chasing);
        var over = month.Count(s => s.OverLimit);
        var esc = month.Count(s => s.Escape);
        var parts = new List<string>();
        // Each flag adds one phrase, and a count is shown only for repeats; for example, chasing 3
        // gives "(3 fois)".
        if (chasing > 0) parts.Add(chasing == 1 ? "jouer pour vous refaire" : $"jouer pour vous refaire ({chasing} fois)");
        if (over > 0) parts.Add(over == 1 ? "dépasser vos limites" : $"dépasser vos limites ({over} fois)");
        if (esc > 0) parts.Add(esc == 1 ? "jouer pour oublier vos soucis" : $"jouer pour oublier vos soucis ({esc} fois)");
        // The profile's money-pressure flag is only a fallback when no session flag was set this
        // month, so it never appears next to them. A null profile skips it.
        if (parts.Count == 0 && profile is not null && profile.MoneyPressure)
            parts.Add("ressentir une forte pression de l'argent quand vous jouez");
        // Null means there is no risk section to show.
        if (parts.Count == 0) return null;

        return $"Ce mois-ci, vous avez indiqué {string.Join(", ", parts)}. " +
               "Ce sont des signaux à prendre au sérieux : le poker doit rester un jeu. " +
               $"Faites une pause, fixez des limites strictes, et si c'est difficile, parlez-en : {HelpLine}.";
    }

    /// <summary>Durée d'un cycle et de la séance complète de respiration (secondes).</summary>
    public static int BreathCycleSeconds => InhaleSeconds + HoldSeconds + ExhaleSeconds;
    /// <summary>
    /// With 4 + 4 + 6 = 14 seconds per cycle and 8 cycles, the whole exercise lasts 112 seconds.
    /// </summary>
    public static int BreathTotalSeconds => BreathCycleSeconds * BreathCycles;

    /// <summary>Position dans la séance de respiration guidée au temps écoulé.</summary>
    public static BreathPhase Breath(int elapsedSeconds)
    {
        if (elapsedSeconds >= BreathTotalSeconds)
            return new BreathPhase("Terminé. Revenez à la table calmement.", 0, BreathCycles, BreathCycles, Done: true);

        // Example: at 20 seconds elapsed, cycle is 1 (shown as 2) and t is 6, which falls in the
        // hold phase with 4 + 4 - 6 = 2 seconds left.
        int cycle = elapsedSeconds / BreathCycleSeconds;
        int t = elapsedSeconds % BreathCycleSeconds;

        // SecondsLeft counts down to the end of the current phase, so t = 0 gives 4.
        if (t < InhaleSeconds)
            return new BreathPhase("Inspirez par le nez", InhaleSeconds - t, cycle + 1, BreathCycles, Done: false);
        if (t < InhaleSeconds + HoldSeconds)
            return new BreathPhase("Retenez", InhaleSeconds + HoldSeconds - t, cycle + 1, BreathCycles, Done: false);
        // During the exhale t runs from 8 to 13, so the seconds left go from 6 down to 1.
        return new BreathPhase("Expirez lentement par la bouche",
            BreathCycleSeconds - t, cycle + 1, BreathCycles, Done: false);
    }

    /// <summary>Taille (0..1) du cercle de guidage : il grandit à l'inspiration, reste gonflé pendant l'apnée.</summary>
    public static double BreathScale(double elapsedSeconds)
    {
        // Once the exercise is over, the circle rests at half size. The double input allows smooth
        // animation between whole seconds.
        if (elapsedSeconds >= BreathTotalSeconds) return 0.5;
        double t = elapsedSeconds % BreathCycleSeconds;
        // The circle grows linearly from 0 to 1 while breathing in and shrinks from 1 to 0 over
        // the exhale. For example, t = 11 gives 1 - 3/6 = 0.5.
        if (t < InhaleSeconds) return t / InhaleSeconds;
        if (t < InhaleSeconds + HoldSeconds) return 1.0;
        return 1.0 - (t - InhaleSeconds - HoldSeconds) / ExhaleSeconds;
    }

    /// <summary>Résumé pour le coaching : l'état du jour, le profil de tilt et la dernière session, tirés du journal.</summary>
    public static string? CoachSummary(MentalRepository repo)
    {
        // Sections follow a fixed order (check-in, tilt profile, last session), and each one is
        // skipped when its data is missing.
        var lines = new List<string>();
        var c = repo.TodayCheckIn();
        if (c is not null)
            lines.Add($"Check-in du jour : humeur {c.Mood}/5, énergie {c.Energy}/5, sommeil {c.Sleep}/5, " +
                      $"sérénité {c.Calm}/5 ({Assess(c).Title}).");

        var profile = repo.LatestTiltAnswers();
        if (profile is not null)
        {
            // The latest saved answers are re-scored each time. An empty Main list produces the
            // low-sensitivity line instead of a list of triggers.
            var top = TiltProfile.Score(profile.Value.Item2.Scores).Main;
            lines.Add(top.Count == 0
                ? "Profil de tilt : peu sensible au tilt."
                : "Déclencheurs de tilt : " + string.Join(", ", top.Select(m =>
                    m.Info.Name.ToLowerInvariant() + " (" + m.Level.ToLowerInvariant() + ")")) + ".");
        }

        // Only the five sessions returned by Sessions(5) are examined, taking the first closed one
        // in that order. If none of them is closed, there is no session line.
        var last = repo.Sessions(5).Select(s => s.Session).FirstOrDefault(s => s.Closed);
        if (last is not null)
            lines.Add($"Dernière session : ressenti {last.Feeling}/5, tilt {TiltLabel(last.Tilt)}" +
                      (string.IsNullOrWhiteSpace(last.Lesson) ? "." : ", leçon notée : « " + Trim(last.Lesson!, 160) + " »."));

        // Joining an empty list gives an empty string when no section was added.
        return string.Join("\n", lines);
    }

    /// <summary>Libellé lisible du pointage de tilt.</summary>
    public static string TiltLabel(int? tilt) => tilt switch
    {
        0 => "aucun",
        1 => "léger",
        2 => "net",
        3 => "fort",
        _ => "non indiqué",
    };

    /// <summary>Libellé lisible du <see cref="SessionKind"/>.</summary>
    public static string KindLabel(SessionKind k) => k switch
    {
        SessionKind.Online => "Partie en ligne",
        SessionKind.Live => "Partie en live",
        _ => "Entraînement",
    };

    /// <summary>Libellés des cadrans d'un check-in (index = valeur - 1).</summary>
    public static readonly string[] MoodLabels = { "Très mauvaise", "Mauvaise", "Moyenne", "Bonne", "Excellente" };
    public static readonly string[] EnergyLabels = { "Épuisé", "Fatigué", "Correcte", "En forme", "Pleine forme" };
    public static readonly string[] SleepLabels = { "Très mal dormi", "Mal dormi", "Moyen", "Bien dormi", "Très bien dormi" };
    public static readonly string[] CalmLabels = { "Très stressé", "Stressé", "Neutre", "Calme", "Serein" };

    // -------------------------------------------------------------------
    // Rapport hebdomadaire mental
    // -------------------------------------------------------------------

    /// <summary>Rapport des 7 derniers jours (check-ins + sessions) comparé à la semaine d'avant, tiré du journal. Vide s'il n'y a pas assez de données.</summary>
    public static IReadOnlyList<string> WeeklyReport(MentalRepository repo, DateTimeOffset? now = null)
    {
        // Passing now lets callers fix the reference time instead of using the clock.
        var end = now ?? DateTimeOffset.Now;
        var weekStart = end.AddDays(-7);
        var prevStart = end.AddDays(-14);

        // At most 60 check-ins are read. The current week is (end - 7 days, end] and the previous
        // one is (end - 14, end - 7], so a check-in exactly at weekStart counts only in the
        // previous week.
        var all = repo.CheckIns(60);
        var week = all.Where(c => c.At > weekStart && c.At <= end).Select(c => c.Value).ToList();
        var prev = all.Where(c => c.At > prevStart && c.At <= weekStart).Select(c => c.Value).ToList();
        // Only closed sessions among the 100 most recent that ended within the current week are
        // used.
        var sessions = repo.Sessions(100).Select(s => s.Session)
            .Where(s => s.Closed && s.EndedAt > weekStart && s.EndedAt <= end).ToList();

        var report = new List<string>();
        // Previous-week data alone does not produce a report; the list stays empty.
        if (week.Count == 0 && sessions.Count == 0) return report;

        if (week.Count > 0)
        {
            report.Add($"{week.Count} check-in{(week.Count > 1 ? "s" : "")} sur 7 jours. Moyennes : humeur " +
                  $"{Avg(week, c => c.Mood)}/5{Trend(week, prev, c => c.Mood)}, " +
                  $"énergie {Avg(week, c => c.Energy)}/5{Trend(week, prev, c => c.Energy)}, " +
                  $"sommeil {Avg(week, c => c.Sleep)}/5{Trend(week, prev, c => c.Sleep)}, " +
                  $"sérénité {Avg(week, c => c.Calm)}/5{Trend(week, prev, c => c.Calm)}.");

            // Assess is reused, so every Caution or Rest day counts as risky.
            int risky = week.Count(c => Assess(c).Level != ReadinessLevel.Green);
            if (risky > 0)
                report.Add($"{risky} jour{(risky > 1 ? "s" : "")} en « prudence » ou « repos conseillé » : c'est là " +
                      "que le tilt guette le plus.");
            // An average sleep below 3 triggers the sleep warning.
            if (week.Average(c => c.Sleep) < 3)
                report.Add("Le sommeil est votre point faible cette semaine : c'est la base de la concentration, " +
                      "avant toute stratégie.");
        }
        else report.Add("Aucun check-in cette semaine : 30 secondes par jour suffisent pour repérer les jours à risque.");

        if (sessions.Count > 0)
        {
            // A null RespectedLimits counts as kept, and a missing Tilt counts as 0, which pulls
            // the average down. Math.Round rounds halves to even, so tilts 1 and 2 (average 1.5)
            // give 2 ("net"), while tilts 0 and 1 (average 0.5) give 0 ("aucun").
            int kept = sessions.Count(s => s.RespectedLimits != false);
            var avgTilt = sessions.Average(s => s.Tilt ?? 0);
            report.Add($"{sessions.Count} session{(sessions.Count > 1 ? "s" : "")} avec bilan · limites respectées " +
                  $"{kept}/{sessions.Count} · tilt moyen {TiltLabel((int)Math.Round(avgTilt))}.");

            // Only an explicit true counts; null and false are both left out.
            int intent = sessions.Count(s => s.FollowedIntention == true);
            if (intent > 0) report.Add($"Intention tenue {intent} fois sur {sessions.Count}.");

            // The lesson comes from the last session in list order that has a non-null lesson.
            var lesson = sessions.LastOrDefault(s => s.Lesson is not null)?.Lesson;
            if (lesson is not null) report.Add("Leçon à garder : « " + Trim(lesson, 140) + " ».");
        }
        // A closing line is always added. A risk signal takes priority; praise for discipline
        // needs at least one session with every limit kept; otherwise, including weeks with no
        // sessions, the routine reminder is used.
        report.Add(sessions.Any(s => s.RiskSignal)
            ? "Vous avez signalé avoir joué pour vous refaire, dépassé vos limites ou joué pour oublier vos soucis. " +
              "Faites une pause et, si c'est difficile, parlez-en : Joueurs Info Service : 09 74 75 13 13 " +
              "(appel non surtaxé, 7j/7 de 8h à 2h)."
            : sessions.Count > 0 && sessions.All(s => s.RespectedLimits != false)
                ? "Objectif de la semaine prochaine : garder la même discipline, c'est elle qui fait progresser."
                : "Objectif de la semaine prochaine : faire la routine avant chaque session (objectif, limites, intention).");

        return report;
    }

    /// <summary>
    /// The value is formatted with one decimal in French culture, so the decimal separator is a
    /// comma, as in 3,5.
    /// </summary>
    static string Avg(IEnumerable<CheckIn> items, Func<CheckIn, int> f)
        => items.Average(f).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));

    /// <summary>
    /// Callers pass a non-empty week, so only an empty previous week needs guarding. The threshold
    /// is ±0.5: week 3.2 against previous 2.6 gives 0.6, which reads as "en hausse".
    /// </summary>
    static string Trend(List<CheckIn> week, List<CheckIn> prev, Func<CheckIn, int> f)
    {
        if (prev.Count == 0) return "";
        double d = week.Average(f) - prev.Average(f);
        return d >= 0.5 ? " (en hausse)" : d <= -0.5 ? " (en baisse)" : " (stable)";
    }

    /// <summary>
    /// Text longer than max is cut to max characters, trailing spaces are removed, and an ellipsis
    /// is added, so the result can be max + 1 characters long.
    /// </summary>
    static string Trim(string s, int max) => s.Length <= max ? s : s[..max].TrimEnd() + "…";
}
