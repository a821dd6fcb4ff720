/*
 * Wraps another IPokerEngine and, before forwarding each calculation, calls the permission
 * service's Demand with "EQUITY_CALCULATOR" for the scope given at construction. Only after Demand
 * returns is the inner engine called, with the arguments and result passed through unchanged.
 * Version is the one member forwarded without a check.
 */
using MelnoVel.Core.Contracts;
using MelnoVel.Core.Models;
using MelnoVel.Core.Permissions;

namespace MelnoVel.Core.Engine;

/// <summary>
/// Décorateur appliquant la politique de permissions à un
/// <see cref="IPokerEngine"/> : aucun calcul ou analyse ne s'exécute hors du périmètre
/// autorisé du contexte.
/// </summary>
public sealed class GuardedPokerEngine : IPokerEngine
{
    private readonly IPokerEngine _inner;
    private readonly IPermissionService _permissions;

    public GuardedPokerEngine(IPokerEngine inner, IPermissionService permissions, ExecutionScope scope)
    {
        _inner = inner;
        _permissions = permissions;
        Scope = scope;
    }
/// <summary>
/// Set once in the constructor, so every check made by this instance uses the same scope.
/// </summary>
public ExecutionScope Scope { get; }

    /// <summary>
    /// No Demand here, so the version can be read outside the permitted scope.
    /// </summary>
    public string Version => _inner.Version;

    /// <summary>
    /// The same single permission guards every calculation method; none of them asks for a more
    /// specific one.
    /// </summary>
    private void Demand() => _permissions.Demand(Scope, "EQUITY_CALCULATOR");

    public HandEvaluation EvaluateHand(IEnumerable<Card> cards)
    {
        // Demand comes first so the inner engine never runs unless the permission call returns
        // normally.
        Demand();
        return _inner.EvaluateHand(cards);
    }

    public EquityResult CalculateEquity(EquityRequest request)
    {
        Demand();
        return _inner.CalculateEquity(request);
    }

    public PotOddsResult CalculatePotOdds(double pot, double call)
    {
        Demand();
        return _inner.CalculatePotOdds(pot, call);
    }

    public double CalculateEV(double eq, double pot, double call)
    {
        Demand();
        return _inner.CalculateEV(eq, pot, call);
    }

    public double CalculateBetEV(double fe, double pot, double bet, double eq)
    {
        Demand();
        return _inner.CalculateBetEV(fe, pot, bet, eq);
    }

    public OutsResult CalculateOuts(string hero, string villain, string board)
    {
        Demand();
        return _inner.CalculateOuts(hero, villain, board);
    }

    public (int Combos, double Weight) CountCombos(string range, string blocked = "")
    {
        Demand();
        return _inner.CountCombos(range, blocked);
    }
}
