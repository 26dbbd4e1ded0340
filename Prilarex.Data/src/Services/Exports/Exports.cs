/*
 * Shared export types: a choice of file format, a disposable sheet-writer contract, the kinds of
 * register that can be exported, voucher-type label strings and two target versions for those
 * vouchers.
 */
using System;
using System.Collections.Generic;

namespace Prilarex.Data.Services.Exports;

public enum ExportFormat
{
  Xlsx = 0,
  Csv = 1,
}

public interface ITableWriter : IDisposable
{
  /// <summary>
  /// With the defaults, kinds is null and no rows are frozen.
  /// </summary>
  void AddSheet(string name, IReadOnlyList<ColKind>? kinds = null, int freezeRows = 0);
  void WriteTitle(string title, int width);
  /// <summary>
  /// Rows are plain unless bold is passed as true.
  /// </summary>
  void WriteRow(IReadOnlyList<object> cells, bool bold = false);
}

public enum RegisterKind
{
  Sales = 0,
  SaleReturns = 1,
  Purchases = 2,
  Receipts = 3,
  Payments = 4,
  Expenses = 5,
  StockSummary = 6,
}

public static class TallyKind
{
  public const string Sales = "Sales";
  public const string CreditNote = "Credit Note";
  public const string Purchase = "Purchase";
  public const string DebitNote = "Debit Note";
  public const string Receipt = "Receipt";
  public const string Payment = "Payment";
  public const string Contra = "Contra";
  public const string Journal = "Journal";
  public const string StockJournal = "Stock Journal";
}

public enum TallyVersion
{
  TallyPrime = 0,
  TallyErp9 = 1,
}
