using System;
using System.Collections.Generic;
using System.Linq;

namespace MelnoVel.Core.Academy;

/// <summary>Bir kurs şablonu: kod, ad, özet, hedef kitle, gereken seviye ve günler.</summary>
public sealed record CourseTemplate(string Code, string Name, string Summary, string Audience, int RequiredTier, IReadOnlyList<CourseDay> Days, SelfLevel MinRank = SelfLevel.Novice);

/// <summary>Devam eden bir kurs — hangi gün, ne zaman, bitti mi.</summary>
public sealed record ActiveCourse(long Id, string Code, string Name, DateTimeOffset StartedAt, IReadOnlyList<CourseDay> Days, int DaysDone, bool Intensive, string Status)
{
    public bool Finished => DaysDone >= Days.Count;
    /// <summary>
    /// Null once finished, so Days is never indexed past its end.
    /// </summary>
    public CourseDay Today => Finished ? null : Days[DaysDone];
    /// <summary>
    /// Clamped so a finished course shows its last day: with 5 days and DaysDone 5 this gives 5,
    /// not 6.
    /// </summary>
    public int DayNumber => Math.Min(DaysDone + 1, Days.Count);
    /// <summary>
    /// An empty course counts as complete rather than dividing by zero.
    /// </summary>
    public double Progress => Days.Count == 0 ? 1 : (double)DaysDone / Days.Count;
    public int Week => DaysDone / 7 + 1;
}

/// <summary>
/// Değerlendirme (profil) kaydı — belirli bir andaki genel puan, stil ve beceri puanları.
/// </summary>
public sealed record AssessmentSnapshot(long Id, DateTimeOffset At, AssessmentLength Length, double Global, string Style, IReadOnlyDictionary<SkillId, double> Skills);
