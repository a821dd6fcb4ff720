using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Account;

namespace MelnoVel.App.ViewModels;

/// <summary>Une ligne du tableau comparatif des offres.</summary>
public sealed record ComparisonLine(string Feature, string Free, string Starter, string Pro, string Elite);

/// <summary>Une offre affichée dans le panneau abonnement.</summary>
public sealed record TierCard(string Name, string Tagline, string MonthlyText, string YearlyText,
    IReadOnlyList<string> Highlights, bool Recommended, bool IsCurrent, bool IsFree,
    string? MonthlyPlan, string? YearlyPlan)
{
    // L'offre gratuite et l'offre actuellement choisie n'ont rien à acheter.
    public bool CanBuy => !IsFree && !IsCurrent;
}
