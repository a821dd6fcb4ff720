/*
 * Pairs a term with a flag marking it as the answer, compared by value.
 */
namespace MelnoVel.App.ViewModels
{
    public sealed record QuizOption(string Term, bool IsAnswer);
}
