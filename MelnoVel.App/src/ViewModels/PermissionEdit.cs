/*
 * Holds one editable permission: a feature paired with a usage context, with display labels
 * derived from both, and allowed, source and verification fields for which the toolkit generates
 * change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core.Permissions;

namespace MelnoVel.App.ViewModels;

/// <summary>Une permission éditable pour un contexte d'usage.</summary>
public sealed partial class PermissionEdit : ObservableObject
{
    public required string Feature { get; init; }
    public string FeatureLabel => Features.Label(Feature);
    public required UsageContext Context { get; init; }
    /// <summary>
    /// Any context other than Live or Study, including values outside these two, is labelled as
    /// replay.
    /// </summary>
    public string ContextLabel => Context switch
    {
        UsageContext.Live => "En direct",
        UsageContext.Study => "Étude",
        _ => "Replay",
    };

    /// <summary>Une fonction sensible en contexte « en direct ».</summary>
    public bool Sensitive => Context == UsageContext.Live && Features.LiveSensitive.Contains(Feature);

    [ObservableProperty] private bool _allowed;
    [ObservableProperty] private string? _sourceUrl;
    [ObservableProperty] private string? _verifiedAt;
}
