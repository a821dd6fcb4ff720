using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core.Mental;


namespace MelnoVel.App.ViewModels;


/// <summary>Display projection of an indicator.</summary>
public sealed record TiltScoreLine(
    string Name, string Level, double Ratio, string Percent,
    string Description, string Signs, string Remedy, bool Main);
