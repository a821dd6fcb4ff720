/*
 * Immutable positional record carrying one course card's display values, compared by value.
 */
namespace MelnoVel.App.ViewModels;

public sealed record CourseCard(
    string Code,
    string Name,
    string Summary,
    string Audience,
    string DaysText,
    bool CanStart,
    string LockText,
    bool IsActive);
