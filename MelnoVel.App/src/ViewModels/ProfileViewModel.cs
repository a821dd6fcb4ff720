using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core;

namespace MelnoVel.App.ViewModels;

/// <summary>
/// Une gourmette du profil, déjà gagnée ou encore à gagner.
/// </summary>
public sealed record BadgeTile(string Icon, string Name, string Description, bool Earned, string When)
{
    /// <summary>L’info-bulle de la gourmette.</summary>
    public string Tooltip => Earned ? $"{Name} · gagné {When}\n{Description}" : $"{Name} (à gagner)\n{Description}";
}

/// <summary>
/// Une compétence du bilan, notée sur 100.
/// </summary>
public sealed record SkillBar(string Name, string Phase, double Rating, string Level, string Detail,
                              bool Rated, int Medal = 0)
{
    /// <summary>La part remplie de la barre : la maîtrise elle-même.</summary>
    public GridLength Filled => new(System.Math.Max(2, Rating), GridUnitType.Star);

    /// <summary>Le complément de la barre jusqu’à 100.</summary>
    public GridLength Rest => new(System.Math.Max(0, 100 - System.Math.Max(2, Rating)), GridUnitType.Star);

    /// <summary>La note sur 100 affichée à droite de la barre ; vide lorsque la compétence n’a pas encore de note.</summary>
    public string Score => Rated ? $"{Rating:0}/100" : "";
}

/// <summary>Une facette du programme : ce qu’il faut travailler, dans quel format, pour quelle raison, et où en est l’objectif.</summary>
public sealed record ProgramLine(string Skill, string Format, string Reason, int Done, int Target)
{
    /// <summary>
    /// A zero target gives an empty bar instead of dividing by zero. Overshoot is capped at a full
    /// bar: 2 done of 5 gives 0.4, and 7 of 5 gives 1.
    /// </summary>
    public double Ratio => Target == 0 ? 0 : System.Math.Min(1, (double)Done / Target);
    /// <summary>
    /// The count is capped like Ratio, so 7 done of a target of 5 reads "5/5" and never shows more
    /// than the target.
    /// </summary>
    public string Count => $"{System.Math.Min(Done, Target)}/{Target}";
}

/// <summary>Une erreur relevée : quand, sur quelle compétence, son verdict et son détail.</summary>
public sealed record ErrorLine(string When, string Skill, string Verdict, string Detail);

/// <summary>Un échelon de la progression vers la palme suivante.</summary>
public sealed record RankStep(string Name, string State);

/// <summary>Une condition du niveau suivant, en cours ou remplie.</summary>
public sealed record RankLine(string Label, string Progress, double Ratio, bool Met);
