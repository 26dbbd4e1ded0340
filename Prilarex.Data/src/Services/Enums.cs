/*
 * Declares the small enumerations the data services share for stock, ledger, GST, import, licence
 * and report choices. Each member's number is written out, so moving a line does not change any
 * value, and the zero member is what a default value of that type holds.
 */
namespace Prilarex.Data.Services;

/// <summary>
/// An unset AdjustmentReason reads as Damaged, because Damaged is zero.
/// </summary>
public enum AdjustmentReason
{
  Damaged = 0,
  Expired = 1,
  Shortage = 2,
  Surplus = 3,
  Count = 4,
  Theft = 5,
  Consumed = 6,
}

public enum BalanceOf
{
  CashAndBank = 0,
  Party = 1,
}

public enum BillEvent
{
  Created = 0,
  Modified = 1,
  Printed = 2,
}

public enum ChallanState
{
  Open = 0,
  Billed = 1,
  Cancelled = 2,
}

public enum ColKind
{
  Text = 0,
  Money = 1,
  Qty = 2,
  Date = 3,
  Int = 4,
  Percent = 5,
  DrCr = 6,
}

/// <summary>
/// Any is zero, so an unset DealingSide reads as Any.
/// </summary>
public enum DealingSide
{
  Any = 0,
  In = 1,
  Out = 2,
}

public enum GrossProfitView
{
  Bills = 0,
  Items = 1,
  BillLines = 2,
  ItemBills = 3,
}

public enum GstBuyers
{
  All = 0,
  B2b = 1,
  B2c = 2,
}

public enum GstFiling
{
  Monthly = 0,
  Quarterly = 1,
}

public enum GstRateFilter
{
  All = 0,
  NoHsn = 1,
  RateNotOnList = 2,
  DiffersFromGroup = 3,
}

public enum GstScheduleStatus
{
  Pending = 0,
  Applied = 1,
  Cancelled = 2,
}

public enum GstSide
{
  Sales = 0,
  Purchases = 1,
}

public enum Gstr2bDocKind
{
  Invoice = 0,
  CreditNote = 1,
  DebitNote = 2,
}

public enum Gstr2bResult
{
  Matched = 0,
  InTwoBOnly = 1,
  InPrilarexOnly = 2,
  Mismatch = 3,
  NotItc = 4,
}

/// <summary>
/// DiscoveredSource carries one of these as its Kind, and Items is the zero value.
/// </summary>
public enum ImportKind
{
  Items = 0,
  Customers = 1,
  Suppliers = 2,
  BankStatement = 3,
}

public enum LedgerGroup
{
  Customer = 0,
  Supplier = 1,
  Cash = 2,
  Bank = 3,
  Account = 4,
}

public enum LedgerView
{
  Ledger = 0,
  Monthly = 1,
  Daily = 2,
  Summary = 3,
}

public enum LedgerVoucherType
{
  Receipt = 0,
  Payment = 1,
  Journal = 2,
}

/// <summary>
/// An unset LicenceState reads as Practice, the zero member.
/// </summary>
public enum LicenceState
{
  Practice = 0,
  NoShop = 1,
  NotLinked = 2,
  Pending = 3,
  Licensed = 4,
  Moved = 5,
  Refused = 6,
}

public enum MatchKey
{
  Code = 0,
  Barcode = 1,
  SupplierCode = 2,
  Name = 3,
}

public enum StatementKind
{
  BalanceSheet = 0,
  ProfitAndLoss = 1,
  TrialBalance = 2,
  Group = 3,
  Opening = 4,
}

/// <summary>
/// Header and Memo come after Blank at 6 and 7, so the earlier members keep their numbers.
/// </summary>
public enum StatementLine
{
  Group = 0,
  Ledger = 1,
  Profit = 2,
  Difference = 3,
  Total = 4,
  Blank = 5,
  // The report screen also knows a heading line and a memo line (its amount shown even at zero
  // in one column).
  Header = 6,
  Memo = 7,
}

public enum StockBy
{
  Item = 0,
  Group = 1,
  Company = 2,
}

public enum StockRate
{
  Cost = 0,
  Purchase = 1,
  Sale = 2,
  Mrp = 3,
}

public enum Symbology
{
  Ean13 = 0,
  Code128 = 1,
}

public enum TaxRegisterFormat
{
  A = 0,
  B = 1,
  C = 2,
  D = 3,
  E = 4,
  F = 5,
}
