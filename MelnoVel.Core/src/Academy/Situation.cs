using MelnoVel.Core.Models;
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Academy;

/// <summary>One training situation: the spot, the question and its answer options.</summary>
public sealed record Situation
{
    /// <summary>Stores Id.</summary>
    public required string Id { get; init; }
    /// <summary>Stores Skill.</summary>
    public required SkillId Skill { get; init; }
    /// <summary>Stores Format.</summary>
    public required PokerFormat Format { get; init; }
    /// <summary>Stores Difficulty.</summary>
    public required int Difficulty { get; init; }
    /// <summary>Stores Players.</summary>
    public int Players { get; init; } = 6;
    /// <summary>Stores HeroPosition.</summary>
    public string HeroPosition { get; init; } = "";
    /// <summary>Stores VillainPosition.</summary>
    public string? VillainPosition { get; init; }
    /// <summary>Stores HeroCards.</summary>
    public IReadOnlyList<Card> HeroCards { get; init; } = [];
    /// <summary>Stores VillainCards.</summary>
    public IReadOnlyList<Card> VillainCards { get; init; } = [];
    /// <summary>Stores Board.</summary>
    public IReadOnlyList<Card> Board { get; init; } = [];
    /// <summary>Stores VillainRange.</summary>
    public string? VillainRange { get; init; }
    /// <summary>Stores VillainRangeLabel.</summary>
    public string? VillainRangeLabel { get; init; }
    public double PotBb { get; init; }
    /// <summary>
    /// Pot and call sizes are left out of Fingerprint, so two preflop, blind-defense or push-fold
    /// spots that differ only in these values count as the same repeat in the adaptive queue.
    /// </summary>
    public double ToCallBb { get; init; }
    /// <summary>
    /// Fingerprint writes this value with the "0" format, so stacks are rounded to whole units
    /// before comparison: 9.6 and 10.4 both become "10" and count as one repeat, while 10.4 and
    /// 10.6 split into "10" and "11". This only applies to the preflop, blind-defense and push-fold
    /// skills.
    /// </summary>
    public double StackBb { get; init; }
    /// <summary>
    /// Defaults to 0 and, like pot size, never affects the repetition signature.
    /// </summary>
    public double AnteBb { get; init; }
    /// <summary>Stores History.</summary>
    public IReadOnlyList<string> History { get; init; } = [];
    /// <summary>Stores Question.</summary>
    public required string Question { get; init; }
    /// <summary>Stores Options.</summary>
    public required IReadOnlyList<AnswerOption> Options { get; init; }
    /// <summary>Stores Data.</summary>
    public Dictionary<string, string> Data { get; init; } = new Dictionary<string, string>();
    /// <summary>Stores HandClass.</summary>
    public string HandClass => HeroCards.Count == 2 ? HandClasses.Name(HandClasses.Of(HeroCards[0], HeroCards[1])) : "";

    /// <summary>Repetition signature (for the adaptive queue): hand class + positions
    /// + the derived stack band; for line-based skills the question text, history and option ids;
    /// otherwise the question text.</summary>
    public string Fingerprint => Skill switch
    {
        SkillId.PreflopOpen or SkillId.BlindDefense or SkillId.PushFold =>
            $"{Skill}|{Format}|{HeroPosition}|{VillainPosition}|{HandClass}|{StackBb:0}",
        SkillId.Equity when Board.Count == 0 && VillainCards.Count == 2 =>
            $"{Skill}|{HandClass}|{HandClasses.Name(HandClasses.Of(VillainCards[0], VillainCards[1]))}",
        SkillId.CBet or SkillId.RiverBet or SkillId.HandRead =>
            $"{Skill}|{Question}|{string.Join("|", History)}|{string.Join(",", Options.Select(o => o.Id))}",
        _ => $"{Skill}|{Question}",
    };
}
