/*
 * Immutable row holding a glossary term with its display fields and status.
 */
using MelnoVel.Core.Academy;

namespace MelnoVel.App.ViewModels;

public sealed record TermRow(GlossaryTerm Term, string Name, string English, string Category, TermStatus Status);
