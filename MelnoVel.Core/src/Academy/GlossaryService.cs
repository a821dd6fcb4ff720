/*
 * Keeps per-profile Leitner spaced-repetition progress for glossary terms in the glossary_progress
 * table and builds study queues, quiz questions and counts from it. Review and SetKnown read a
 * term's current row through Get and Progress, compute the next box and due time from Intervals,
 * then upsert it with Save. Session and Stats compare due_at with a supplied or current time, and
 * Session and Quiz shuffle with a caller-supplied or seeded Random.
 */
namespace MelnoVel.Core.Academy;

using System.Text.RegularExpressions;
using MelnoVel.Core.Data;

/// <summary>Progress for a single glossary term.</summary>
public sealed record TermProgress(string Term, int Box, int Reviews, int Correct,
                                    DateTimeOffset? LastReviewed, DateTimeOffset? DueAt)
{
    /// <summary>Box >= 4 counts as "known" (spaced retrieval).</summary>
    public TermStatus Status => Box >= 4 ? TermStatus.Known
                              : Reviews > 0 ? TermStatus.Learning : TermStatus.New;
}

/// <summary>One flashcard-quiz question: the term shown + four definition options.</summary>
public sealed record QuizQuestion(GlossaryTerm Answer, IReadOnlyList<GlossaryTerm> Options, string Prompt);

/// <summary>Leitner-based glossary with spaced repetition, per user profile.</summary>
public sealed class GlossaryService(MelnoVelDatabase db)
{
    // box -> time until next review
    public static readonly TimeSpan[] Intervals =
        [TimeSpan.Zero, TimeSpan.FromMinutes(10), TimeSpan.FromDays(1),
         TimeSpan.FromDays(3), TimeSpan.FromDays(7), TimeSpan.FromDays(21)];

    /// <summary>
    /// Default profile id that every public method uses when no userId is passed.
    /// </summary>
    public const long LocalUser = 1;

    /// <summary>Progress by term for one profile.</summary>
    public Dictionary<string, TermProgress> Progress(long userId = LocalUser)
    {
        using var conn = db.Open();
        var list = Db.Query(conn,
            "SELECT term, box, reviews, correct, last_reviewed, due_at FROM glossary_progress WHERE user_id = $u",
            r => new TermProgress(r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3),
                Db.Str(r, "last_reviewed") is { } lr ? DateTimeOffset.Parse(lr) : null,
                Db.Str(r, "due_at") is { } d ? DateTimeOffset.Parse(d) : null),
            new() { ["$u"] = userId });
        // Lookup ignores case, so Get and Session find a row whatever the casing of the term they
        // ask for.
        return list.ToDictionary(p => p.Term, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A term with no stored row comes back as box 0 with zero reviews, which gives it the New
    /// status.
    /// </summary>
    public TermProgress Get(string term, long userId = LocalUser) =>
        Progress(userId).TryGetValue(term, out var p) ? p : new TermProgress(term, 0, 0, 0, null, null);

    /// <summary>Record a review result: correct -> +1 box, wrong -> back to box 1 (Leitner).</summary>
    public TermProgress Review(string term, bool knew, DateTimeOffset? now = null, long userId = LocalUser)
    {
        var at = now ?? DateTimeOffset.Now;
        var p = Get(term, userId);
        // Box is capped at 5, the last Intervals index. A wrong answer always lands in box 1,
        // whatever the box was before.
        var box = knew ? Math.Min(5, p.Box + 1) : 1;   // wrong -> back to box 1, repeat today
        // Due time comes from the new box: a correct answer moving from box 2 to 3 is due again in
        // 3 days, and a wrong one in box 1 is due in 10 minutes.
        var next = new TermProgress(term, box, p.Reviews + 1, p.Correct + (knew ? 1 : 0), at, at + Intervals[box]);
        Save(next, userId);
        return next;
    }

    /// <summary>Manual term flags (I know it / reset): known = end of the rung.</summary>
    public void SetKnown(string term, bool known, long userId = LocalUser)
    {
        var p = Get(term, userId);
        var at = DateTimeOffset.Now;
        // Reviews is raised to at least 1 so a reset term shows as Learning rather than New. A
        // known term goes to box 4, which counts as Known and is due in 7 days. A reset term goes
        // to box 1 and is due at once, so Session queues it right away. Correct is left unchanged.
        var next = known
            ? p with { Box = 4, Reviews = Math.Max(1, p.Reviews), LastReviewed = at, DueAt = at + Intervals[4] }
            : p with { Box = 1, Reviews = Math.Max(1, p.Reviews), LastReviewed = at, DueAt = at };
        Save(next, userId);
    }

    private void Save(TermProgress p, long userId)
    {
        using var conn = db.Open();
        // Upsert keyed on (user_id, term): the first save inserts a row and later saves overwrite
        // it. Dates are written as round-trip "o" strings, which Progress reads back with
        // DateTimeOffset.Parse.
        Db.Execute(conn, """
            INSERT INTO glossary_progress(user_id, term, box, reviews, correct, last_reviewed, due_at) VALUES ($u, $t, $b, $r, $c, $l, $d)
            ON CONFLICT(user_id, term) DO UPDATE SET box = excluded.box, reviews = excluded.reviews, correct = excluded.correct,
                last_reviewed = excluded.last_reviewed, due_at = excluded.due_at
            """, new()
        {
            ["$u"] = userId, ["$t"] = p.Term, ["$b"] = p.Box, ["$r"] = p.Reviews, ["$c"] = p.Correct,
            ["$l"] = p.LastReviewed?.ToString("o"), ["$d"] = p.DueAt?.ToString("o"),
        });
    }

    /// <summary>Study queue: due reviews first, then new terms, optionally filtered by category/rung.</summary>
    public IReadOnlyList<GlossaryTerm> Session(int size, GlossaryCategory? category = null,
                                                TermLevel? maxLevel = null, DateTimeOffset? now = null,
                                                int seed = 0, long userId = LocalUser)
    {
        var at = now ?? DateTimeOffset.Now;
        var progress = Progress(userId);
        var filtered = Glossary.All.Where(t => (category is null || t.Category == category)
                                             && (maxLevel is null || t.Level <= maxLevel)).ToList();
        // A seed of 0 takes its seed from the tick count, so the order changes from call to call.
        // A nonzero seed repeats the same shuffle for the same inputs.
        var rng = new Random(seed == 0 ? Environment.TickCount : seed);
        // Due terms are those with a row, a box below 5 and a due time that has passed. Lower
        // boxes come first, and terms in the same box are shuffled.
        var due = filtered.Where(t => progress.TryGetValue(t.Term, out var p) && p.Box < 5
                                       && p.DueAt is { } d && d <= at)
                          .OrderBy(t => progress[t.Term].Box).ThenBy(_ => rng.Next()).ToList();
        // Only terms with no stored row count as new, easiest level first. Terms that have a row
        // but are not yet due are left out of the queue.
        var fresh = filtered.Where(t => !progress.ContainsKey(t.Term)).OrderBy(t => t.Level).ThenBy(_ => rng.Next()).ToList();
        // Due reviews always fill the queue before any new terms.
        return due.Concat(fresh).Take(size).ToList();
    }

    /// <summary>Building a quiz: the answer + 3 random distractors, prompt = definition with the term masked.</summary>
    public QuizQuestion Quiz(GlossaryTerm answer, Random rng)
    {
        // distractors: first from the same category (more difficult), then any
        var sameCategory = Glossary.All.Where(t => t != answer && t.Category == answer.Category)
                                       .OrderBy(_ => rng.Next()).Take(3).ToList();
        // When the category has fewer than three other terms, the rest of the distractors come
        // from any category. Terms already picked are excluded.
        if (sameCategory.Count < 3)
            sameCategory.AddRange(Glossary.All.Where(t => t != answer && !sameCategory.Contains(t))
                                              .OrderBy(_ => rng.Next()).Take(3 - sameCategory.Count));
        // The answer is shuffled in with the distractors, so its position changes from question to
        // question.
        var options = sameCategory.Append(answer).OrderBy(_ => rng.Next()).ToList();
        return new QuizQuestion(answer, options, Mask(answer));
    }

    /// <summary>Mask the term (and its English equivalent) appearing as a word in the definition.</summary>
    public static string Mask(GlossaryTerm t)
    {
        var def = t.Definition;
        // Candidates are the term, the full English name, and each piece of the English split on
        // '/', '(' and ')'. For example, "Point of view (POV)" also yields "Point of view" and
        // "POV".
        foreach (var name in new[] { t.Term, t.English }.Concat(t.English.Split(['/', '(', ')']).Select(w => w.Trim())))
        {
            // Skips empty or one-character pieces, such as the empty string left after a closing
            // parenthesis.
            if (name.Length < 2) continue;
            // The lookarounds match the name only when no letter or digit touches it on either
            // side, so a name found inside a longer word is not masked.
            def = Regex.Replace(def, @"(?<![\p{L}\d])" + Regex.Escape(name) + @"(?![\p{L}\d])", "…",
                                RegexOptions.IgnoreCase);
        }
        return def;
    }

    /// <summary>Counts: known / learning / due / total.</summary>
    public (int Known, int Learning, int Due, int Total) Stats(DateTimeOffset? now = null, long userId = LocalUser)
    {
        var at = now ?? DateTimeOffset.Now;
        var p = Progress(userId);
        // Known and Learning count only terms with a stored row. Due uses the same test as Session
        // but ignores category and level. Total is the whole glossary.
        return (p.Values.Count(x => x.Status == TermStatus.Known),
                p.Values.Count(x => x.Status == TermStatus.Learning),
                p.Values.Count(x => x.Box < 5 && x.DueAt is { } d && d <= at),
                Glossary.All.Count);
    }

    /// <summary>Wipe the profile's progress in the glossary.</summary>
    public void Reset(long userId = LocalUser)
    {
        using var conn = db.Open();
        // Deletes only this profile's rows. Afterwards every term reads as New through Get.
        Db.Execute(conn, "DELETE FROM glossary_progress WHERE user_id = $u", new() { ["$u"] = userId });
    }
}
