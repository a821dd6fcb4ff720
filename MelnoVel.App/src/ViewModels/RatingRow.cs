using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MelnoVel.App.ViewModels;

/// <summary>Une option d'une ligne d'évaluation ; la cocher sélectionne sa valeur dans la ligne.</summary>
public sealed partial class RatingOption : ObservableObject
{
    public RatingOption(RatingRow row, int value, string text)
    {
        Row = row;
        Value = value;
        Text = text;
    }

    public RatingRow Row { get; }
    public int Value { get; }
    public string Text { get; }
    public string Group => Row.Group;

    [ObservableProperty] private bool _isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        // Only a check is forwarded to the row. An uncheck caused by another option being chosen
        // leaves Value unchanged.
        if (value) Row.Select(Value);
    }
}

/// <summary>Une ligne d'évaluation : un libellé et ses options, une seule cochée à la fois.</summary>
public sealed partial class RatingRow : ObservableObject
{
    /// <summary>
    /// This counter is shared by all rows. Interlocked keeps group names unique, so radio buttons
    /// from different rows never uncheck each other.
    /// </summary>
    private static int _groups;
    public string Label { get; }

    /// <summary>Nom du groupe de boutons radio WPF ; chaque ligne a le sien, sans sélection simultanée entre lignes.</summary>
    public string Group { get; } = $"rating{Interlocked.Increment(ref _groups)}";

    public ObservableCollection<RatingOption> Options { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Answered))]
    private int? _value;
    public bool Answered => Value is not null;

    public RatingRow(string label, IReadOnlyList<string> texts, int first = 1, int? initial = null)
    {
        Label = label;
        // Values count up from first: three texts with first = 1 give 1, 2 and 3.
        for (int i = 0; i < texts.Count; i++) Options.Add(new RatingOption(this, first + i, texts[i]));
        if (initial is not null) Set(initial);
    }

    internal void Select(int value)
    {
        Value = value;
        // Clearing the other options sets them to false, which never calls Select again, so this
        // does not recurse.
        foreach (RatingOption option in Options) if (option.Value != value && option.IsSelected) option.IsSelected = false;
    }

    /// <summary>Initialise la ligne sans passer par l'interface.</summary>
    public void Set(int? value)
    {
        Value = value;
        // Set(null) clears every option. Checking an option here calls Select with the same value,
        // which is harmless.
        foreach (RatingOption option in Options) option.IsSelected = option.Value == value;
    }
}
