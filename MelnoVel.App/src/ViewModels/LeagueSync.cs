using System;
using System.Linq;
using System.Threading.Tasks;
using MelnoVel.Account;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Debrief;

namespace MelnoVel.App.ViewModels;

/// <summary>
/// Totalise la semaine du compte et la pousse vers le serveur.
/// </summary>
public static class LeagueSync
{
    public static LeagueProgressRequest Compute(AppServices s, DateTimeOffset weekStart)
    {
        // Initial-assessment attempts are excluded, matching the points rules shown to the player.
        // created_at is stored in local time and compared as text, so the week start goes in local
        // time too.
        var attempts = s.Academy.GetAttempts(1, since: weekStart.ToLocalTime(), limit: 5000)
            .Where(a => a.Mode != "assessment").ToList();

        // Only 200 debriefs are read, and then only this week's wins are counted.
        var wins = new DebriefRepository(s.Database).List(1, 200)
            .Count(t => t.EndedAt >= weekStart && t.FinishPosition == 1);

        // Each tournament win adds 30, so two wins add 60 to the exercise points.
        int points = attempts.Sum(a => LeagueRules.ExercisePoints(a.Verdict.ToString(), a.Difficulty))
            + wins * LeagueRules.PointsPerWin;

        return new LeagueProgressRequest(
            Grade:   s.Academy.GetProfile(1).Rank.ToString(),
            Points:  points,
            Exercises: attempts.Count,
            Correct: attempts.Count(a => a.Verdict is Verdict.Correct or Verdict.Acceptable),
            TournamentWins: wins);
    }

    /// <summary>Envoie la semaine au serveur si le joueur a rejoint le classement.</summary>
    public static async Task<LeagueResponse?> PushAsync(AppServices s)
    {
        if (!s.Account.IsSignedIn || !s.Settings.LeagueJoined)
            return null;
        try
        {
            var (_, weekStart, _) = LeagueRules.WeekOf(DateTimeOffset.UtcNow);
            return await s.Account.LeagueProgressAsync(Compute(s, weekStart));
        }
        catch (Exception e)
        {
            // A failure is logged and returns null, so the caller falls back to fetching the
            // ranking without pushing.
            s.Log.Info("league", "Classement non synchronisé : " + e.Message);
            return null;
        }
    }
}
