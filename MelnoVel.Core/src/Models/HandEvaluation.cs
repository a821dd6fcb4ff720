/*
 * Immutable record holding a hand's numeric value, category and text description.
 */
namespace MelnoVel.Core.Models;

public sealed record HandEvaluation(uint Value, HandCategory Category, string Description);
