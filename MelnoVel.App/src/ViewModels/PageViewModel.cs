using CommunityToolkit.Mvvm.ComponentModel;

namespace MelnoVel.App.ViewModels;

/// <summary>Une page de navigation : présentation + état ; aucune logique de poker.</summary>
public abstract partial class PageViewModel : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public abstract string Title { get; }

    /// <summary>Icône Segoe MDL2 de la page.</summary>
    public string Icon
    {
        // The glyph depends on the runtime type. Several pages share a glyph, and any type not
        // listed gets the same one as HandsViewModel.
        get => this switch
        {
            DashboardViewModel => "\uE80F",
            ExercisesViewModel => "\uE7BE",
            PlanViewModel => "\uE7BE",
            RangesViewModel => "\uE80A",
            MentalViewModel => "\uE95E",
            HandsViewModel => "\uE8A5",
            DictionaryViewModel => "\uE82D",
            TrainerViewModel => "\uE7FC",
            LabViewModel => "\uE8EF",
            HistoryViewModel => "\uE81C",
            LeagueViewModel => "\uE7FC",
            LiveViewModel => "\uE916",
            AccountViewModel => "\uE77B",
            CoachViewModel => "\uE99A",
            SettingsViewModel => "\uE713",
            _ => "\uE8A5",
        };
    }

    /// <summary>
    /// A static shortcut shared by every page. NavigateTo stays null until the MainViewModel
    /// constructor sets it, so callers use ?.Invoke.
    /// </summary>
    protected static AppServices S => App.Services;

    /// <summary>Navigation croisée (bouton d'une page vers une autre) ; câblée par <see cref="MainViewModel"/>.</summary>
    public static Action<Type, object?>? NavigateTo { get; set; }

    /// <summary>Appelé à l'affichage ; permet la synchronisation paresseuse de l'état interne.</summary>
    public virtual void OnShown() { }

    /// <summary>Un <paramref name="argument"/> est fourni par la navigation croisée (ex. « account »).</summary>
    public virtual void OnNavigatedWith(object? argument) { }

    /// <summary>Une page qui le souhaite se rafraîchit à intervalles réguliers (voir <see cref="MainViewModel"/>).</summary>
    public virtual void OnTick() { }
}
