/*
 * These tests call the static costing, rounding, licence and licence-key rules directly, with no
 * database or services. Each test checks hand-worked numbers, so a change to rounding places or
 * order shows up as a changed expected value.
 */
using System.Security.Cryptography;
using Prilarex.Core;

namespace Prilarex.Tests;

/// <summary>The costing, rounding and licence rules that the sale and purchase jobs rest on.</summary>
public class CoreRulesTests
{
    [Fact]
    public void Issue_prices_at_the_average_and_an_exact_emptying_takes_the_whole_value()
    {
        var pos = new StockPosition(3m, 100m);          // average 33.3333
        // With stock on hand the 50 fallback is not used: the cost of 1 at 33.3333 rounds to
        // 33.33, and 100 − 33.33 = 66.67 stays with the 2 units left.
        var part = Costing.Issue(pos, 1m, 50m, allowNegative: false);
        Assert.Equal(33.3333m, part.UnitCost);
        Assert.Equal(33.33m, part.CostAmount);
        Assert.Equal(new StockPosition(2m, 66.67m), part.After);

        // Issuing all 3 takes the whole 100 rather than 3 × 33.3333 = 99.9999, so no leftover
        // value is stranded at zero quantity.
        var all = Costing.Issue(pos, 3m, 50m, allowNegative: false);
        Assert.Equal(100m, all.CostAmount);
        Assert.Equal(new StockPosition(0m, 0m), all.After);
    }

    [Fact]
    public void Issue_from_nothing_uses_the_fallback_or_refuses_negative_stock()
    {
        var empty = new StockPosition(0m, 0m);
        Assert.Null(empty.Average);
        // An empty position has no average, and with negatives disallowed the issue throws.
        Assert.Throws<NegativeStockException>(() => Costing.Issue(empty, 1m, 10m, allowNegative: false));

        // The fallback 10.123456 becomes a unit cost of 10.1235, and 2 × 10.1235 = 20.247 rounds
        // to 20.25, which is taken from zero.
        var neg = Costing.Issue(empty, 2m, 10.123456m, allowNegative: true);
        Assert.Equal(10.1235m, neg.UnitCost);
        Assert.Equal(new StockPosition(-2m, -20.25m), neg.After);
    }

    [Fact]
    public void Receipt_into_negative_stock_keeps_the_variance_out_of_stock_value()
    {
        // 5 short at an average of 10; 8 arrive at 12 each: the 5 that cover the deficit differ by 2 each.
        var r = Costing.Receive(new StockPosition(-5m, -50m), 8m, 96m);
        // The deficit of 5 at 10 is worth 50; those 5 cost 60 at 12 each, giving a variance of 10,
        // and the other 3 at 12 give 36.
        Assert.Equal(10m, r.Variance);
        Assert.Equal(new StockPosition(3m, 36m), r.After);

        // A receipt that squares the deficit exactly leaves no value behind.
        var sq = Costing.Receive(new StockPosition(-5m, -50m), 5m, 61m);
        Assert.Equal(new StockPosition(0m, 0m), sq.After);
        Assert.Equal(11m, sq.Variance);

        // A receipt into positive stock yields no variance.
        Assert.Equal(0m, Costing.Receive(new StockPosition(2m, 20m), 1m, 15m).Variance);
    }

    [Fact]
    public void Removing_at_cost_turns_what_an_emptied_or_overdrawn_position_holds_into_variance()
    {
        // Removing both units at 18 empties a position worth 20, so the 2 that is left becomes
        // variance.
        var emptied = Costing.RemoveAtCost(new StockPosition(2m, 20m), 2m, 18m);
        Assert.Equal(new StockPosition(0m, 0m), emptied.After);
        Assert.Equal(2m, emptied.Variance);

        // Value is not taken below zero: 20 − 25 leaves (2, 0), and the −5 goes to variance.
        var overdrawn = Costing.RemoveAtCost(new StockPosition(3m, 20m), 1m, 25m);
        Assert.Equal(new StockPosition(2m, 0m), overdrawn.After);
        Assert.Equal(-5m, overdrawn.Variance);
    }

    [Fact]
    public void Rounding_goes_away_from_zero_and_allocations_add_up()
    {
        // Money rounds to two places, and halves round away from zero for both signs.
        Assert.Equal(2.35m, Rounding.Money(2.345m));
        Assert.Equal(-2.35m, Rounding.Money(-2.345m));
        // Rounding 99.88 to the nearest 1 adds 0.12; a step of 0 gives no round-off.
        Assert.Equal(0.12m, Rounding.RoundOff(99.88m, 1m));
        Assert.Equal(0m, Rounding.RoundOff(99.88m, 0m));

        // 10 split three ways is 3.333…, so the extra cent goes to the first part and the parts
        // still sum to 10.
        var parts = Rounding.Allocate(10m, [1m, 1m, 1m]);
        Assert.Equal(10m, parts.Sum());
        Assert.Equal([3.34m, 3.33m, 3.33m], parts);
    }

    [Fact]
    public void Licence_read_refuses_an_untrusted_signer_and_a_changed_body()
    {
        // A freshly made P-256 key that is not on the list Read trusts by default.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var body = new LicenceBody(1, "", Guid.NewGuid(), "SHOP1", Guid.NewGuid(), "M1",
            new DateTime(2026, 1, 1), new DateTime(2027, 1, 1));
        var lic = Licence.Sign(body, key);

        // No trusted key signed it, so this build refuses it.
        Assert.Null(Licence.Read(lic));

        // Against the key that did sign it, one changed byte of the body breaks the signature.
        var own = new[] { Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) };
        Assert.NotNull(Licence.Read(lic, own));
        var dot = lic.IndexOf('.');
        // Changing the first character alters the part before the dot, so the signature no longer
        // matches.
        var changed = (lic[0] == 'A' ? 'B' : 'A') + lic[1..];
        Assert.Null(Licence.Read(changed, own));
        // Cutting the string at the dot drops the signature, and Read returns null.
        Assert.Null(Licence.Read(lic[..dot], own));
    }

    [Fact]
    public void Licence_key_reads_back_in_its_printed_form_and_catches_a_typo()
    {
        // Normalise turns the printed key into its body, Format prints it back unchanged, and
        // Prefix gives the first five characters of the body.
        var printed = LicenceKey.New();
        var body = LicenceKey.Normalise(printed);
        Assert.NotNull(body);
        Assert.Equal(printed, LicenceKey.Format(body!));
        Assert.Equal(body![..5], LicenceKey.Prefix(printed));

        // Changing the fourth character of the body makes Normalise return null, so a single typo
        // is caught.
        var typo = body[..3] + (body[3] == 'A' ? 'B' : 'A') + body[4..];
        Assert.Null(LicenceKey.Normalise(typo));
    }
}
