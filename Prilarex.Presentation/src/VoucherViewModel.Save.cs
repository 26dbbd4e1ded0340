using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

public sealed partial class VoucherViewModel
{
    /// <summary>
    /// Saves the voucher: a receipt or payment settles the chosen party's bills or goes to the
    /// chosen ledger, an expense is paid out of the mode's account, a contra moves money between
    /// two cash/bank accounts, and a journal debits one ledger and credits another.
    /// Returns what was posted, or null with the reason on the status line; a saved voucher
    /// clears the form and takes a new key, so the next one is not taken for a repeat.
    /// </summary>
    public async Task<PostResult?> SaveAsync()
    {
        var amount = Num.D(Amount);
        try
        {
            PostResult? result = Kind switch
            {
                VoucherKind.Receipt or VoucherKind.Payment => await SettleAsync(amount),
                VoucherKind.Expense => await _app.Accounts.PostExpenseAsync(_session, new ExpenseRequest(
                    _key, Head, amount, Mode, Narration.Trim(), LedgerCode: _expenseLedgers.GetValueOrDefault(Head.Trim()))),
                VoucherKind.Contra => await _app.Accounts.PostContraAsync(_session, _key, FromAccount.Trim(), ToAccount.Trim(),
                    amount, Narration.Trim()),
                _ => await JournalAsync(amount),
            };
            if (result is null) return null;
            _key = Guid.NewGuid().ToString("N");
            Clear();
            Status = "";
            return result;
        }
        catch (Exception ex) when (ex is PrilarexException or IOException)
        {
            Status = ex.Message;
            return null;
        }
    }

    /// <summary>Puts the reason on the status line and posts nothing.</summary>
    private PostResult? Refused(string why)
    {
        Status = why;
        return null;
    }

    /// <summary>
    /// A receipt from a customer or a payment to a supplier. The ticked bills take the amount in
    /// the order listed, each up to what is due on it; none ticked leaves the oldest first to the
    /// service. With a ledger chosen instead of a party, the money goes to or from that ledger
    /// through the Cash / Bank account at the top.
    /// </summary>
    private async Task<PostResult?> SettleAsync(decimal amount)
    {
        if (Party is not { } party)
            return Ledger is { } ledger
                ? await _app.Ledgers.PostVoucherAsync(_session, new LedgerVoucherRequest
                {
                    IdempotencyKey = _key,
                    Type = Kind == VoucherKind.Payment ? LedgerVoucherType.Payment : LedgerVoucherType.Receipt,
                    LedgerCode = ledger.Code,
                    Amount = amount,
                    Mode = Mode,
                    // The account shown at the top; none yet leaves the mode's own account to the service.
                    CashOrBankCode = MoneyAccount?.Code ?? "",
                    Reference = Reference.Trim(),
                    Narration = Narration.Trim(),
                })
                : Refused(Kind == VoucherKind.Payment ? ChooseSupplier : ChooseCustomer);
        List<(Guid BillId, decimal Amount)>? allocations = null;
        if (Bills.Any(b => b.Selected))
        {
            allocations = [];
            var left = amount;
            foreach (var b in Bills.Where(b => b.Selected))
            {
                if (left <= 0) break;
                var take = Math.Min(left, b.Bill.Outstanding);
                allocations.Add((b.Bill.DocId, take));
                left -= take;
            }
        }
        return await _app.Accounts.PostSettlementAsync(_session, new SettlementRequest
        {
            IdempotencyKey = _key,
            PartyId = party.Id,
            Amount = amount,
            Mode = Mode,
            Reference = Reference.Trim(),
            Allocations = allocations,
            Narration = Narration.Trim(),
        });
    }

    /// <summary>
    /// A journal: the two ledgers are picked by name from <see cref="JournalLedgers"/>. A name
    /// not in the list goes as no code, so the service says which side to choose, or, for
    /// someone below the owner, whose list stays empty, whose permission it needs.
    /// </summary>
    private async Task<PostResult?> JournalAsync(decimal amount)
        => await _app.Ledgers.PostVoucherAsync(_session, new LedgerVoucherRequest
        {
            IdempotencyKey = _key,
            Type = LedgerVoucherType.Journal,
            LedgerCode = _journalCodes.GetValueOrDefault(DebitLedger.Trim()) ?? "",
            CreditCode = _journalCodes.GetValueOrDefault(CreditLedger.Trim()) ?? "",
            Amount = amount,
            Narration = Narration.Trim(),
        });
}
