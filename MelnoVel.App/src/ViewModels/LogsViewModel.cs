/*
 * Shows recent log entries at or above a chosen minimum level. The list is refilled when the page
 * is shown, on each timer tick, and whenever the level changes. Refills ask for at most 300
 * entries.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MelnoVel.Core.Infrastructure;

namespace MelnoVel.App.ViewModels;

/// <summary>Journal local des erreurs et événements applicatifs, détails techniques inclus.</summary>
public sealed partial class LogsViewModel : PageViewModel
{
    public override string Title => "Journal";
    public ObservableCollection<LogEntry> Entries { get; } = new();
    public Core.Infrastructure.LogLevel[] Levels { get; } = Enum.GetValues<Core.Infrastructure.LogLevel>();

    [ObservableProperty] private Core.Infrastructure.LogLevel _minLevel = Core.Infrastructure.LogLevel.Info;

    /// <summary>
    /// Clearing first makes the skip test in OnTick fail, so the list is always rebuilt at the new
    /// level.
    /// </summary>
    partial void OnMinLevelChanged(Core.Infrastructure.LogLevel value) { Entries.Clear(); OnTick(); }

    public override void OnShown() => OnTick();

    public override void OnTick()
    {
        var recent = S.Log.Recent(MinLevel, 300);
        // A refill is skipped only when the first entry and the count both match what is already
        // shown.
        if (Entries.Count > 0 && recent.Count > 0 && Entries[0] == recent[0] && Entries.Count == recent.Count) return;
        Entries.Clear();
        foreach (LogEntry entry in recent) Entries.Add(entry);
    }
}
