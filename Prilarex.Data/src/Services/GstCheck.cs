/*
 * Holds the display names of GST checks as string constants, so every check is referred to by one
 * shared label, and editing a value changes that label wherever the constant is used.
 */
namespace Prilarex.Data.Services;

public static class GstCheck
{
  public const string ItemHsn = "Item HSN";
  public const string ItemRate = "Item GST %";
  public const string ItemCess = "Item cess";
  public const string PartyGstin = "Party GSTIN";
  public const string PartyState = "Party state";
  public const string B2bGstin = "B2B bill GSTIN";
  public const string PlaceOfSupply = "Inter/intra-state";
  public const string BillTotals = "Bill totals";
  public const string LineTax = "Line tax";
  public const string LineRate = "Bill line GST %";
  public const string BillNumbers = "Bill numbers";
  public const string PurchaseGstin = "Purchase GSTIN / bill no.";
  public const string SentToCa = "Changed after sent to CA";
}
