namespace Prilarex.Data.Services;

/// <summary>
/// An amount of money by GST head: taxable value, IGST, CGST, SGST and cess.
/// </summary>
public readonly record struct Gstr1Amounts(decimal Taxable, decimal Igst, decimal Cgst, decimal Sgst, decimal Cess)
{
    /// <summary>The tax of the four heads.</summary>
    public decimal Tax => Igst + Cgst + Sgst + Cess;
    /// <summary>
    /// Every head must be zero; a taxable value of zero with any tax amount does not count as zero.
    /// </summary>
    public bool IsZero => Taxable == 0 && Igst == 0 && Cgst == 0 && Sgst == 0 && Cess == 0;

    /// <summary>Signed, componentwise sum.</summary>
    public static Gstr1Amounts operator +(Gstr1Amounts a, Gstr1Amounts b) => new(
        a.Taxable + b.Taxable, a.Igst + b.Igst, a.Cgst + b.Cgst, a.Sgst + b.Sgst, a.Cess + b.Cess);

    /// <summary>Every head negated.</summary>
    public static Gstr1Amounts operator -(Gstr1Amounts a) => new(-a.Taxable, -a.Igst, -a.Cgst, -a.Sgst, -a.Cess);

    /// <summary><c>a + (-b)</c>.</summary>
    public static Gstr1Amounts operator -(Gstr1Amounts a, Gstr1Amounts b) => a + -b;

    /// <summary>A document line's amounts.</summary>
    public static Gstr1Amounts Of(DocumentLine l) => new(l.Taxable, l.Igst, l.Cgst, l.Sgst, l.Cess);

    /// <summary>A whole document's amounts.</summary>
    public static Gstr1Amounts Of(Document d) => new(d.Taxable, d.Igst, d.Cgst, d.Sgst, d.Cess);

    /// <summary>Sums a set of amounts.</summary>
    public static Gstr1Amounts Sum(IEnumerable<Gstr1Amounts> all) => all.Aggregate(default(Gstr1Amounts), (a, b) => a + b);
}
