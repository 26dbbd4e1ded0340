namespace Prilarex.Data.Services.Purchases;

/// <summary>
/// An invoice read from an import file, with its party, its lines and its totals.
/// <para>
/// Kept as a record and with value equality, so two readings of the same file can be
/// checked equal.
/// </para>
/// </summary>
public sealed record MargInvoice
{
    /// <summary>The name of the file the bill came in, as shown in lists and messages.</summary>
    public required string FileName
    {
        get;
        // Init-only, like every stored member here. Values are fixed once the object is built, and
        // a with-expression gives a changed copy.
        init;
    }

    /// <summary>The bill's reference number.</summary>
    public required string BillNo
    {
        get;
        init;
    }

    /// <summary>
    /// Which sort of document this is: <c>'P'</c> for a purchase bill, <c>'S'</c> for a sales bill.
    /// </summary>
    public char BillType
    {
        // Left unset, this is the default char, which matches neither 'P' nor 'S', so
        // SupplierName, SupplierPhone and SupplierGstin all come back empty.
        get;
        init;
    }

    /// <summary>Who sent the bill.</summary>
    public string Sender
    {
        // Unset strings default to empty rather than null. Readers can then compare or show them
        // without null checks, and a missing value compares equal to an explicit empty one.
        get;
        init;
    } = "";

    /// <summary>Whether the rates on its lines carry the GST.</summary>
    public bool RatesIncludeGst
    {
        // Defaults to true, so a file that says nothing about GST has its line rates read as
        // GST-inclusive.
        get;
        init;
    } = true;

    /// <summary>The invoice date as given.</summary>
    public required DateOnly BillDate
    {
        get;
        init;
    }

    /// <summary>The sender's state code, if the file gave one.</summary>
    public string StateCode
    {
        get;
        init;
    } = "";

    /// <summary>The sender's state name, if the file gave one.</summary>
    public string StateName
    {
        get;
        init;
    } = "";

    /// <summary>The party's code.</summary>
    public string PartyCode
    {
        get;
        init;
    } = "";

    /// <summary>
    /// On a purchase bill this is what SupplierName returns. On a sales bill SupplierName returns
    /// Sender instead.
    /// </summary>
    public string PartyName
    {
        get;
        init;
    } = "";

    /// <summary>
    /// Surfaced as SupplierPhone only on a purchase bill. A sales bill gives no supplier phone,
    /// even though SupplierName still returns Sender there.
    /// </summary>
    public string PartyPhone
    {
        get;
        init;
    } = "";

    /// <summary>
    /// Surfaced as SupplierGstin only on a purchase bill, by the same rule as PartyPhone.
    /// </summary>
    public string PartyGstin
    {
        get;
        init;
    } = "";

    /// <summary>
    /// The supplier the bill names: the party on a purchase bill, the sender on a sales bill,
    /// and empty for any other sort.
    /// </summary>
    public string SupplierName => BillType switch
    {
        'P' => PartyName,
        'S' => Sender,
        _ => "",
    };

    /// <summary>The party's phone number on a purchase bill; empty otherwise.</summary>
    public string SupplierPhone => BillType == 'P' ? PartyPhone : "";

    /// <summary>The party's GSTIN on a purchase bill; see <see cref="SupplierPhone"/>.</summary>
    public string SupplierGstin => BillType == 'P' ? PartyGstin : "";

    /// <summary>The invoice's lines as given, in the order the file gives them.</summary>
    public required IReadOnlyList<MargInvoiceLine> Lines
    {
        // ItemsTotal re-sums this list on every read, so an empty list gives zero and a large list
        // is walked each time.
        get;
        init;
    }

    /// <summary>The total of the lines at their given MRPs.</summary>
    public decimal MrpValue
    {
        get;
        init;
    }

    /// <summary>The invoice's taxable value.</summary>
    public decimal Taxable
    {
        get;
        init;
    }

    public decimal Gst
    {
        get;
        init;
    }

    /// <summary>The invoice's own total of its net amounts before round off.</summary>
    public decimal NetBeforeRoundOff
    {
        get;
        init;
    }

    /// <summary>What the invoice is for in total.</summary>
    public decimal Net
    {
        get;
        init;
    }

    /// <summary>The part of <see cref="Net"/> that is not charged on this bill.</summary>
    public decimal NotCharged
    {
        get;
        init;
    }

    /// <summary>The part of <see cref="Net"/> that the bill does not account for.</summary>
    public decimal UnknownFigure
    {
        get;
        init;
    }

    /// <summary>Which of the lines the not-charged amount was entered on.</summary>
    public IReadOnlyList<int> NotChargedLines
    {
        get;
        init;
    } = [];

    public decimal Unexplained
    {
        get;
        init;
    }

    public bool HalvesFromPriceWithGst
    {
        get;
        init;
    }

    /// <summary>
    /// Free-text lines the XML carried outside of any item line or balance figure — surfaced, never interpreted.
    /// </summary>
    public IReadOnlyList<string> Notes
    {
        get;
        init;
    } = [];

    /// <summary>Human-readable discrepancies found matching the file against current profiles.</summary>
    public IReadOnlyList<string> Differences
    {
        get;
        init;
    } = [];

    /// <summary>Sum of line amounts as taken from the file.</summary>
    public decimal ItemsTotal => Lines.Sum(l => l.Amount);
}
