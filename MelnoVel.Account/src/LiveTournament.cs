using System.Text.Json.Serialization;

namespace MelnoVel.Account;

/// <summary>
/// Les constantes et les règles du tournoi en temps réel.
/// </summary>
public static class LiveRules
{
    public const int TableSize = 6;            // places par table
    public const int StartingStack = 1500;
    public const int LevelMinutes = 5;
    public const int ActionSeconds = 25;        // temps de réflexion accordé pour une action
    public const int AwayAfterSeconds = 30;     // absence au-delà de ce seuil
    public const int ReactionCooldownSeconds = 2;
    public const int ReactionVisibleSeconds = 4;

    /// <summary>Points de classement : part au plancher, écart au classement, prime de vainqueur.</summary>
    public static int Points(int position, int entrants) =>
        20 + 10 * Math.Max(0, entrants - position) + (position == 1 ? 50 : 0);

    public static readonly string[] Emojis = { "👍", "👏", "😂", "😮", "😅", "🔥", "🍀", "🤝" };
}

/// <summary>Le temps réel vu par un joueur.</summary>
public sealed record LiveState
{
    public long Version { get; init; }
    public string Phase { get; init; } = "registration";
    public string TournamentId { get; init; } = "";
    public DateTimeOffset StartsAt { get; init; }
    public DateTimeOffset ServerTime { get; init; }
    public int Registered { get; init; }
    public bool IAmRegistered { get; init; }
    public string? MyPseudonym { get; init; }
    public bool Premium { get; init; }

    public int Level { get; init; }
    public int SmallBlind { get; init; }
    public int BigBlind { get; init; }
    public int Ante { get; init; }
    public DateTimeOffset? NextLevelAt { get; init; }
    public int PlayersLeft { get; init; }
    public int Entrants { get; init; }
    public int Humans { get; init; }

    public LiveTableView? Table { get; init; }
    public int? MyPosition { get; init; }
    public IReadOnlyList<LiveStanding> Standings { get; init; } = Array.Empty<LiveStanding>();
    public LiveStats? MyStats { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// Mise en forme orale des analyses.
/// </summary>
public static class SpeechText
{
    /// <summary>Symboles et abréviations décodés pour la synthèse : la prosodie
    /// n'est pas perturbée par des glyphes isolés.</summary>
    public static string ForSpeech(string text) => text
        .Replace("•", ", ")
        .Replace("♠", " pique")
        .Replace("♥", " cœur")
        .Replace("♦", " carreau")
        .Replace("♣", " trèfle")
        .Replace(" BB", " grosses blindes")
        .Replace("BB ", "grosse blinde ")
        .Replace(" EV", " espérance")
        .Replace("%", " pour cent");

    /// <summary>
    /// Découpe un texte entier en phrases prêtes pour le son, la queue inachevée comprise.
    /// </summary>
    public static IEnumerable<string> SplitSentences(string text)
    {
        // Works on a copy, so the caller's string is untouched.
        var buffer = new System.Text.StringBuilder(text);
        foreach (var sentence in TakeSentences(buffer))
        {
            yield return sentence;
        }
        // Whatever TakeSentences held back, including short pieces and a final unterminated
        // sentence, is returned here as one last sentence.
        var rest = buffer.ToString().Trim();
        if (rest.Length > 0)
        {
            yield return rest;
        }
    }

    /// <summary>
    /// Extrait les phrases complètes prêtes pour le son (sauts de ligne, ponctuation
    /// forte) et ne garde dans le tampon que la queue inachevée.
    /// </summary>
    public static List<string> TakeSentences(System.Text.StringBuilder buffer)
    {
        var completeSentences = new List<string>();
        var cut = 0;
        var text = buffer.ToString();
        // Stops one short of the end because each terminator must be followed by whitespace; a
        // terminator at the very end stays in the buffer until more text arrives.
        for (var i = 0; i < text.Length - 1; i++)
        {
            // A line break counts only when whitespace follows it, so a single "\n" directly
            // before a word never cuts.
            var sentenceEnd = text[i] is '\n' or '!' or '.' or '?' or '…';
            if (sentenceEnd && char.IsWhiteSpace(text[i + 1]))
            {
                var phrase = text[cut..(i + 1)].Trim();
                // A short piece keeps cut in place, so the next accepted sentence starts at the
                // same point and includes it.
                if (phrase.Length >= 25) // on ne libère pas les bribes : elles restent jointes à la suite
                {
                    completeSentences.Add(phrase);
                    cut = i + 1;
                }
            }
        }
        // Only the unfinished tail stays in the buffer, so a caller can append the next chunk and
        // call again without repeating sentences.
        buffer.Remove(0, cut);
        return completeSentences;
    }
}
