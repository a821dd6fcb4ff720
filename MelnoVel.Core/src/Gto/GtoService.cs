/*
 * Produces study analyses on top of the equity engine. AnalyzeHand gathers findings from range
 * equity, pot and bet ratios, SPR and matching precomputed solutions. CompareRanges reports combo
 * counts and head-to-head equity for two ranges. Both methods demand permissions first and save
 * their spot and findings to the repository along with the engine version. Precomputed solutions
 * are read from JSON files on first use of Library and stay cached until ReloadLibrary.
 * GenerateStudyReport renders an analysis as an HTML file.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace MelnoVel.Core.Gto;

using MelnoVel.Core.Contracts;
using MelnoVel.Core.Data;
using MelnoVel.Core.Models;
using MelnoVel.Core.Permissions;
using MelnoVel.Core.Strategy;

/// <summary>
/// Service GTO : analyse de spots au-dessus du moteur d'équité, étalon de range (MDF, ratio
/// de bluff) et bibliothèque de solutions pré-calculées chargées depuis un dossier local.
/// Toujours derrière la permission GTO_ANALYSIS.
/// </summary>
public sealed class GtoService : IGTOService
{
    private readonly IPokerEngine _engine;
    private readonly IPermissionService _permissions;
    private readonly PokerRepository _repository;
    private readonly string _solutionsDirectory;
    /// <summary>
    /// Stays null until Library is first read; ReloadLibrary replaces the cached list.
    /// </summary>
    private List<PrecomputedSolution>? _library;
public GtoService(IPokerEngine engine, IPermissionService permissions,
        PokerRepository repository, string solutionsDirectory)
    {
        _engine = engine;
        _permissions = permissions;
        _repository = repository;
        _solutionsDirectory = solutionsDirectory;
    }

    private void Demand(ExecutionScope scope)
    {
        // GTO_ANALYSIS and EQUITY_CALCULATOR are always demanded; STRATEGY_ADVICE is demanded in
        // addition only in the Study context.
        _permissions.Demand(scope, "GTO_ANALYSIS");
        _permissions.Demand(scope, "EQUITY_CALCULATOR");
        if (scope.Context == UsageContext.Study)
            _permissions.Demand(scope, "STRATEGY_ADVICE");
    }

    /// <summary>Solutions pré-calculées disponibles (tous les fichiers JSON du dossier).</summary>
    public IReadOnlyList<PrecomputedSolution> Library => _library ??= LoadLibrary();

    /// <summary>Recharge la bibliothèque depuis le disque.</summary>
    public IReadOnlyList<PrecomputedSolution> ReloadLibrary() => _library = LoadLibrary();

    private List<PrecomputedSolution> LoadLibrary()
    {
        var all = new List<PrecomputedSolution>();
        // A missing directory yields an empty list, and Library caches it. A directory created
        // later is only seen after ReloadLibrary.
        if (!Directory.Exists(_solutionsDirectory)) return all;

        // Only top-level *.json files are read. Each file holds a JSON array of solutions, matched
        // with case-insensitive property names.
        foreach (var file in Directory.EnumerateFiles(_solutionsDirectory, "*.json"))
        {
            try
            {
                var list = JsonSerializer.Deserialize<List<PrecomputedSolution>>(
                    File.ReadAllText(file),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A file whose content is JSON null adds nothing. Only JsonException is caught, so
                // file read errors still propagate.
                if (list is not null) all.AddRange(list);
            }
            catch (JsonException)
            {
                // Fichier malformé : ignoré sans planter l'application.
            }
        }

        return all;
    }

    public GtoAnalysis AnalyzeHand(GtoSpot spot, ExecutionScope scope)
    {
        Demand(scope);
        var findings = new List<GtoFinding>();

        // Equity is computed only when both ranges are non-blank; the ratio findings below do not
        // depend on it.
        if (!string.IsNullOrWhiteSpace(spot.HeroRange) && !string.IsNullOrWhiteSpace(spot.VillainRange))
        {
            var eq = _engine.CalculateEquity(new EquityRequest
            {
                Players = new[] { spot.HeroRange, spot.VillainRange },
                Board = spot.Board,
                Iterations = 300_000,
            });
            // Index 0 is the hero because HeroRange is passed first.
            var h = eq.Players[0];
            // 1.96 × StdError gives the half-width of a 95% normal interval; for example, StdError
            // 0.001 shows as ±0.20%.
            var precision = eq.Kind != ResultKind.Exact
                ? $"Monte-Carlo, {eq.Trials:N0} tirages, ±{1.96 * h.StdError:P2}"
                : "énumération complète";
            findings.Add(new GtoFinding("Équité du héros",
                $"{h.Equity:P2} (victoire {h.Win:P2}, partage {h.Tie:P2}) — {precision}", eq.Kind));

            if (spot.BetSize > 0 && spot.Pot > 0)
            {
                // The caller faces pot + bet and must pay bet. With pot 100 and bet 50: 50 / (100
                // + 100) = 25% required equity.
                var requiredEquity = spot.BetSize / (spot.Pot + 2 * spot.BetSize);
                // The pot passed to the engine already includes the villain's bet (150 in the
                // example), matching the required-equity formula.
                var ev = _engine.CalculateEV(h.Equity, spot.Pot + spot.BetSize, spot.BetSize);
                findings.Add(new GtoFinding("Équité requise pour payer", $"{requiredEquity:P2} — l'équité estimée est {(h.Equity >= requiredEquity ? "supérieure" : "inférieure")}",
                    ResultKind.Exact));
                // Marked Exact only when the equity is exact and the board has 10 characters once
                // spaces are removed, i.e. five two-character cards.
                findings.Add(new GtoFinding("EV du call (équité brute)",
                    ev.ToString("+0.00;-0.00", Fr) + " jetons, hors jouabilité des tours suivants",
                    eq.Kind == ResultKind.Exact && spot.Board.Replace(" ", "").Length == 10
                        ? ResultKind.Exact : ResultKind.Approximate));
            }
        }

        if (spot.BetSize > 0 && spot.Pot > 0)
        {
            // With pot 100 and bet 50, MDF is 100/150 = 66.7%, the bluff ratio is 50/200 = 25.0%,
            // and the required fold equity is 50/150 = 33.3%.
            var mdf = spot.Pot / (spot.Pot + spot.BetSize);
            // Ratio de bluff dérivé de l'indifférence de l'adverse (river) :
            // bluffs / (bluffs + value) = mise / (pot + 2 × mise).
            var bluffRatio = spot.BetSize / (spot.Pot + 2 * spot.BetSize);
            // Fold equity nécessaire pour qu'un bluff pur à la mise soit rentable.
            var requiredFoldEquity = spot.BetSize / (spot.Pot + spot.BetSize);
            findings.Add(new GtoFinding("Fréquence minimale de défense (MDF)",
                $"{mdf:P1} de la range de défense (modèle théorique jouet, river)", ResultKind.Approximate));
            findings.Add(new GtoFinding("Ratio de bluff équilibré",
                $"{bluffRatio:P1} de bluffs dans la range de mise (river, indifférence adverse)",
                ResultKind.Approximate));
            findings.Add(new GtoFinding("Fold equity nécessaire d'un bluff pur", $"{requiredFoldEquity:P1}", ResultKind.Exact));
        }

        // SPR is stack divided by pot, formatted in fr-FR; for example, stack 300 and pot 100
        // gives "3,00".
        if (spot.EffectiveStack > 0 && spot.Pot > 0)
            findings.Add(new GtoFinding("SPR", (spot.EffectiveStack / spot.Pot).ToString("0.00", Fr), ResultKind.Exact));

        // The first access to Library here loads the solutions from disk.
        foreach (var solution in Library.Where(s => Matches(s, spot)))
            findings.Add(new GtoFinding(
                $"Solution pré-calculée « {solution.Situation} »",
                $"{solution.Position} {solution.StackBb:0} bb — " +
                string.Join(" ; ", solution.Actions.Select(a => a.Key + " : " + a.Value)) +
                $" (source : {solution.Source})",
                ResultKind.Precomputed));

        // Ensures the analysis is never empty when neither ranges nor pot and bet are supplied.
        if (findings.Count == 0)
            findings.Add(new GtoFinding("Aucune analyse",
                "Renseignez au minimum deux ranges, ou un pot et une mise.", ResultKind.Approximate));

        var analysis = new GtoAnalysis(spot, findings, DateTimeOffset.Now);
        // The spot is saved with its hand id under the type "SPOT", and the returned analysis
        // carries the same findings that were saved.
        _repository.SaveSolverAnalysis(spot.HandId, "SPOT", JsonSerializer.Serialize(spot),
            JsonSerializer.Serialize(findings), _engine.Version);
        return analysis;
    }

    /// <summary>
    /// A match needs a non-blank spot position equal to the solution's, ignoring case. The stack is
    /// ignored when the spot stack is 0 or less; otherwise the tolerance is max(5, 15% of the
    /// solution stack). For example, a 100 bb solution matches stacks 85–115, and a 50 bb solution
    /// matches stacks within 7.5.
    /// </summary>
    private static bool Matches(PrecomputedSolution s, GtoSpot spot) =>
        !string.IsNullOrWhiteSpace(spot.Position) &&
        s.Position.Equals(spot.Position, StringComparison.OrdinalIgnoreCase) &&
        (spot.EffectiveStack <= 0 || Math.Abs(s.StackBb - spot.EffectiveStack) <= Math.Max(5, s.StackBb * 0.15));

    public GtoAnalysis CompareRanges(string rangeA, string rangeB, string board, ExecutionScope scope)
    {
        Demand(scope);
        // A null board becomes empty and is used both as the blocked cards for counting and as the
        // equity board.
        var b = board ?? "";
        var (combosA, weightA) = _engine.CountCombos(rangeA, b);
        var (combosB, weightB) = _engine.CountCombos(rangeB, b);
        var eq = _engine.CalculateEquity(new EquityRequest
        {
            Players = new[] { rangeA, rangeB },
            Board = b,
            Iterations = 300_000,
        });

        // The share is weight divided by HandClasses.TotalCombos, so weighted combos rather than
        // raw counts set the percentage.
        var findings = new List<GtoFinding>
        {
            new("Range A", $"{combosA} combinaisons (poids {weightA:0.#}) soit {weightA / HandClasses.TotalCombos:P1} des mains",
                ResultKind.Exact),
            new("Range B", $"{combosB} combinaisons (poids {weightB:0.#}) soit {weightB / HandClasses.TotalCombos:P1} des mains",
                ResultKind.Exact),
            new("Équité A contre B",
                $"{eq.Players[0].Equity:P2} / {eq.Players[1].Equity:P2}" +
                (eq.Kind == ResultKind.Exact ? "" : $" (Monte-Carlo ±{1.96 * eq.Players[0].StdError:P2})"), eq.Kind),
        };
        var analysis = new GtoAnalysis(new GtoSpot { HeroRange = rangeA, VillainRange = rangeB, Board = b }, findings, DateTimeOffset.Now);
        // Range comparisons are saved with no hand id under the type "RANGE_COMPARISON".
        _repository.SaveSolverAnalysis(null, "RANGE_COMPARISON", JsonSerializer.Serialize(analysis.Spot),
            JsonSerializer.Serialize(findings), _engine.Version);
        return analysis;
    }

    public string GenerateStudyReport(GtoAnalysis analysis, string outputDirectory)
    {
        // E HTML-encodes every label, value and finding text written into the report. Kind shows
        // Approximate for every value other than Exact and Precomputed.
        static string E(string s) => WebUtility.HtmlEncode(s);
        static string Kind(ResultKind k) => k switch
        {
            ResultKind.Exact => "<span class='k ex'>Exact</span>",
            ResultKind.Precomputed => "<span class='k pc'>Pré-calculé</span>",
            _ => "<span class='k ap'>Approximatif</span>",
        };

        Directory.CreateDirectory(outputDirectory);
        // The file name carries CreatedAt to the second, so a second report for an analysis
        // created in the same second overwrites the first.
        var path = Path.Combine(outputDirectory, $"rapport-{analysis.CreatedAt:yyyyMMdd-HHmmss}.html");
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>Rapport d'étude MelnoVel AI</title>\n");
        sb.Append("<style>body{font-family:Segoe UI,Arial,sans-serif;max-width:900px;margin:32px auto;color:#1b2430;padding:0 16px}\n");
        sb.Append("h1{color:#12263f}table{border-collapse:collapse;width:100%}td,th{border:1px solid #d6dde6;padding:8px;text-align:left;vertical-align:top}\n");
        sb.Append("th{background:#12263f;color:#fff}.k{font-size:12px;padding:2px 8px;border-radius:10px;white-space:nowrap}\n");
        sb.Append(".ex{background:#d8f3e3;color:#11643a}.pc{background:#dde8fb;color:#1d4b9a}.ap{background:#fdeccf;color:#8a5300}\n");
        sb.Append(".meta td:first-child{width:200px;font-weight:600}</style></head><body>\n");
        sb.Append($"<h1>Rapport d'étude — MelnoVel AI</h1><p>Généré le {analysis.CreatedAt.ToString("f", Fr)} — analyse hors partie, données 100 % locales.</p>");

        // Row omits blank values, so missing ranges, board or position produce no row; numeric
        // fields are guarded by > 0 instead.
        void Row(string label, string value) { if (!string.IsNullOrWhiteSpace(value)) sb.Append($"<tr><td>{E(label)}</td><td>{E(value)}</td></tr>"); }
        sb.Append("<h2>Hypothèses</h2><table class='meta'>");
        Row("Range héros / A", analysis.Spot.HeroRange);
        Row("Range adverse / B", analysis.Spot.VillainRange);
        Row("Board", analysis.Spot.Board);
        Row("Position", analysis.Spot.Position);
        if (analysis.Spot.Pot > 0) Row("Pot", analysis.Spot.Pot.ToString("0.##", Fr));
        if (analysis.Spot.BetSize > 0) Row("Mise", analysis.Spot.BetSize.ToString("0.##", Fr));
        if (analysis.Spot.EffectiveStack > 0) Row("Tapis effectif", analysis.Spot.EffectiveStack.ToString("0.##", Fr));
        if (analysis.Spot.HandId is { } hand) Row("Main", $"#{hand}");

        sb.Append("</table><h2>Résultats</h2><table><tr><th>Indicateur</th><th>Résultat</th><th>Nature</th></tr>");
        foreach (var f in analysis.Findings)
            sb.Append($"<tr><td>{E(f.Title)}</td><td>{E(f.Detail)}</td><td>{Kind(f.Kind)}</td></tr>");
        sb.Append("</table><p style='color:#5b6878;font-size:13px'>Les valeurs « approximatives » reposent sur des modèles simplifiés ou une simulation ; elles ne remplacent pas un solveur complet.</p></body></html>");
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Used only where passed explicitly to ToString, giving fr-FR decimal commas and dates; the
    /// interpolated P formats elsewhere use the current culture.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
}
