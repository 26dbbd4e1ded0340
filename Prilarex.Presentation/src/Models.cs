/*
 * Enums that name the presentation layer's keys, modifiers, dialog answers, focused fields,
 * popups, steps and filters, so screens can pass these states around by name. All but Mods are
 * plain sequential enums, so each one's default value is its first member; for example, a new K,
 * PopupKind or SwitchAction starts as None.
 */
using Prilarex.Core;
using Prilarex.Data;

namespace Prilarex.Presentation;

public enum Severity { Info, Ok, Warn, Error }

/// <summary>
/// The key set mixes named keys, function keys F1 to F12 and the arithmetic keys Plus, Minus and
/// Star.
/// </summary>
public enum K
{
    None, Enter, Tab, Esc, Up, Down, Left, Right, Home, End, PageUp, PageDown,
    Insert, Delete, Backspace, Space,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Plus, Minus, Star, Char, Clear,
    Question,
}

/// <summary>
/// Mods is a bit set: the values are distinct powers of two, so modifiers combine, as in Ctrl |
/// Shift == 5, and HasFlag tests each one.
/// </summary>
[Flags] public enum Mods { None = 0, Ctrl = 1, Alt = 2, Shift = 4 }

public enum SaveAnswer { No, Yes, Quit }

public enum ReturnField { Party, BillNo, Grid, Reason, Refund }

public enum PurchaseReturnField { Supplier, BillNo, Grid, Reason }

public enum DocAction { Modify, Print, Cancel, Return, Exit, Next, Previous, Detail }

public enum LotChoiceKind { Lot, NotHere, NotInList }

public enum DataEntryKind { Find, Choose, Steps, Export }

/// <summary>Where the data-transfer box stands.</summary>
public enum DataStep { Menu, Steps, Files, Map, Check, CutOver, Done, Export, BooksFrom }
public enum ReportOptionKind { Date, Amount, Choice, Time, Text }

public enum PopupKind
{
    None, ItemList, PartyList, BatchList, Payment, Prompt, Help, TaxDetail, Profit, HeldList,
    Buyer, Delivery,
}

public enum SwitchAction { None, Close, Open }

public enum CompanyAction { None, Close, ViewYear, SignInTo, Open }

public enum CaptionSlot { MenuBar, MenuEntry, Title, Home, KeyChip, FieldCaption, Choice }

public enum CompanyKind { ThisShop, ServerCompany }

public enum CompanyListMode { Change, Year, StartUp }

/// <summary>
/// Field order here follows the declaration, so Date is 0 and Mfg, the last member, is the highest
/// value.
/// </summary>
public enum PurchaseField
{
    Date, Supplier, BillNo, BillDate, Item, Unit, Batch, Expiry, Qty, Free, Rate, Disc, Disc2,
    Gst, Cgst, Sgst, Igst, Cess, Mrp, SaleRate, RateA, RateB, RateC, Freight, PaidNow,
    BillCgst, BillSgst, BillIgst, BillCess, Mfg,
}

public enum ItemFormCommand { None, Save, ItemCode, Company, RateChange, NewBarcode, Cancel }

public enum LabelField { Search, Count }

public enum EntryFocus
{
    Account, Party, Date, Receipt, Payment, Short, Remark, Rows,
}

public enum LedgerFilter { All, Customers, Suppliers, Accounts }

public enum VoucherKind { Receipt, Payment, Expense, Contra, Journal }

public enum ModifyField { Type, No, For, Period, From, To, Filter }

public enum ModifyFor { Edit, Reprint, Return }

public enum FindMode { Seek, Filter }

public enum ImportPage { Kind, Files, Mapping, DateOrder, Preview, Result }

public enum BillKind { All, Sale, Purchase }

public enum BillListStep { None, Handled, Open, Edit, NewSale }

public enum BillPeriod { Today, Yesterday, ThisMonth, AllDays, Custom }

/// <summary>
/// BillField is declared over two lines, with one member per focusable field of a bill, including
/// each payment mode.
/// </summary>
public enum BillField { Date, Party, Item, Qty, Rate, Disc, BillDisc, PayCash, PayUpi, PayUpiRef, PayCard, PayCredit, PayPoints,
                        BuyerName, BuyerAddress, BuyerState, Free, Unit, DeliveryAddress, DeliveryPhone, DeliveryNotes }

public enum Gstr2View
{
    Register, All2B, Matched, InTwoBOnly, InPrilarexOnly, Mismatch, NotItc,
}
