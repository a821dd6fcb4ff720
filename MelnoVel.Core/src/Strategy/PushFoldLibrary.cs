/*
 * Loads the push/fold solution set from a JSON resource embedded in the assembly, looks solutions
 * up by stack and ante, and can write the set back to a file. The same compact serializer options
 * are used for reading and writing.
 */
using System.Text.Json;

namespace MelnoVel.Core.Strategy;

/// <summary>Bibliothèque push/fold embarquée : solutions additionnables au fil des solveurs.</summary>
public sealed class PushFoldLibrary
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public string Version { init; get; } = "1.0";
    public string Method { init; get; } = "Équilibre de Nash HU tapis/passe par jeu fictif, table d'équité 169×169 du moteur C++";
    public int EquityIterations { init; get; }
    public List<PushFoldSolution> Solutions { init; get; } = new();

    /// <summary>
    /// The stack must match exactly, while the ante may differ by less than 1e-9. Returns null when
    /// nothing matches; if entries share a format, only the first is returned.
    /// </summary>
    public PushFoldSolution? Find(PushFoldParameters p) =>
        Solutions.FirstOrDefault(s => s.Parameters.StackBb == p.StackBb && Math.Abs(s.Parameters.AnteBb - p.AnteBb) < 1e-9);

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    public static PushFoldLibrary Embedded()
    {
        // A resource name missing from the assembly yields a null stream, which becomes
        // InvalidOperationException. The stream is disposed after deserialization.
        using var s = typeof(PushFoldLibrary).Assembly
            .GetManifestResourceStream("MelnoVel.Core.Strategy.Data.pushfold_hu.json")
            ?? throw new InvalidOperationException("Bibliothèque push/fold embarquée absente");
        // Deserialize returns null for a JSON null literal, which is turned into
        // InvalidDataException.
        return JsonSerializer.Deserialize<PushFoldLibrary>(s, Json)
               ?? throw new InvalidDataException("Bibliothèque push/fold illisible");
    }
}
