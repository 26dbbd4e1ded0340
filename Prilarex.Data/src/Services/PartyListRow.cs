/*
 * Holds one party's name, ledger group and signed balance along with contact and tax details, and
 * turns the balance into display strings; a positive balance is debit and a negative one is
 * credit.
 */
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// One row of the Debtors / Creditors list.
/// </summary>
public sealed record PartyListRow(string Name, LedgerGroup Group, decimal Balance)
{
    public Guid? PartyId { get; init; }
    public string AccountCode { get; init; } = "";
    public string Phone   { get; init; } = "";
    public string Phone2  { get; init; } = "";
    public string Address { get; init; } = "";
    public string Area    { get; init; } = "";
    public string Route   { get; init; } = "";
    public string Gstin   { get; init; } = "";
    public string StateCode { get; init; } = "";
    public decimal CreditLimit { get; init; }
    /// <summary>
    /// When set, BalanceDrCr comes out empty, but Debit and Credit still show the amount.
    /// </summary>
    public bool BalanceLeftOut { get; init; }
    /// <summary>Dr/Cr display of Balance: positive balances are Dr, negative are Cr.</summary>
    public string BalanceDrCr => BalanceLeftOut ? "" : Balance == 0 ? "0.00" : $"{Inv.Inr(Math.Abs(Balance))} {(Balance > 0 ? "Dr" : "Cr")}";
    /// <summary>
    /// A balance of -250 leaves Debit empty and fills Credit with Inv.Inr(250), while zero fills
    /// neither.
    /// </summary>
    public string Debit       => Balance > 0 ? Inv.Inr(Balance) : "";
    public string Credit      => Balance < 0 ? Inv.Inr(-Balance) : "";
    /// <summary>
    /// Any group not listed here is shown as "Account".
    /// </summary>
    public string GroupName => Group switch
    {
        LedgerGroup.Customer => "Customer",
        LedgerGroup.Supplier => "Supplier",
        LedgerGroup.Cash     => "Cash",
        LedgerGroup.Bank     => "Bank",
        _ => "Account"
    };
}
