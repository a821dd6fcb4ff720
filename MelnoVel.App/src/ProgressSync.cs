using MelnoVel.Account;
using MelnoVel.Core.Debrief;

namespace MelnoVel.App;

/// <summary>Envoie au compte le résumé de la progression locale (grade, note, badges, série).</summary>
public static class ProgressSync
{
    public static async Task PushAsync(AppServices s)
    {
        // Does nothing when nobody is signed in.
        if (!s.Account.IsSignedIn) return;
        try
        {
            // Les mêmes chiffres que le tableau de bord.
            var attempts = s.Academy.GetAttempts();
            var tournaments = new DebriefRepository(s.Database).List(1, int.MaxValue);
            var report = new ProgressReport(
                Grade: s.Progress.RankStatus().Current.Rank.ToString(),
                GlobalRating: s.Progress.GlobalRating(),
                Exercises: attempts.Count,
                Tournaments: tournaments.Count,
                TournamentWins: tournaments.Count(t => t.FinishPosition == 1),
                Badges: s.Achievements.Earned().Count,
                Streak: s.Achievements.CurrentStreak(),
                LastActivityAt: attempts.Count == 0 ? null : attempts[0].CreatedAt,
                Skills: s.Academy.GetSkills().ToDictionary(r => r.Skill.ToString(), r => r.Rating));
            await s.Account.ReportProgressAsync(report);
        }
        catch (Exception ex)
        {
            // Failures are only logged and never rethrown, like the other background syncs.
            s.Log.Info("sync", "Progression non envoyée : " + ex.Message);
        }
    }
}
