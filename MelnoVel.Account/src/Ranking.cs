using System.Text.RegularExpressions;

namespace MelnoVel.Account;

/// <summary>Leagues: weekly ranking by pseudonym (server side).</summary>
public sealed record LeagueProgressRequest(string Grade, int Points, int Exercises, int Correct, int TournamentWins);

public sealed record LeagueEntry(int Position, string Pseudonym, int Points, int Exercises, int TournamentWins, bool IsMe, string? AvatarKey = null);

public sealed record LeagueResponse(
    bool Joined, string? Pseudonym, string Week, DateTimeOffset WeekStart, DateTimeOffset WeekEnd,
    string Grade, IReadOnlyList<LeagueEntry> Entries, int? MyPosition, int Participants);

public static class LeagueRules
{
    public static readonly string[] Grades = ["Novice", "Beginner", "Intermediate", "Experienced", "SemiPro", "Pro"];
    public const int MaxPointsPerExercise = 20;
    public const int MaxExercisesPerWeek = 3000;
    public const int PointsPerWin = 30;
    public const int MaxWinsPerWeek = 100;
    public const int TopEntries = 50;

    private static readonly Regex Allowed = new(@"^[\p{L}\p{N}_.\- ]{3,20}$");
    /// <summary>3–20 chars: letters, digits, spaces, - _ . (no leading/trailing blank left to the caller).</summary>
    public static bool ValidPseudonym(string? p) => p != null && Allowed.IsMatch(p.Trim()) && p.Trim().Length == p.Length;

    /// <summary>French label for a grade key (used in broadcasts and the league).</summary>
    public static string GradeName(string grade) => grade switch
    {
        "Novice" => "Novice", "Beginner" => "Débutant", "Intermediate" => "Intermédiaire",
        "Experienced" => "Expérimenté", "SemiPro" => "Semi-pro", "Pro" => "Pro", _ => "—",
    };

    /// <summary>Weekly window from a moment: (week number, Monday 00:00 UTC, next Monday).</summary>
    public static (string Week, DateTimeOffset Start, DateTimeOffset End) WeekOf(DateTimeOffset at)
    {
        var d = at.UtcDateTime.Date;
        // Taking the UTC date means the week always turns at Monday 00:00 UTC, whatever offset the
        // caller's moment carries.
        var mondayOffset = ((int)d.DayOfWeek + 6) % 7;
        var monday = new DateTimeOffset(d.AddDays(-mondayOffset), TimeSpan.Zero);
        // The label uses the ISO year of the Monday, so a late-December Monday can read as week 01
        // of the next year.
        return ($"{System.Globalization.ISOWeek.GetYear(monday.UtcDateTime)}-W{System.Globalization.ISOWeek.GetWeekOfYear(monday.UtcDateTime):00}", monday, monday.AddDays(7));
    }

    /// <summary>Server-side points of one exercise — never above the 20-point cap, so the client cannot inflate its league score.</summary>
    public static int ExercisePoints(string verdict, int difficulty)
    {
        // Any other verdict earns nothing.
        var basePoints = verdict switch { "Correct" => 10, "Acceptable" => 7, "MinorError" => 3, _ => 0 };
        // Difficulty is clamped to 1–5, giving a factor of 1.0 to 2.0: Correct at 5 gives 20,
        // Acceptable at 5 gives 14, and MinorError at 3 gives 4.5, which rounds to even as 4.
        return (int)Math.Round(basePoints * (1.0 + 0.25 * (Math.Clamp(difficulty, 1, 5) - 1)));
    }
}
