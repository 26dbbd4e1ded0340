using Microsoft.EntityFrameworkCore;
using Prilarex.Core.Entities;

namespace Prilarex.Data.Services;

/// <summary>
/// A Tally ledger row: the account together with its live Dr/Cr balance.
/// <c>Balance</c> is positive for a debit balance, negative for a credit balance
/// (or bank overdraft); <see cref="BalanceDrCr"/> is the display form.
/// </summary>
public sealed record LedgerRow(Guid Id, string Code, string Name, string Alias,
    Guid? GroupId, string Group, AccountType Type, bool IsSystem,
    decimal Balance, decimal Opening, string BankAccountNo = "", string Ifsc = "", string BankBranch = "")
{
    /// <summary>
    /// Opening is formatted through the same DrCr helper as Balance, so it follows the same sign
    /// rule: positive means debit, negative means credit.
    /// </summary>
    public string BalanceDrCr => LedgerService.DrCr(Balance);
    public string OpeningDrCr => LedgerService.DrCr(Opening);
}

/// <summary>
/// Edit payload for a ledger. A null <see cref="Id"/> creates a new ledger;
/// otherwise the ledger with that id is updated.
/// </summary>
public sealed record LedgerEdit
{
    public string IdempotencyKey { get; init; } = "";
    public Guid? Id { get; init; }
    public string Name { get; init; } = "";
    public string Alias { get; init; } = "";
    /// <summary>The group the ledger sits under (create only).</summary>
    public Guid GroupId { get; init; }
    /// <summary>The opening Dr/Cr balance (create only).</summary>
    public decimal Opening { get; init; }
    /// <summary>
    /// The bank details default to empty strings rather than null, so callers fill them in only
    /// when they have bank details to give.
    /// </summary>
    public string BankAccountNo { get; init; } = "";
    public string Ifsc { get; init; } = "";
    public string BankBranch { get; init; } = "";
}

/// <summary>
/// Build a Tally-style voucher. <c>LedgerCode</c> is the ledger being entered and
/// <c>CreditCode</c> the account to credit. The tendered <c>Mode</c> together with
/// <c>CashOrBankCode</c> picks the cash or bank leg.
/// </summary>
public sealed record LedgerVoucherRequest
{
    public string IdempotencyKey { get; init; } = "";
    /// <summary>
    /// Type and Mode are enums, so an unset request carries each enum's default member rather than
    /// null.
    /// </summary>
    public LedgerVoucherType Type { get; init; }
    public string LedgerCode { get; init; } = "";
    public string CreditCode { get; init; } = "";
    public decimal Amount { get; init; }
    /// <summary>
    /// Mode is read together with CashOrBankCode to choose the cash or bank leg, so set the two
    /// consistently.
    /// </summary>
    public TenderMode Mode { get; init; }
    public string CashOrBankCode { get; init; } = "";
    public string Reference { get; init; } = "";
    public string Narration { get; init; } = "";
    public DateOnly? BusinessDate { get; init; }
}
