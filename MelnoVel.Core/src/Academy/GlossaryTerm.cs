using System;
using System.Collections.Generic;

namespace MelnoVel.Core.Academy;

/// <summary>A single entry in the vocabulary library.</summary>
/// <param name="Term">Серверная нотация (например, "l2f") — первичный ключ.</param>
/// <param name="English">Английский эквивалент (для различения синонимов).</param>
/// <param name="Category">Тема (позиции / пакетини / префлоп / постфлоп / ...).</param>
/// <param name="Level">Уровень сложности.</param>
/// <param name="Definition">Определение на русском.</param>
/// <param name="Example">Краткая иллюстрация-ролевка.</param>
/// <param name="Related">Связанные термины (для перекрёстных ссылок).</param>
public sealed record GlossaryTerm(
    string Term,
    string English,
    GlossaryCategory Category,
    TermLevel Level,
    string Definition,
    string Example,
    IReadOnlyList<string> Related)
{
    /// <summary>
    /// Invariant casing keeps the key the same under any current culture. It is recomputed on every
    /// read, and terms differing only in case share one key.
    /// </summary>
    public string Key => Term.ToLowerInvariant();
}
