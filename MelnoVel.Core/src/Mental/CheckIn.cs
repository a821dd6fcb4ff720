namespace MelnoVel.Core.Mental;

/// <summary>
/// A mood/sleep "traffic light": the four scales a player answers at the
/// start of a session. Deliberately <b>state, not diagnosis</b>: it is whatever
/// the player says about today, read as numbers. This type only records and
/// totals it.
/// </summary>
/// <param name="Mood">1 apagado · 2 regular · 3 bien.</param>
/// <param name="Energy">1 sin · 2 justo · 3 de sobra.</param>
/// <param name="Sleep">1 malas · 2 aceptables · 3 buenas.</param>
/// <param name="Calm">1 tenso · 2 atento · 3 en calma.</param>
/// <param name="Note">Optional field note ("la última me dejó tocado").</param>
public sealed record CheckIn(int Mood, int Energy, int Sleep, int Calm, string? Note = null)
{
    /// <summary>
    /// The four scales averaged: one number for "how was today".
    /// </summary>
    public double Average => (Mood + Energy + Sleep + Calm) / 4.0;
}
