/*
 * Reads hand-history files, parses them, drops hands already seen in this run or already stored,
 * and analyzes the newest hands up to an optional limit. The analyzed hands are saved through the
 * store as one import batch. Counters for skipped files, failures, duplicates and cut-off hands go
 * into the result.
 */
using MelnoVel.Core.Strategy;

namespace MelnoVel.Core.Hands;

/// <summary>Importiert Hand-Historien-Dateien (liest nur Dateien, verändert sie nicht).</summary>
public sealed class HandImportService(HandStore store, StrategyService strategy)
{
    public const int QuietMinutes = 15;
    private readonly HandAnalyzer _analyzer = new(strategy);

    /// <param name="limit">Maximale Anzahl Hände (null = alle).</param>
    public HandImportResult Import(
        IEnumerable<string> files,
        string source,
        int? limit,
        DateTime now,
        IProgress<string>? progress = null)
    {
        var list = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        int filesSkipped = 0, failed = 0, duplicates = 0;
        var all = new Dictionary<string, ParsedHand>();
        foreach (var path in list)
        {
            // A file changed after now minus QuietMinutes is skipped and counted: with now at
            // 12:00, a file written at 11:50 is skipped and one from 11:44 is read.
            if (File.GetLastWriteTime(path) > now.AddMinutes(-QuietMinutes)) { filesSkipped++; continue; }
            string text;
            try { text = File.ReadAllText(path, System.Text.Encoding.UTF8); }
            catch (IOException) { failed++; continue; }
            var (hands, fails) = HandHistoryParser.ParseFile(text);
            failed += fails;
            foreach (var h in hands)
            {
                // The first occurrence of a key wins, both within this run and against hands from
                // earlier imports.
                if (all.ContainsKey(h.Key) || store.Contains(h.Key)) { duplicates++; continue; }
                all[h.Key] = h;
            }
        }
        // Neueste zuerst, damit das Limit die aktuellsten Hände nimmt, nicht ältere.
        var ordered = all.Values.OrderByDescending(h => h.PlayedAt).ToList();
        // With limit 100 and 250 new hands, the 100 newest are analyzed and 150 are reported as
        // cut off; a null limit keeps all of them.
        var truncated = limit is int n && ordered.Count > n;
        var chosen = truncated ? ordered.Take(limit!.Value).ToList() : ordered;
        var analyzed = new List<(AnalyzedHand, string)>();
        int done = 0;
        foreach (var h in chosen)
        {
            if (++done % 50 == 0) progress?.Report($"Analyse : {done} / {chosen.Count} mains");
            // Only these exception types count as a failed hand and let the loop go on; any other
            // exception ends the whole import.
            try { analyzed.Add((_analyzer.Analyze(h), h.Raw)); }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException or KeyNotFoundException) { failed++; }
        }
        // Nothing is written when no hand was analyzed, and the result's import id is then null.
        long? importId = analyzed.Count > 0 ? store.Save(source, analyzed) : null;
        return new HandImportResult(importId, list.Count, analyzed.Count, duplicates, failed, filesSkipped, ordered.Count - chosen.Count, truncated);
    }
}
