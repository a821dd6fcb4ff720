/*
 * Scans the current user's Documents and local application-data folders for the hand-history
 * directories of two poker rooms and returns each match paired with its room name.
 */
namespace MelnoVel.Core.Hands;

/// <summary>Erkennt übliche lokale Hand-History-Ordner.</summary>
public static class HandFolders
{
    public static IReadOnlyList<(string Room, string Path)> Detect()
    {
        var found = new List<(string, string)>();
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // An IO or access error anywhere in the scan ends it silently, and the folders found
        // before the error are still returned, so the list can be partial.
        try
        {
            var winamax = Path.Combine(docs, "Winamax Poker", "accounts");
            if (Directory.Exists(winamax))
                foreach (var acc in Directory.GetDirectories(winamax))
                    if (Directory.Exists(Path.Combine(acc, "history"))) found.Add(("Winamax", Path.Combine(acc, "history")));

            // Every local application-data subfolder whose name starts with PokerStars is checked,
            // and each subdirectory of its HandHistory folder counts as one entry without its
            // contents being checked.
            foreach (var ps in Directory.Exists(local) ? Directory.GetDirectories(local, "PokerStars*") : Array.Empty<string>())
            {
                var hh = Path.Combine(ps, "HandHistory");
                if (!Directory.Exists(hh)) continue;
                foreach (var user in Directory.GetDirectories(hh)) found.Add(("PokerStars", user));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return found;
    }
}
