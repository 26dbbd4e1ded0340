namespace Prilarex.Data.Services.Imports;

/// <summary>Busy's item list and account list exports: the header spellings each column is read under.
/// A stock export carries quantity and value only for the items held; Busy labels a unit "MainUnit" on its
/// masters export and "Unit" on its stock report.</summary>
public static class BusySpecs
{
    /// <summary>Busy headers on an item export: Busy's own field names are listed first, so a shared
    /// spelling can't claim a name as a code.</summary>
    public static readonly ExportColumn[] ItemColumns =
        [
            // Busy's printed code column is Alias; Code stays for an export that has one
            new("code", ["alias", "itemalias", "code", "itemcode", "productcode"], "text"),
            new("name", ["itemname", "name", "item", "productname", "product", "particulars", "description"], "text", Required: true),
            // MainUnit is the masters export's spelling, Unit the stock report's
            new("unit", ["mainunit", "unit", "units", "uom", "unitname", "baseunit"], "text"),
            // clstock/clvalue are the stock report's closing columns, the opening quantity/value its alternates
            new("stock", ["clstock", "closingstock", "clqty", "closingqty", "currentstock", "stock", "stockqty", "balanceqty", "opstock", "openingstock", "opqty", "openingqty"], "number", false, true),
            new("value", ["clvalue", "closingvalue", "clamount", "stockvalue", "value", "opvalue", "openingvalue", "opamount"], "number", false, true),
            new("cost", ["costprice", "cost", "costrate"], "number"),
            new("purchase_price", ["purchprice", "purchaseprice", "purcprice", "purchaserate", "purchrate", "prate"], "number"),
            new("sale_price", ["saleprice", "salesprice", "salerate", "salesrate", "srate", "rate"], "number"),
            new("mrp", ["mrp"], "number"),
            // a manufacturer/brand only: a wholesaler's list names the maker, never the seller
            new("company", ["company", "companyname", "manufacturer", "brand", "make"], "text"),
            new("group", ["group", "itemgroup", "parentgroup", "under", "category", "itemcategory"], "text"),
            new("barcode", ["barcode", "ean", "eancode"], "text"),
            new("hsn", ["hsnsac", "hsn", "hsncode", "hsnsaccode"], "text"),
            new("gst", ["gst", "gstrate", "gstper", "gstpercent", "taxrate", "igst", "igstrate", "igstper"], "percent"),
            new("cgst", ["cgst", "cgstrate", "cgstper"], "percent"),
            new("sgst", ["sgst", "sgstrate", "sgstper", "utgst", "sgstutgst"], "percent"),
            new("tax_category", ["taxcategory", "taxcat", "taxtype", "taxclass", "gstcategory", "tax"], "text"),
            new("cess", ["cess", "cessrate", "cessper", "cesspercent"], "percent"),
            new("rack", ["rack", "rackno"], "text"),
            new("reorder", ["reorderlevel", "reorder", "reorderqty", "minlevel", "minimumlevel", "minqty", "minstock"], "number"),
        ];

    /// <summary>
    /// Busy headers on an account export; the party name is the only required column, and the
    /// closing balance is read before the opening one.
    /// </summary>
    public static readonly ExportColumn[] AccountColumns =
        [
            new("party", ["accountname", "name", "ledgername", "partyname", "account", "particulars"], "text", Required: true),
            // the closing balance first, the opening balance as its alternate
            new("balance", ["clbal", "clbalance", "closingbalance", "balance", "currentbalance", "opbal", "opbalance", "openingbalance"], "amount", false, true),
            new("debit", ["debit", "dr", "debitamount"], "number"),
            new("credit", ["credit", "cr", "creditamount"], "number"),
            new("dr_cr", ["drcr", "crdr", "dc"], "text"),
            new("mobile", ["mobile", "mobileno", "mobilenumber", "phone", "phoneno", "contactno", "whatsappno"], "text"),
            new("gstin", ["gstin", "gstno", "gstinno", "gstnumber", "gstinuin"], "text"),
            new("address", ["address", "address1", "addressline1", "city", "station"], "text"),
            new("group", ["group", "groupname", "accountgroup", "parentgroup", "under"], "text"),
            new("state", ["state", "statename"], "text"),
            new("limit", ["creditlimit", "limit"], "number"),
        ];

    /// <summary>
    /// The item list's key and label; the columns are the ones above, so a header added there is
    /// read here without other changes.
    /// </summary>
    public static readonly ItemListSpec Items = new("busy_items", "item list", ItemColumns);
    /// <summary>
    /// The account list is read as a party list; the false is passed as the spec's last argument as
    /// it stands.
    /// </summary>
    public static readonly PartyListSpec Accounts = new("busy_accounts", "account list", AccountColumns, false);

    /// <summary>
    /// One stage holding both lists: either spreadsheet may be chosen, and each is read under the
    /// spec whose headers it carries.
    /// </summary>
    public static readonly IReadOnlyList<IReadOnlyList<ExportSpec>> Stages =
        [[Items, Accounts]];
}

/// <summary>Reads a Busy export: the item list or the account list, whichever spreadsheet was exported.</summary>
public sealed class BusyExcelReader : ExcelExportReader
{
    protected override string Software => "Busy";
    /// <summary>
    /// The reader's stages come from BusySpecs, so the header spellings live in one place.
    /// </summary>
    protected override IReadOnlyList<IReadOnlyList<ExportSpec>> Stages => BusySpecs.Stages;
    /// <summary>
    /// Tells the user which Busy list to export when the chosen file matches neither spec.
    /// </summary>
    protected override string WhatToExport => "In Busy, open the list of items or of accounts (Masters › List of Masters), export it to Excel, and choose that file.";
    /// <summary>
    /// Shown when today's figures are wanted: only the closing columns (Cl. Stock, Cl. Bal.) give
    /// them, since the opening quantity, value and balance are read only as alternates.
    /// </summary>
    protected override string TodaysFigures => "For today's figures, export Busy's item list with its closing stock (Cl. Stock) and its account list with its closing balance (Cl. Bal.) to Excel, and choose those files.";
}
