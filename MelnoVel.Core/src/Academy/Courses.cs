/*
 * Builds training courses as lists of days made of skill exercise steps, either from a fixed
 * catalogue of templates or generated from a player diagnosis. Personal sorts the available skills
 * into priorities, leak skills tied to the main error tendencies, and strengths. It then lays out
 * four weeks of six training days plus one review day: priorities first, then leaks for two weeks,
 * then a mixed final week, 28 days in all. Volume turns an exercise count into a session size from
 * the daily minutes and intensive mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoVel.Core.Academy;

/// <summary>Cours sur mesure : jours et modèles prêts à l'emploi.</summary>
public static class Courses
{
    /// <summary>
    /// Template does not match this code, because none of the predefined templates use it.
    /// </summary>
    public const string PersonalCode = "personal";
    /// <summary>
    /// Tier values are compared against a template's RequiredTier; every predefined template asks
    /// only for StarterTier.
    /// </summary>
    public const int StarterTier = 1;
    public const int ProTier = 2;
    public const int EliteTier = 3;

    private static CourseDay D(string title, string goal, params CourseStep[] steps)
        => new(title, goal, steps);

    /// <summary>
    /// Short helpers that keep the catalogue table compact: S takes a skill, an exercise count and
    /// a difficulty offset that defaults to 0.
    /// </summary>
    private static CourseStep S(SkillId s, int n, int offset = 0) => new(s, n, offset);

    /// <summary>Retrouve un modèle prédéfini par son code fixe.</summary>
    public static CourseTemplate? Template(string code)
        => Predefined.FirstOrDefault(t => t.Code == code);

    /// <summary>
    /// Plan personnalisé créé à partir du bilan et des compétences accessibles.
    /// </summary>
    public static IReadOnlyList<CourseDay> Personal(
        PlayerDiagnosis d, IReadOnlyCollection<SkillId> available)
    {
        // Without any available skill the priority and leak lists below would be empty, and every
        // modulo indexing would divide by zero.
        if (available.Count == 0)
            return [];

        // Priorities keep the diagnosis order, and more than three are kept if the diagnosis gives
        // them. The loop below only tops the list up to three.
        var priorities = d.Priorities.Where(available.Contains).ToList();
        // Top-up order is the weakest rated skills first, then any available skill. Because
        // available is non-empty, this guarantees at least one priority.
        foreach (var skill in d.Skills.OrderBy(s => s.Rating).Select(s => s.Skill).Concat(available))
        {
            // The count is checked before each addition, so the list never grows past three
            // through this loop.
            if (priorities.Count >= 3)
                break;
            if (available.Contains(skill) && !priorities.Contains(skill))
                priorities.Add(skill);
        }

        // Leak skills come from the skills linked to each main tendency, with duplicates removed.
        // When no tendency maps to an available skill, the priorities stand in so the leak weeks
        // still have content.
        var leaks = d.MainTendencies.SelectMany(Diagnosis.SkillsFor)
            .Where(available.Contains).Distinct().ToList();
        if (leaks.Count == 0)
            leaks = [.. priorities];
        var strengths = d.Strengths.Where(available.Contains).ToList();

        var plan = new List<CourseDay>();
        // The goal text names at most the first two tendencies in lower case, for example "X et
        // Y". With no tendencies it falls back to a generic phrase.
        var tendencyName = d.MainTendencies.Count == 0
            ? "vos points faibles"
            : string.Join(" et ", d.MainTendencies.Take(2)
                .Select(t => Diagnosis.Name(t).ToLowerInvariant()));
        // Both selectors wrap around their list. With two priorities, for example, days 0..5 cycle
        // A, B, A, B, A, B.
        Func<int, SkillId> fromPriority = i => priorities[i % priorities.Count];
        Func<int, SkillId> fromLeak = i => leaks[i % leaks.Count];

        for (var i = 0; i < 6; i++)
        {
            // A priority skill missing from the rated skills falls back to the initial rating.
            var skillEntry = d.Skills.FirstOrDefault(s => s.Skill == fromPriority(i));
            // Target is the rounded rating plus 8, capped at 80. For example, 63.4 gives 71 and 75
            // gives 83, which is capped to 80. Math.Round rounds halves to even, so 62.5 becomes
            // 62.
            var target = Math.Min(80, Math.Round(skillEntry?.Rating ?? ProgressService.InitialRating) + 8);
            plan.Add(D("Consolider : " + SkillName(fromPriority(i)),
                $"Remonter {SkillName(fromPriority(i))} au-dessus de {target:0}/100",
                S(fromPriority(i), 8), S(fromPriority(i + 1), 3)));
        }
        // Each day drills one priority 8 times plus 3 exercises of the next priority. With a
        // single priority, both steps use the same skill.
        plan.Add(Review("Bilan de la semaine 1", priorities));

        for (var week = 0; week < 2; week++)
        {
            for (var i = 0; i < 6; i++)
            {
                // The index runs 0..11 across both leak weeks, so rotation through leaks and
                // priorities continues instead of restarting in the second week.
                var index = week * 6 + i;
                var skill = fromLeak(index);
                // The leak step's difficulty offset equals the week index: 0 in week 2 and 1 in
                // week 3. The priority step stays at offset 0.
                plan.Add(D("Corriger : " + SkillName(skill), "Moins d'erreurs « " + tendencyName + " »",
                    S(skill, 7, week), S(fromPriority(index), 4)));
            }
            // Reviews list leaks before priorities, and Review keeps only the first four.
            plan.Add(Review($"Bilan de la semaine {week + 2}",
                leaks.Concat(priorities).Distinct().ToList()));
        }

        // Distinct keeps first occurrences, so priorities lead, then leaks, then strengths. Three
        // consecutive skills rotate per day, and all three steps are one notch harder.
        var combined = priorities.Concat(leaks).Concat(strengths).Distinct().ToList();
        for (var i = 0; i < 6; i++)
        {
            plan.Add(D("Mise en situation", "Enchaîner les spots difficiles sans erreur importante",
                S(combined[i % combined.Count], 4, 1),
                S(combined[(i + 1) % combined.Count], 4, 1),
                S(combined[(i + 2) % combined.Count], 3, 1)));
        }
        // The final review closes the plan, giving 7 + 7 + 7 + 7 = 28 days.
        plan.Add(Review("Bilan final", combined));
        return plan;
    }

    /// <summary>
    /// Review days use at most four skills, 3 exercises each at base difficulty. An empty list
    /// yields a day with no steps.
    /// </summary>
    private static CourseDay Review(string title, IReadOnlyList<SkillId> skills)
        => D(title, "Vérifier les progrès de la semaine",
            skills.Take(4).Select(s => S(s, 3, 0)).ToArray());

    /// <summary>
    /// Daily minutes are clamped to 10..60 and scaled against a 20-minute reference, then
    /// multiplied by 1.5 when intensive. The rounded result is clamped to 2..20. For example, count
    /// 8 at 30 minutes gives 12, or 18 when intensive. Count 8 at 60 minutes gives 24, capped to
    /// 20. Count 1 at 10 minutes gives 0.5, which rounds to 0 and is raised to 2.
    /// </summary>
    public static int Volume(int count, int dailyMinutes, bool intensive) =>
        Math.Clamp((int)Math.Round(count * Math.Clamp(dailyMinutes, 10, 60) / 20.0
                                   * (intensive ? 1.5 : 1)),
            2, 20);

    /// <summary>
    /// Catalogue built once on first use. Codes are distinct here, so Template finds at most one
    /// match. Each day lists steps with their count and difficulty offset, and the last argument
    /// sets the minimum self-assessed level.
    /// </summary>
    public static IReadOnlyList<CourseTemplate> Predefined { get; } =
    [
        new("basics", "Les bases en 7 jours",
            "Positions, mains de départ, cote du pot, outs et équité : "
            + "le socle de tout bon joueur.",
            "Novices et débutants", StarterTier,
            [
                D("Les positions", "Reconnaître sa position sans hésiter", S(SkillId.Positions, 8, 0)),
                D("Ouvrir avant le flop", "Savoir quelles mains ouvrir selon sa place",
                    S(SkillId.PreflopOpen, 6, 0), S(SkillId.Positions, 3, 0)),
                D("Compter ses outs", "Compter juste les cartes qui vous améliorent",
                    S(SkillId.Outs, 8, 0)),
                D("La cote du pot", "Payer seulement quand le prix est bon",
                    S(SkillId.PotOdds, 6, 0), S(SkillId.Outs, 3, 0)),
                D("L'équité", "Estimer ses chances contre une main",
                    S(SkillId.Equity, 6, 0), S(SkillId.PotOdds, 3, 0)),
                D("Défendre sa grosse blinde", "Ne plus jeter ses blindes trop vite",
                    S(SkillId.BlindDefense, 6, 0), S(SkillId.PreflopOpen, 3, 0)),
                D("Révision générale", "Tout mélanger, un cran plus difficile",
                    S(SkillId.PreflopOpen, 3, 1), S(SkillId.PotOdds, 3, 1),
                    S(SkillId.Outs, 3, 1), S(SkillId.Equity, 3, 1)),
            ], SelfLevel.Novice),

        new("preflop", "Préflop solide",
            "Ouvertures, défense de blinde et tapis court : "
            + "prendre de bonnes décisions avant le flop.", "Tous niveaux", StarterTier,
            [
                D("Ouvertures en début de parole", "Ouvrir serré sous le feu",
                    S(SkillId.PreflopOpen, 8, 0)),
                D("Ouvertures en fin de parole", "Ouvrir large au bouton et au cut-off",
                    S(SkillId.PreflopOpen, 8, 1)),
                D("Défense contre les positions tardives", "Défendre large face au bouton",
                    S(SkillId.BlindDefense, 8, 0)),
                D("Sur-relancer pour la valeur", "Choisir entre suivre et sur-relancer",
                    S(SkillId.BlindDefense, 8, 1)),
                D("Tapis ou passe", "Jouer juste avec moins de 15 BB",
                    S(SkillId.PushFold, 8, 0)),
                D("Tapis court sous pression", "Les spots limites du tapis ou passe",
                    S(SkillId.PushFold, 8, 1)),
                D("Mélange préflop", "Enchaîner sans erreur",
                    S(SkillId.PreflopOpen, 4, 1), S(SkillId.BlindDefense, 4, 1),
                    S(SkillId.PushFold, 4, 1)),
            ], SelfLevel.Novice),

        new("maths", "Cotes, outs et équité",
            "Les calculs qui décident de vos suivis : "
            + "en 5 jours, des réflexes fiables.", "Tous niveaux", StarterTier,
            [
                D("Outs propres et sales", "Ne compter que les vrais outs",
                    S(SkillId.Outs, 10, 0)),
                D("Règle du 4 et du 2", "Passer des outs aux pourcentages",
                    S(SkillId.Outs, 5, 1), S(SkillId.Equity, 5, 0)),
                D("Équité contre une range", "Estimer ses chances face à plusieurs mains",
                    S(SkillId.Equity, 10, 0)),
                D("Cote du pot", "Comparer équité et prix",
                    S(SkillId.PotOdds, 10, 0)),
                D("Synthèse", "Calculer vite et juste",
                    S(SkillId.Outs, 3, 1), S(SkillId.Equity, 4, 1), S(SkillId.PotOdds, 5, 1)),
            ], SelfLevel.Novice),

        new("postflop", "Maîtriser le postflop",
            "Continuation bet, value et bluff à la river : "
            + "jouer après le flop avec un plan.", "Dès le grade Intermédiaire",
            StarterTier,
            [
                D("Le c-bet sur flop sec", "Miser petit quand le flop vous favorise",
                    S(SkillId.CBet, 8, 0)),
                D("Le c-bet sur flop connecté", "Savoir checker",
                    S(SkillId.CBet, 8, 1)),
                D("Payer ou passer", "La cote du pot après le flop",
                    S(SkillId.PotOdds, 6, 1), S(SkillId.Outs, 3, 1)),
                D("Miser pour la valeur", "Se faire payer à la river",
                    S(SkillId.RiverBet, 8, 0)),
                D("Bluffer au bon moment", "Bluffer les mains qui ne gagnent jamais",
                    S(SkillId.RiverBet, 8, 1)),
                D("Contrôler le pot", "Checker les mains moyennes",
                    S(SkillId.CBet, 4, 1), S(SkillId.RiverBet, 4, 1)),
                D("Mélange postflop", "Un plan pour chaque rue",
                    S(SkillId.CBet, 4, 1), S(SkillId.RiverBet, 4, 1),
                    S(SkillId.PotOdds, 4, 1)),
            ], SelfLevel.Intermediate),

        new("tournament", "Spécial tournoi",
            "Tapis ou passe, ICM et bulle : les décisions qui font les places payées.",
            "Joueurs de MTT et de Sit & Go", StarterTier,
            [
                D("Pousser son tapis", "Les mains à pousser selon la position",
                    S(SkillId.PushFold, 10, 0)),
                D("Payer un tapis", "Suivre plus serré que l'on pousse",
                    S(SkillId.PushFold, 10, 1)),
                D("L'équité en tapis", "Les grands classiques préflop",
                    S(SkillId.Equity, 6, 0), S(SkillId.PushFold, 4, 0)),
                D("La bulle", "Quand les jetons ne valent pas de l'argent",
                    S(SkillId.Icm, 8, 0)),
                D("Pression à la bulle", "Exploiter la peur des tapis moyens",
                    S(SkillId.Icm, 8, 1)),
                D("Fin de tournoi", "Mélanger tapis ou passe et ICM",
                    S(SkillId.PushFold, 5, 1), S(SkillId.Icm, 5, 1)),
                D("Révision", "Les spots limites",
                    S(SkillId.PushFold, 4, 1), S(SkillId.Icm, 4, 1), S(SkillId.PotOdds, 4, 0)),
            ], SelfLevel.Intermediate),

        new("ranges", "Maîtriser ses ranges préflop",
            "Savoir quelles mains jouer depuis chaque position et comment défendre sa "
            + "grosse blinde : la base de tout le reste.",
            "Débutants et joueurs qui veulent des bases préflop solides", StarterTier,
            [
                D("Qu'est-ce qu'une range ?", "Lire la grille et la notation",
                    S(SkillId.RangeRead, 10, 0)),
                D("Les ouvertures en début de parole", "UTG et HJ : jouer serré",
                    S(SkillId.RangeRead, 6, 0), S(SkillId.PreflopOpen, 6, 0)),
                D("Les ouvertures en fin de parole", "CO et bouton : s'élargir",
                    S(SkillId.RangeRead, 6, 1), S(SkillId.PreflopOpen, 6, 1)),
                D("Défendre sa grosse blinde", "Suivre, sur-relancer ou passer",
                    S(SkillId.RangeRead, 4, 1), S(SkillId.BlindDefense, 8, 0)),
                D("Les mains limites", "Les mains à la frontière des ranges",
                    S(SkillId.RangeRead, 10, 2)),
                D("Révision", "Tout mélanger",
                    S(SkillId.RangeRead, 4, 2), S(SkillId.PreflopOpen, 4, 1),
                    S(SkillId.BlindDefense, 4, 1)),
            ], SelfLevel.Beginner),

        new("opponents", "Lire et exploiter ses adversaires",
            "Profiler un joueur avec VPIP, PFR et agression, puis jouer contre ses "
            + "habitudes : bluffer qui passe, miser contre qui paie.",
            "Joueurs qui maîtrisent les bases et veulent gagner davantage", StarterTier,
            [
                D("Les six profils", "Reconnaître un joueur à ses statistiques",
                    S(SkillId.OpponentRead, 10, 0)),
                D("Petits échantillons", "Savoir quand on n'en sait pas encore assez",
                    S(SkillId.OpponentRead, 10, 1)),
                D("Contre les joueurs passifs", "Miser pour la valeur, ne pas bluffer qui paie tout",
                    S(SkillId.Exploit, 8, 0), S(SkillId.OpponentRead, 3, 1)),
                D("Contre les joueurs agressifs", "Payer plus large, laisser bluffer",
                    S(SkillId.Exploit, 8, 1)),
                D("Valeur et bluff selon l'adversaire", "La même main, deux décisions",
                    S(SkillId.Exploit, 6, 1), S(SkillId.RiverBet, 4, 0)),
                D("Mise en pratique", "Repérer les profils en tournoi dans l'Entraîneur",
                    S(SkillId.OpponentRead, 4, 2), S(SkillId.Exploit, 6, 2)),
            ], SelfLevel.Intermediate),
    ];

    /// <summary>
    /// Display name comes from the Skills registry entry; Personal uses it to build day titles and
    /// goals.
    /// </summary>
    internal static string SkillName(SkillId s) => Skills.Get(s).Name;
}
