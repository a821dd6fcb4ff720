/*
 * Pins the account rules that need no database. These are the email and password checks, the
 * mapping from plan codes to tiers, names and prices, and the league rules for ISO weeks, exercise
 * and live points, grades and pseudonyms.
 */
using MelnoVel.Account;
using MelnoVel.Core.Academy;
using Xunit;

namespace MelnoVel.Tests;

public class AccountRulesTests
{
    [Fact]
    public void EmailAndPasswordRules()
    {
        Assert.True(AccountRules.IsEmail("eleve@exemple.fr"));
        // A host without a dot and an address wrapped in a display name are both refused.
        Assert.False(AccountRules.IsEmail("eleve@localhost"));
        Assert.False(AccountRules.IsEmail("Nom <eleve@exemple.fr>"));
        // CheckPassword returns null when it accepts and a message otherwise: ten letters with a
        // symbol pass, ten letters alone fail, and six characters with a digit fail.
        Assert.Null(AccountRules.CheckPassword("abcdefghi!"));
        Assert.NotNull(AccountRules.CheckPassword("abcdefghij"));
        Assert.NotNull(AccountRules.CheckPassword("court1"));
    }

    // Métier 3 : formules connues, anciennes formules sans niveau, formules inconnues ramenées à Free.
    [Fact]
    public void PlansMapToTiersNamesAndPrices()
    {
        // The bare code "yearly" maps to Starter, while unknown codes and null fall back to Free.
        Assert.Equal([Tier.Elite, Tier.Pro, Tier.Starter, Tier.Free, Tier.Free, Tier.Free],
            new[] { "elite_monthly", "pro_yearly", "yearly", "free", "gold_yearly", null }.Select(p => Plans.TierOf(p!)));
        // The bare code "monthly" counts as paid; unknown codes and null do not.
        Assert.Equal([true, true, false, false, false], new[] { "starter_monthly", "monthly", "free", "gold_yearly", null }.Select(p => Plans.IsPaid(p!)));
        Assert.Equal(("Pro annuel", "Starter mensuel", "Starter annuel", "Free"),
            (Plans.Name("pro_yearly"), Plans.Name("starter_monthly"), Plans.Name("yearly"), Plans.Name("inconnu_monthly")));
        // Prices are formatted the French way, with a decimal comma and a trailing euro sign.
        Assert.Equal(("199,90 €", "9,99 €"), (Tiers.Price(Plans.PriceOf("pro_yearly")), Tiers.Price(Plans.PriceOf("starter_monthly"))));
        // Parse matches only the lower-case code, so "Elite" and an empty string both give Free.
        Assert.Equal((Tier.Elite, Tier.Free, Tier.Free), (Tiers.Parse("elite"), Tiers.Parse("Elite"), Tiers.Parse("")));
    }

    // Métiers 23 et 24 : la semaine de ligue tourne le lundi 0 h UTC (année ISO), points plafonnés, grades du logiciel.
    [Fact]
    public void LeagueWeeksPointsAndGrades()
    {
        var sunday = LeagueRules.WeekOf(new DateTimeOffset(2024, 12, 29, 23, 59, 0, TimeSpan.Zero));
        var monday = LeagueRules.WeekOf(new DateTimeOffset(2024, 12, 30, 0, 30, 0, TimeSpan.Zero));
        Assert.Equal(("2024-W52", "2025-W01"), (sunday.Week, monday.Week));
        Assert.Equal((new DateTimeOffset(2024, 12, 30, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2025, 1, 6, 0, 0, 0, TimeSpan.Zero)), (monday.Start, monday.End));
        // 01:00 at UTC+2 is 23:00 UTC on Sunday, so the offset is converted before the week is
        // chosen.
        Assert.Equal(sunday, LeagueRules.WeekOf(new DateTimeOffset(2024, 12, 30, 1, 0, 0, TimeSpan.FromHours(2))));
        // Sunday 3 January 2027 still belongs to ISO week 53 of 2026.
        Assert.Equal("2026-W53", LeagueRules.WeekOf(new DateTimeOffset(2027, 1, 3, 12, 0, 0, TimeSpan.Zero)).Week);

        // LeagueSync passe le nom du verdict enregistré.
        Assert.Equal([10, 20, 14, 4, 0], new[] { (Verdict.Correct, 1), (Verdict.Correct, 9), (Verdict.Acceptable, 5), (Verdict.MinorError, 3), (Verdict.MajorError, 5) }
            .Select(v => LeagueRules.ExercisePoints(v.Item1.ToString(), v.Item2)));
        // Grades are the SelfLevel names in declaration order, and each has a display name.
        Assert.Equal(Enum.GetNames<SelfLevel>(), LeagueRules.Grades);
        Assert.DoesNotContain("—", LeagueRules.Grades.Select(LeagueRules.GradeName));
        // Live points depend on finish and field size: 1st of 6 earns 120, 5th earns 30 and 6th
        // earns 20; a position beyond the field size still gets 20.
        Assert.Equal((120, 30, 20, 20), (LiveRules.Points(1, 6), LiveRules.Points(5, 6), LiveRules.Points(6, 6), LiveRules.Points(7, 6)));
        // A pseudonym may not start with a space and needs more than two characters.
        Assert.Equal((true, false, false), (LeagueRules.ValidPseudonym("Léa_77"), LeagueRules.ValidPseudonym(" Léa"), LeagueRules.ValidPseudonym("Lé")));
    }
}
