using MelnoVel.Core.Contracts;
using MelnoVel.Core.Engine;
using MelnoVel.Core.Models;

namespace MelnoVel.Core.Strategy;

/// <summary>
/// Table d'équité préflop tête à tête : équité de chaque classe de main contre chaque
/// classe de l'adversaire.
/// </summary>
/// <remarks>
/// Contrat binaire fixe, little-endian : octets "PAEQ", version=1 (int), iterations (int,
/// diagnostic), puis 28 561 floats indexés [i*169+j].
/// </remarks>
public sealed class PreflopEquityTable
{
    /// <summary>
    /// Written into the header. Load rejects any other value, so bump it whenever the layout
    /// changes.
    /// </summary>
    public const int Version = 1;

    /// <summary>
    /// Row-major 169×169 grid; the cell at i*169+j holds class i's equity against class j.
    /// </summary>
    public float[] Equity { get; init; } = new float[HandClasses.Count * HandClasses.Count];

    public int Iterations { get; init; }

    /// <summary>Équité moyenne (0–1) de la classe i contre la classe j.</summary>
    public double this[int i, int j] => Equity[i * HandClasses.Count + j];

    /// <summary>Calcule la table via le moteur (paires de classes, symétrie exploitée).</summary>
    public static PreflopEquityTable Compute(IPokerEngine engine, int iterations, IProgress<double>? progress = null)
    {
        var table = new PreflopEquityTable { Iterations = iterations };
        int n = HandClasses.Count;
        // Only the upper triangle including the diagonal is computed: 169·170/2 = 14,365 engine
        // calls.
        int done = 0, total = n * (n + 1) / 2;

        for (int i = 0; i < n; i++)
        {
            for (int j = i; j < n; j++)
            {
                double eq;
                try
                {
                    // The seed depends only on the pair, so a rebuild with the same iteration
                    // count reproduces the table.
                    var r = engine.CalculateEquity(new EquityRequest
                    {
                        Players = [HandClasses.Name(i), HandClasses.Name(j)],
                        Iterations = (ulong)iterations,
                        Seed = (ulong)(i * 1000 + j + 1)
                    });
                    // If the engine throws PokerEngineException for a matchup, the pair is stored
                    // as 0.5 rather than aborting the build.
                    eq = r.Players[0].Equity;
                }
                catch (PokerEngineException) { eq = 0.5; }

                table.Equity[i * n + j] = (float)eq;
                // The mirror cell is the complement, so each [i,j] and [j,i] pair sums to 1.
                table.Equity[j * n + i] = (float)(1 - eq);
                done++;
            }

            // Progress is reported once per row, not per cell.
            progress?.Report((double)done / total);
        }

        // The diagonal is forced to 0.5 afterwards, overwriting what the engine returned for a
        // class against itself.
        for (int i = 0; i < n; i++) table.Equity[i * n + i] = 0.5f; // même classe : 50 %
        return table;
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);
        // BinaryWriter writes little-endian, matching the documented layout.
        writer.Write("PAEQ"u8.ToArray());
        writer.Write(Version);
        writer.Write(Iterations);
        foreach (float v in Equity) writer.Write(v);
    }

    public static PreflopEquityTable Load(Stream stream)
    {
        // Disposing the reader also closes the caller's stream.
        using var reader = new BinaryReader(stream);
        if (!reader.ReadBytes(4).AsSpan().SequenceEqual("PAEQ"u8))
            throw new InvalidDataException("Table d'équité invalide");
        if (reader.ReadInt32() != Version) throw new InvalidDataException("Version de table d'équité non prise en charge");
        var table = new PreflopEquityTable { Iterations = reader.ReadInt32() };
        // Reads exactly 28,561 floats. A short stream throws EndOfStreamException, and trailing
        // bytes are ignored.
        for (int i = 0; i < table.Equity.Length; i++) table.Equity[i] = reader.ReadSingle();
        return table;
    }

    /// <summary>Table embarquée dans l'assembly.</summary>
    public static PreflopEquityTable Embedded()
    {
        using var stream = typeof(PreflopEquityTable).Assembly
            .GetManifestResourceStream("MelnoVel.Core.Strategy.Data.preflop_equity_hu.bin")
            ?? throw new InvalidOperationException("Table d'équité embarquée absente");
        return Load(stream);
    }
}
