/*
 * Holds the fixed content of a tilt questionnaire and turns a list of answers into a ranked
 * profile. The content is the answer labels, eight trigger descriptions (each with signs and a
 * strategy) and sixteen questions. Score checks that there is one answer per question, each from 0
 * to 3. For each entry of Triggers, it then sums the answers of the questions tagged with that
 * trigger and sets the maximum at three times their count. Answers are read through each
 * question's Index, so those values must match positions in both Questions and the answer list.
 * Info scans Triggers and throws if the trigger has no entry.
 */
namespace MelnoVel.Core.Mental;

/// <summary>
/// Le questionnaire de profil de tilt : 8 facteurs, 2 questions chacun, réponses de 0 à 3.
/// </summary>
public static class TiltProfile
{
    /// <summary>Libellés des réponses, de la moins à la plus fréquente.</summary>
    public static readonly string[] AnswerLabels =
        { "Jamais", "Parfois", "Souvent", "Presque toujours" };

    /// <summary>Les 8 facteurs et la stratégie associée.</summary>
    public static readonly IReadOnlyList<TiltTriggerInfo> Triggers = new TiltTriggerInfo[]
    {
        new(
            TiltTrigger.BadBeat,
            "Injustice (bad beat)",
            "Perdre un gros pot alors que vous étiez favori vous donne un sentiment d'injustice qui pèse sur les mains suivantes.",
            "Vous revivez le coup, vous pensez « c'est toujours moi », vous jouez la main suivante sans vraiment la regarder.",
            "Rappelez-vous que vous avez gagné ce coup sur le long terme : la décision était bonne, seul le résultat est mauvais. Prenez 3 respirations lentes avant la main suivante."),
        new(
            TiltTrigger.Downswing,
            "Série de pertes",
            "Une série de résultats négatifs finit par entamer votre confiance et votre jugement.",
            "Vous doutez de décisions simples, vous changez de stratégie sans raison, vous voulez « que ça tourne ».",
            "Regardez la qualité de vos décisions, pas vos résultats : le débrief et le simulateur de variance montrent ce qui dépend de vous. Réduisez le volume plutôt que d'augmenter les enjeux."),
        new(
            TiltTrigger.Mistakes,
            "Ses propres erreurs",
            "Une erreur de votre part vous énerve plus qu'un bad beat : vous vous en voulez et la suite s'en ressent.",
            "Vous vous parlez durement, vous ressassez l'erreur, vous essayez de « rattraper » tout de suite.",
            "Notez l'erreur en une phrase (« à revoir après la session ») et passez à la suite. On la corrigera au calme, avec les exercices."),
        new(
            TiltTrigger.Revenge,
            "Revanche",
            "Un adversaire vous agace (il vous a bluffé, il vous a battu, il vous provoque) et vous voulez lui reprendre les jetons.",
            "Vous jouez des mains contre lui que vous passeriez contre un autre, vous cherchez la confrontation.",
            "Rappelez-vous que les jetons n'ont pas de mémoire. Jouez votre range, pas l'adversaire ; si besoin, changez de table."),
        new(
            TiltTrigger.Boredom,
            "Ennui et impatience",
            "Une longue période sans jeu vous pousse à « faire quelque chose », même avec des mains médiocres.",
            "Vous trouvez de bonnes raisons de jouer des mains limites, vous relancez « pour voir ».",
            "Le pli est une décision. Donnez-vous une mission d'observation (repérer les tendances d'un adversaire) pendant les phases calmes."),
        new(
            TiltTrigger.Fatigue,
            "Fatigue",
            "Votre niveau baisse quand vous êtes fatigué, que vous jouez tard ou trop longtemps.",
            "Vous lisez mal le board, vous oubliez des informations, vous prenez des décisions automatiques.",
            "Fixez une durée maximale avant de commencer et respectez-la. Le check-in du jour vous dit quand il vaut mieux faire une séance courte."),
        new(
            TiltTrigger.Winning,
            "Euphorie après les gains",
            "Après une bonne série, vous vous sentez intouchable et vous relâchez votre discipline.",
            "Vous élargissez vos ranges, vous montez de limite sur un coup de tête, vous jouez « au feeling ».",
            "Une bonne série est aussi de la variance. Gardez la même routine et les mêmes limites que les jours de pertes."),
        new(
            TiltTrigger.Money,
            "Pression de l'argent",
            "L'argent en jeu pèse sur vos décisions : peur de perdre, besoin de gagner, envie de vous refaire.",
            "Vous évitez des décisions correctes par peur, ou vous continuez à jouer pour récupérer vos pertes.",
            "Ne jouez qu'avec de l'argent que vous pouvez perdre sans conséquence, avec une limite de perte fixée à l'avance. Si vous jouez pour vous refaire, arrêtez la session."),
    };

    /// <summary>Les 16 questions, deux par facteur.</summary>
    public static readonly IReadOnlyList<TiltQuestion> Questions = new TiltQuestion[]
    {
        new(0, TiltTrigger.BadBeat, "Après un bad beat, je repense au coup pendant plusieurs mains."),
        new(1, TiltTrigger.Downswing, "Après plusieurs sessions perdantes, je doute de mes décisions les plus simples."),
        new(2, TiltTrigger.Mistakes, "Quand je fais une erreur, je m'en veux longtemps."),
        new(3, TiltTrigger.Revenge, "Quand un adversaire me bluffe, j'ai envie de lui reprendre ses jetons."),
        new(4, TiltTrigger.Boredom, "Quand je n'ai pas de jeu depuis longtemps, je joue des mains limites pour m'occuper."),
        new(5, TiltTrigger.Fatigue, "Je continue à jouer alors que je suis fatigué."),
        new(6, TiltTrigger.Winning, "Après une bonne série, je joue plus large qu'à mon habitude."),
        new(7, TiltTrigger.Money, "Le montant en jeu change ma façon de prendre mes décisions."),
        new(8, TiltTrigger.BadBeat, "Je trouve que la chance est plus souvent contre moi que contre les autres."),
        new(9, TiltTrigger.Downswing, "Pendant une mauvaise passe, je change de stratégie pour « que ça tourne »."),
        new(10, TiltTrigger.Mistakes, "Une erreur de ma part m'énerve plus qu'un coup de malchance."),
        new(11, TiltTrigger.Revenge, "Je joue plus de mains contre un adversaire qui m'agace."),
        new(12, TiltTrigger.Boredom, "Je relance « pour voir » quand la partie me semble lente."),
        new(13, TiltTrigger.Fatigue, "Je joue plus longtemps que prévu."),
        new(14, TiltTrigger.Winning, "Après un gros gain, je me sens capable de battre n'importe qui."),
        new(15, TiltTrigger.Money, "Il m'arrive de continuer à jouer pour récupérer ce que j'ai perdu."),
    };

    /// <summary>Informations d'un facteur.</summary>
    public static TiltTriggerInfo Info(TiltTrigger t) => Triggers.First(x => x.Trigger == t);

    /// <summary>Calcule le profil : facteurs classés par intensité décroissante.</summary>
    /// <param name="answers">16 réponses, de 0 à 3, dans l'ordre des questions.</param>
    public static TiltProfileResult Score(IReadOnlyList<int> answers)
    {
        // The list must hold exactly as many answers as there are questions, 16 here. A shorter
        // list would fail later with an out-of-range index inside the sum, and a longer one would
        // have its extra answers ignored, so both are rejected up front.
        if (answers.Count != Questions.Count)
            throw new ArgumentException($"{Questions.Count} réponses attendues.", nameof(answers));
        // Values outside 0 to 3 are rejected because each trigger's maximum assumes at most 3 per
        // question; an answer of 5 could otherwise push a score above its maximum.
        if (answers.Any(a => a < 0 || a > 3))
            throw new ArgumentException("Chaque réponse vaut de 0 à 3.", nameof(answers));

        // One score is built per entry of Triggers, so a trigger that has questions but no entry
        // in Triggers would not appear in the profile. The list is then sorted by ratio, highest
        // first, and ties fall back to the enum's numeric value so that the order is
        // deterministic: two triggers both at 4 of 6 stay in enum order.
        var scores = Triggers.Select(t =>
        {
            // Each trigger has two questions here, so every maximum is 6; for BadBeat they are
            // questions 0 and 8.
            var questions = Questions.Where(q => q.Trigger == t.Trigger).ToList();
            // Answers are indexed by q.Index, not by position in the filtered list: answering 3 to
            // question 0 and 1 to question 8 gives BadBeat 4 out of 6.
            return new TriggerScore(
                t,
                questions.Sum(q => answers[q.Index]),
                questions.Count * 3);
        }).OrderByDescending(s => s.Ratio).ThenBy(s => (int)s.Info.Trigger).ToList();

        // The result wraps the sorted list, so its first entry is the strongest trigger.
        return new TiltProfileResult(scores);
    }
}
