using System;
using System.Collections.Generic;
using System.Linq;
using Prilarex.Data;
namespace Prilarex.Presentation;

/// <summary>
/// Settings, by where they live.
/// <para><see cref="Index"/> is the lettered list of pages. <see cref="Pages"/> is every
/// page, lettered or not, each with the settings it groups. The list is a filter over
/// <see cref="Pages"/>, so it cannot name a page that isn't also defined there.</para>
/// </summary>
public static class ControlRoom
{
  /// <summary>
  /// Pages that code opens by id rather than by letter; these strings must match the ids given in
  /// Pages, or Page returns null.
  /// </summary>
  public const string SearchPage = "search";
  public const string TermsPage = "terms";
  public const string BankPage = "bank";
  public const string PowersPage = "powers";

  /// <summary>Every page, in the order the printed list gives them.</summary>
  public static readonly IReadOnlyList<SetupPage> Pages = new[]
  {
    new SetupPage(SearchPage, 'A', "Search all settings", Array.Empty<SetupRow>(),
      Note: "Type a word: every setting whose name or help has it."),
    new SetupPage("calculation", 'B', "Calculation", new SetupRow[] {new("RoundOffStep",""),new("EnableLoyalty",""),new("LoyaltyRupeesPerPoint",""),new("LoyaltyPointValue",""),new("LoyaltyExpiryMonths","")}),
    new SetupPage("general", 'C', "General & accounts", new SetupRow[] {
    new("CashierModifyLimit",""),new("CashierMaxDiscountPercent",""),new("CashierCanOverridePrice",""),new("CashierCanReturn",""),new("CashierReturnDays",""),new("CashierBalances",""),new("EnableDelivery",""),new("BackupFolder",""),new("BackupKeep",""),new("ShowHindi","")},
      Note:   "The shop's name, address and GST registration are in Masters › Shop details & GST (J here)."),
    new SetupPage("inventory", 'D', "Inventory & billing", new SetupRow[] {
    new("AllowNegativeStock",""),new("AskDate",""),new("AskParty",""),new("DefaultQty",""),new("AskFreeQty",""),new("MergeSameItem",""),new("ConfirmSave",""),new("EnableSchemes",""),new("PurchaseTwoDiscounts",""),
      new("PrintFormat",""),new("PrintB2bOnA4",""),new("PrintRsForRupee",""),new("PrintAfterSave",""),new("OpenDrawerOnCash",""),new("ReceiptFooter",""),new("ScalePort","")},
      Note: "The terms printed on every bill are in Masters › Invoice Terms & Conditions."),
    new SetupPage("batch", 'E', "Batch & expiry", new SetupRow[] {new("EnableBatches",""),new("EnableExpiry","")}),
    new SetupPage("gst", 'J', "GST setup", Array.Empty<SetupRow>(), Opens:"shop"),
    new SetupPage("history", 'O', "Changes history", Array.Empty<SetupRow>(), Opens: "report:audit"),

    new SetupPage(TermsPage, null, "INVOICE TERMS & CONDITIONS", new SetupRow[] {new("PrintFormat", ""),
      new("BillTerms1", "Bill terms, line 1", "Printed on every bill, numbered, above E.&O.E. Blank = left out."),
      new("BillTerms2", "Bill terms, line 2", ""), new("BillTerms3", "Bill terms, line 3", ""),
      new("BillTerms4", "Bill terms, line 4", ""), new("ReceiptFooter", "")},
      Note: "Printed on every bill, from the next bill on."),

    new SetupPage(BankPage, null, "BANK DETAILS", new SetupRow[] {
      new("UpiId", ""), new("BankName", ""), new("BankAddress1", ""), new("BankAddress2", ""),
      new("BankAccountNo", ""), new("BankIfsc", ""), new("BankSwift", "")},
      Note: "The shop's own account, for customers paying by UPI or bank transfer."),

    new SetupPage(PowersPage, null, "OPERATOR POWERS", new SetupRow[] {
      new("CashierModifyLimit",""),new("CashierMaxDiscountPercent",""),new("CashierCanOverridePrice",""),new("CashierCanReturn",""),new("CashierReturnDays",""),new("CashierBalances","")},
      Note: "What a cashier may do without a manager's PIN, and the balances a cashier sees while billing. A manager and the owner may do all of it and see every balance. Each person's role is set in Masters › Users & PINs."),
  };
  /// <summary>
  /// Built once from Pages when the class is first used: unlettered pages drop out and the rest
  /// sort by letter, so a page added to Pages later in the list still lands in letter order.
  /// </summary>
  public static IReadOnlyList<SetupPage>
    Index { get; } = Pages.Where(p => p.Letter != null).OrderBy(p => p.Letter).ToList();

  /// <summary>The page with this id.</summary>
  public static SetupPage Page(string id) => Pages.FirstOrDefault(p => p.Id == id);

  /// <summary>The lettered page under this letter, in either case.</summary>
  public static SetupPage ByLetter(char c) => Index.FirstOrDefault(p => p.Letter == char.ToUpperInvariant(c));

  /// <summary>Whether this build has a setting of this name.</summary>
  public static bool Has(string key) => typeof(StorePolicy).GetProperty(key) != null || typeof(BillingProfile).GetProperty(key) != null;

  // A page's rows, in the order the page lists them: its own words where it gives them,
  // otherwise the catalogue's. Keys this build doesn't have are left out.
  public static IEnumerable<(string Key, string Label, string Hint)> Rows(SetupPage page)
  {
    // A key can appear on more than one page (the cashier rows sit under both C and the powers
    // page), so each page keeps its own copy of the row list.
    foreach (var r in page.Rows)
    {
      // Has checks property names on StorePolicy and BillingProfile by reflection, so renaming a
      // property silently drops its row from every page.
      if (!Has(r.Key)) continue;
      // An empty label means the row borrows label and help from the catalogue; a non-empty one is
      // used as is, even with empty help.
      if (r.Label != "") { yield return (r.Key, r.Label, r.Help); continue; }
      // Only the first catalogue entry with this key is used; if none matches, the row yields
      // nothing rather than a bare key.
      foreach (var c in SettingsViewModel.Catalogue) if (c.Key == r.Key) { yield return c; break; }
    }
  }
}
