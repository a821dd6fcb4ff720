/*
 * Declares the current contract number and the service interfaces for poker calculations, player
 * statistics, GTO analysis and feature permissions. Behavior, GTO and permission calls take an
 * ExecutionScope, while permission checks by platform id take a UsageContext instead.
 * IPermissionService offers both a decision query and Demand, which receives the scope and a
 * feature code.
 */
using MelnoVel.Core.Models;
using MelnoVel.Core.Permissions;

namespace MelnoVel.Core.Contracts;

public static class ContractVersion
{
    /// <summary>
    /// As a const, this value is copied into other assemblies when they compile, so they see a
    /// change only after rebuilding.
    /// </summary>
    public const int Current = 1;
}

public interface IPokerEngine
{
    string Version { get; }

    HandEvaluation EvaluateHand(IEnumerable<Card> cards);
    EquityResult CalculateEquity(EquityRequest request);
    PotOddsResult CalculatePotOdds(double potBeforeCall, double callAmount);
    double CalculateEV(double equity, double potBeforeCall, double callAmount);
    double CalculateBetEV(double foldProbability, double pot, double bet, double equityWhenCalled);
    OutsResult CalculateOuts(string hero, string villain, string board);
    (int Combos, double Weight) CountCombos(string range, string blocked = "");
}

public interface IBehaviorService
{
    Task<PlayerStatistics> UpdatePlayerProfile(long playerId, ExecutionScope scope, CancellationToken ct = default);
    PlayerStatistics GetStatistics(long playerId, ExecutionScope scope);
    double GetConfidence(long playerId);
}

public interface IGTOService
{
    GtoAnalysis AnalyzeHand(GtoSpot spot, ExecutionScope scope);
    GtoAnalysis CompareRanges(string rangeA, string rangeB, string board, ExecutionScope scope);
    string GenerateStudyReport(GtoAnalysis analysis, string outputDirectory);
}

public interface IPermissionService
{
    PermissionDecision CheckFeaturePermission(long platformId, string featureCode, UsageContext context);
    IReadOnlyList<PermissionDecision> GetAvailableFeatures(long platformId, UsageContext context);

    /// <summary>Filet API : rejouer la décision plutôt que se fier à la seule interface.</summary>
    void Demand(ExecutionScope scope, string featureCode);
}
