/*
 * Defines the integer-valued enumerations used across the data layer, covering accounts,
 * documents, delivery, stock, tax, loyalty, tenders, roles and outbox states. Every member has an
 * explicit number, so reordering the declarations leaves each value unchanged, but renumbering a
 * member changes the integer behind its name.
 */
namespace Prilarex.Data;

public enum AccountType
{
  Asset = 0,
  Liability = 1,
  Equity = 2,
  Income = 3,
  Expense = 4,
}

/// <summary>
/// Values step from hiding everything at 0 to showing everything at 2.
/// </summary>
public enum CashierBalanceView
{
  HideAll = 0,
  HideCashAndBank = 1,
  ShowAll = 2,
}

public enum DeliveryStatus
{
  Pending = 0,
  Packed = 1,
  OutForDelivery = 2,
  Delivered = 3,
  Cancelled = 4,
}

public enum DiskLevel
{
  Ok = 0,
  Low = 1,
  Full = 2,
}

public enum DocStatus
{
  Posted = 0,
  Cancelled = 1,
}

/// <summary>
/// Numbers run from 1 to 21 with no gaps but are declared out of order; none is 0, so
/// default(DocType) matches no named member.
/// </summary>
public enum DocType
{
  Sale = 1,
  SaleReturn = 2,
  Purchase = 3,
  PurchaseReturn = 4,
  StockAdjustment = 5,
  DebitNote = 14,
  CreditNote = 15,
  GstPayment = 18,
  GstRefund = 19,
  Receipt = 6,
  Payment = 7,
  Expense = 8,
  Opening = 9,
  Cancellation = 10,
  LoyaltyExpiry = 11,
  Contra = 12,
  Journal = 13,
  SaleChallan = 16,
  CounterChallan = 17,
  // Named by the integrity check's list of documents whose lines make up the total; no screen makes them yet.
  Estimate = 20,
  Order = 21,
}

public enum GstRegistration
{
  Other = 0,
  Registered = 1,
  Unregistered = 2,
  Composition = 3,
  Consumer = 4,
}

public enum GstSupply
{
  Taxable = 0,
  NilRated = 1,
  Exempt = 2,
  NonGst = 3,
}

public enum LoyaltyKind
{
  Earn = 0,
  Redeem = 1,
  EarnReversal = 2,
  RedeemReversal = 3,
  Expire = 4,
}

public enum NegativeStock
{
  Shop = 0,
  Allow = 1,
  Refuse = 2,
}

public enum OutboxStatus
{
  Pending = 0,
  Acked = 1,
  Quarantined = 2,
}

public enum PartyKind
{
  Customer = 0,
  Supplier = 1,
}

public enum PaymentVerification
{
  NotApplicable = 0,
  CashierConfirmed = 1,
  ProviderVerified = 2,
}

/// <summary>
/// None is 0, so an unset level reads as None, and A to C follow as 1 to 3.
/// </summary>
public enum PriceLevel
{
  None = 0,
  A = 1,
  B = 2,
  C = 3,
}

public enum ReturnDisposition
{
  Restock = 0,
  Damaged = 1,
  Expired = 2,
  // A purchase return's goods go back to the supplier: the debit note's lines are marked so.
  ReturnToSupplier = 3,
}

public enum StockLocation
{
  Saleable = 0,
  Damaged = 1,
}

public enum TenderMode
{
  Cash = 0,
  Upi = 1,
  Card = 2,
  Credit = 3,
  Loyalty = 4,
  Bank = 5,
  Cheque = 6,
}

public enum UserRole
{
  Cashier = 0,
  Manager = 1,
  Owner = 2,
}
