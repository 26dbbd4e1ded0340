namespace Prilarex.Core;

/// <summary>
/// The desk's arithmetic: a bill's lines in, every line's value, discounts, taxable value and
/// tax heads out, with the bill's sums and round-off. Pure, so a preview, a posting and a
/// purchase screen all get the same figures from the same input.
/// </summary>
public static class BillCalculator
{
    /// <summary>
    /// Works a whole bill. Each line goes gross, less its scheme and line discounts, less its
    /// share of the bill discount; tax is then taken out of (inclusive) or put on top of
    /// (exclusive) what is left.
    /// </summary>
    /// <exception cref="BillingException">A figure the desk cannot bill: a negative quantity, rate,
    /// discount or tax rate, a percent over 100, or a discount larger than what it comes off.</exception>
    public static BillResult Compute(BillInput input)
    {
        var count = input.Lines.Count;
        var gross = new decimal[count];
        var free = new decimal[count];
        var scheme = new decimal[count];
        var item = new decimal[count];
        var net = new decimal[count];
        for (var i = 0; i < count; i++)
        {
            var l = input.Lines[i];
            var what = $"Line {i + 1}";
            if (l.Qty < 0m) throw new BillingException($"{what}: the quantity cannot be less than zero.");
            if (l.UnitPrice < 0m) throw new BillingException($"{what}: the rate cannot be less than zero.");
            if (l.ItemDiscountPercent < 0m || l.ItemDiscountAmount < 0m || l.SecondDiscountPercent < 0m)
                throw new BillingException($"{what}: a discount cannot be less than zero.");
            if (l.ItemDiscountPercent > 100m || l.SecondDiscountPercent > 100m)
                throw new BillingException($"{what}: a discount cannot be more than 100%.");
            if (l.TaxRatePercent < 0m || l.TaxRatePercent > 100m)
                throw new BillingException($"{what}: GST % must be from 0 to 100.");
            if (l.CessRatePercent < 0m) throw new BillingException($"{what}: cess % cannot be less than zero.");

            gross[i] = Rounding.Money(l.Qty * l.UnitPrice);
            // The free units sit inside the quantity, so their worth comes off as the scheme
            // discount and the stored line keeps the units that left the shelf.
            free[i] = l.Scheme?.FreeUnitsFor(l.Qty) ?? 0m;
            scheme[i] = Rounding.Money(free[i] * l.UnitPrice);
            // The percent is of the gross value, and a flat amount given beside it is added, the
            // way a stored line's discount reads back into those two numbers.
            var first = Rounding.Money(gross[i] * l.ItemDiscountPercent / 100m) + l.ItemDiscountAmount;
            // The second discount is compounded: it is taken from what the first one left.
            var second = Rounding.Money((gross[i] - first) * l.SecondDiscountPercent / 100m);
            item[i] = first + second;
            net[i] = gross[i] - scheme[i] - item[i];
            if (net[i] < 0m) throw new BillingException($"{what}: the discount is more than the item's value.");
        }

        var billDiscount = SpreadBillDiscount(input, net);

        var lines = new List<BillLineResult>(count);
        for (var i = 0; i < count; i++)
        {
            var l = input.Lines[i];
            var after = net[i] - billDiscount[i];
            var (taxable, cgst, sgst, igst, cess) = Tax(input, l, after);
            lines.Add(new BillLineResult
            {
                Gross = gross[i], FreeQty = free[i], SchemeDiscount = scheme[i], ItemDiscount = item[i],
                BillDiscount = billDiscount[i], Taxable = taxable,
                Cgst = cgst, Sgst = sgst, Igst = igst, Cess = cess,
                LineTotal = taxable + cgst + sgst + igst + cess,
            });
        }

        var subTotal = lines.Sum(x => x.LineTotal);
        var roundOff = Rounding.RoundOff(subTotal, input.RoundOffStep);
        return new BillResult
        {
            Lines = lines,
            Gross = lines.Sum(x => x.Gross),
            SchemeDiscount = lines.Sum(x => x.SchemeDiscount),
            ItemDiscount = lines.Sum(x => x.ItemDiscount),
            BillDiscount = lines.Sum(x => x.BillDiscount),
            Taxable = lines.Sum(x => x.Taxable),
            Cgst = lines.Sum(x => x.Cgst),
            Sgst = lines.Sum(x => x.Sgst),
            Igst = lines.Sum(x => x.Igst),
            Cess = lines.Sum(x => x.Cess),
            SubTotal = subTotal,
            RoundOff = roundOff,
            Total = subTotal + roundOff,
        };
    }

    /// <summary>
    /// The bill discount, as each line's share. It is taken after the scheme and line discounts,
    /// and only the lines that may take it carry it, in proportion to what they are still worth.
    /// </summary>
    private static decimal[] SpreadBillDiscount(BillInput input, decimal[] net)
    {
        if (input.BillDiscountPercent < 0m || input.BillDiscountAmount < 0m)
            throw new BillingException("The bill discount cannot be less than zero.");
        if (input.BillDiscountPercent > 100m)
            throw new BillingException("The bill discount cannot be more than 100%.");
        // Free goods and samples are weighted at zero, so Allocate never puts a paisa on them.
        var basis = net.Select((n, i) => input.Lines[i].BillDiscountEligible ? n : 0m).ToList();
        var eligible = basis.Sum();
        var total = Rounding.Money(eligible * input.BillDiscountPercent / 100m) + input.BillDiscountAmount;
        if (total == 0m) return new decimal[net.Length];
        if (total > eligible)
            throw new BillingException(
                $"The bill discount ₹{Inv.Inr(total)} is more than the items it can come off (₹{Inv.Inr(eligible)}).");
        return Rounding.Allocate(total, basis);
    }

    /// <summary>
    /// A line's taxable value and tax heads from what it is worth after every discount. Under an
    /// inclusive price that worth is the line total and the tax comes out of it; otherwise it is
    /// the taxable value and the tax goes on top. A shop that charges no GST bills it as it is.
    /// </summary>
    private static (decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess) Tax(
        BillInput input, BillLineInput l, decimal after)
    {
        if (input.Regime != TaxRegime.Regular) return (after, 0m, 0m, 0m, 0m);
        var inclusive = input.PriceMode == PriceMode.TaxInclusive;
        // Each head is rounded from the unrounded taxable value; an inclusive line then takes its
        // taxable value as what is left after those heads, so its total stays the price charged.
        var exact = inclusive ? after * 100m / (100m + l.TaxRatePercent + l.CessRatePercent) : after;
        decimal cgst = 0m, sgst = 0m, igst = 0m;
        if (input.Supply == SupplyType.InterState)
            igst = Rounding.Money(exact * l.TaxRatePercent / 100m);
        else if (input.Split == GstSplit.TaxThenHalves)
        {
            // The tax is rounded once, then CGST takes the half rounded up to the paisa and SGST
            // the rest, e.g. ₹10.05 as ₹5.03 and ₹5.02.
            var tax = Rounding.Money(exact * l.TaxRatePercent / 100m);
            cgst = Math.Ceiling(tax * 50m) / 100m;
            sgst = tax - cgst;
        }
        else
        {
            // Equal halves: each head is half the rate on the same value, so the two always match.
            cgst = sgst = Rounding.Money(exact * l.TaxRatePercent / 200m);
        }
        var cess = Rounding.Money(exact * l.CessRatePercent / 100m);
        var taxable = inclusive ? after - cgst - sgst - igst - cess : after;
        return (taxable, cgst, sgst, igst, cess);
    }
}
