/*
 * Exercises the native poker engine through its managed wrapper. It covers hand evaluation with
 * French descriptions, Monte Carlo and exact equity, combo and outs counts, the pot odds and EV
 * formulas, and errors that come back as a PokerEngineException with a non-zero code and a French
 * message. All tests share one engine instance.
 */
using MelnoVel.Core.Engine;
using MelnoVel.Core.Models;
using Xunit;

namespace MelnoVel.Tests;

public class EngineTests
{
    /// <summary>
    /// TryCreate reports failure through its out error; throwing here during static initialisation
    /// makes every test in the class fail with that message.
    /// </summary>
    private static readonly NativePokerEngine Engine = NativePokerEngine.TryCreate(out var e, out var error)
        ? e! : throw new InvalidOperationException(error);

    /// <summary>
    /// Cards are written as a rank plus a suit letter and separated by spaces.
    /// </summary>
    private static HandEvaluation Eval(string cards) => Engine.EvaluateHand(Card.ParseMany(cards));

    private static EquityResult Equity(string board, ulong iterations, ulong seed, params string[] players) =>
        Engine.CalculateEquity(new EquityRequest { Players = players, Board = board, Iterations = iterations, Seed = seed });

    [Fact]
    public void EvaluateOrdersHandsAndDescribesThemInFrench()
    {
        var flush = Eval("2h 9h Jh Qh 3h Ks Kd");
        var straight = Eval("Th Jd Qc Ks Ad 2c 2d");
        Assert.Equal(HandCategory.Flush, flush.Category);
        Assert.Equal(HandCategory.Straight, straight.Category);
        // Value orders hands across categories, so a flush outranks a straight.
        Assert.True(flush.Value > straight.Value);
        // Même paire d'as, le kicker roi bat le kicker dame ; une quinte au board se partage.
        Assert.True(Eval("As Ad Kc 7h 4s 3d 2c").Value > Eval("As Ad Qc 7h 4s 3d 2c").Value);
        // Both hands play the straight on the board, so the lower pairs do not change the value.
        Assert.Equal(Eval("8c 9d Tc Jh Qs 2c 2d").Value, Eval("8c 9d Tc Jh Qs 3c 3d").Value);
        // The ace-to-five run counts as a straight flush.
        Assert.Equal(HandCategory.StraightFlush, Eval("As 2s 3s 4s 5s Kd Kc").Category);
        Assert.Equal("paire de huit", Eval("8h 8d As Kc 2d").Description);
        Assert.Equal("double paire rois et neuf", Eval("Kh Kd 9s 9c 4d 2c").Description);
        Assert.Equal("full aux rois par les sept", Eval("Kh Kd Ks 7c 7d").Description);
        Assert.Equal(HandCategory.Quads, Eval("9c 9d 9h 9s 2c 2d 3h").Category);
    }

    [Fact]
    public void EquityIsMonteCarloPreflopAndExactOnTheTurn()
    {
        var aa = Equity("", 200_000, 0, "AA", "KK");
        Assert.Equal(ResultKind.Approximate, aa.Kind);
        Assert.InRange(aa.Players[0].Equity, 0.80, 0.84);
        Assert.InRange(aa.Players[0].StdError, 0.0001, 0.002);
        // A fixed seed makes the Monte Carlo run repeat exactly.
        Assert.Equal(aa.Players, Equity("", 200_000, 0, "AA", "KK").Players);

        // Tirage couleur contre brelan au turn : 7 rivières gagnantes sur 44, comptées une à une.
        var turn = Equity("2h 7h 9c Qc", 100_000, 5, "AhKh", "QsQd");
        Assert.Equal(ResultKind.Exact, turn.Kind);
        // 52 cards minus 4 on the board and 4 in the hands leave 44 rivers, which are enumerated
        // even though 100,000 iterations were requested. Of the 9 hearts left, 9h fills up the
        // queens and Qh makes quads, which leaves 7 winners.
        Assert.Equal(44UL, turn.Trials);
        Assert.Equal(7 / 44.0, turn.Players[0].Equity, 9);
        Assert.Equal(1.0, turn.Players.Sum(p => p.Equity), 9);
    }

    [Fact]
    public void CombosOutsAndFormulas()
    {
        // TT+ is 5 pairs × 6 = 30 combos, AQs+ is 2 × 4 = 8 and AKo is 12, for 50 in all.
        Assert.Equal((50, 50.0), Engine.CountCombos("TT+,AQs+,AKo"));
        Assert.Equal(1326, Engine.CountCombos("random").Combos);
        // With Ah Kd 2c dead, the pairs keep 24 combos, AQs 3, AKs 2 and AKo 7, for 36 in all.
        Assert.Equal(36, Engine.CountCombos("TT+,AQs+,AKo", "Ah Kd 2c").Combos);

        // Tirage couleur contre top paire : les neuf cœurs restants.
        var outs = Engine.CalculateOuts("JhTh", "AsKd", "Kh 8h 2c");
        Assert.Equal(9, outs.Count);
        Assert.All(outs.Cards, c => Assert.Equal(2, c.Suit));

        // Calling 75 into a pot of 175 gives 75 / 250 = 0.3.
        Assert.Equal(0.3, Engine.CalculatePotOdds(175, 75).PotOdds, 9);
        // 0.4 × 10 − 0.6 × 5 = 1.
        Assert.Equal(1.0, Engine.CalculateEV(0.4, 10, 5), 9);
        Assert.Equal(5.95, Engine.CalculateBetEV(0.46, 10, 7.5, 0.4), 9);
    }

    [Fact]
    public void ErrorsComeBackAsFrenchMessages()
    {
        void Fails(string word, string board, params string[] players)
        {
            var ex = Assert.Throws<PokerEngineException>(() => Equity(board, 1000, 1, players));
            Assert.NotEqual(0, ex.Code);
            Assert.Contains(word, ex.Message);
        }
        Fails("Carte invalide", "", "AhXx", "KK");
        Fails("Carte en double", "", "AhKd", "AhQs");
        Fails("Carte en double", "Ah 7d 2c", "AhKd", "QQ");
        Fails("Range invalide", "", "AhKd", "ZZ+");
        // Three queens on the board leave only one queen, so QQ has no combo.
        Fails("aucune main compatible", "Qh Qd Qc", "AhKd", "QQ");
        Fails("Board invalide", "Ah 7d", "KK", "QQ");
        // Both a single player and eleven players are refused.
        Fails("joueurs", "", "AA");
        Fails("joueurs", "", Enumerable.Repeat("random", 11).ToArray());
    }
}
