/*
 * Pairs a typed value with its display text; records compare by both fields.
 */
namespace MelnoVel.App.ViewModels
{
    public sealed record FilterChoice<T>(T Value, string Label);
}
