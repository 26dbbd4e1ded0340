using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Remote;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The bill's own core: how it is built, how its sums are worked, how a line is typed, taken,
/// removed and brought back, how an approval and a prompt are answered, and how the bill is saved.
/// </summary>
public sealed partial class BillingViewModel : ObservableObject
{
    /// <summary>What runs when the manager refuses (Esc); <see cref="_promptContinuation"/> runs on approval.</summary>
    private Func<Task>? _promptRefused;

    /// <summary>True when the prompt itself checks the manager's PIN; false when the service the
    /// approval is handed to checks it.</summary>
    private bool _approvalChecksHere;

    /// <summary>Builds the bill screen on the services <see cref="AppServices.Billing"/> wires,
    /// for the signed-in user, the shop and its policy, and the counter's own profile.</summary>
    public BillingViewModel(BillingServices s, Session session, Store store, StorePolicy policy, BillingProfile profile)
    {
        _s = s;
        _session = session;
        _store = store;
        _policy = policy;
        Profile = profile;
        // The panels ask for the accounts service only when a customer is shown, so none is made
        // before it is needed.
        Panels = new BillPanels(s.Queries, () => Accounts);
        PartyFind = new ListFind();
        ItemFind = new ListFind();
        NewBill();
    }

    // ── Sums ─────────────────────────────────────────────────────────────────

    /// <summary>The bill discount as typed: "5%" is a percent, any other figure an amount.</summary>
    private (decimal Percent, decimal Amount) BillDiscount()
    {
        var t = BillDiscText.Trim();
        return t.EndsWith('%') ? (N(t[..^1]), 0m) : (0m, N(t));
    }

    /// <summary>Works the bill through <see cref="BillCalculator"/> the way the sale is priced when it
    /// posts (the shop's regime and price mode, the party's supply, the shop's round-off), so the
    /// screen shows what will be saved. A figure the calculator refuses leaves no totals and says why.</summary>
    private void Recalculate()
    {
        var (pct, amt) = BillDiscount();
        var day = Dates.ForSaving(DateText, Today);
        try
        {
            Totals = BillCalculator.Compute(new BillInput
            {
                Lines = Lines.Select(l => LineInput(l, day)).ToList(),
                BillDiscountPercent = pct,
                BillDiscountAmount = amt,
                Regime = _store.Regime,
                PriceMode = _store.PriceMode,
                Supply = SalesService.SupplyFor(_store, Party),
                RoundOffStep = _policy.RoundOffStep,
            });
            // Each line shows its number, its own total and the free units its scheme gives.
            for (int i = 0; i < Lines.Count; i++)
            {
                Lines[i].No = i + 1;
                Lines[i].Amount = Totals.Lines[i].LineTotal;
                Lines[i].FreeQty = Totals.Lines[i].FreeQty;
            }
        }
        catch (BillingException e)
        {
            Totals = null;
            Say(e.Message, Severity.Error);
        }
        Notify();
        if (Totals is not null) ShowPanels();
    }

    /// <summary>One line as the calculator takes it. A scheme applies only to the base unit, as
    /// when the sale is priced for posting.</summary>
    private BillLineInput LineInput(BillLine l, DateOnly day)
    {
        var scheme = _policy.EnableSchemes && !l.IsPack
            ? _s.Index.Get(l.ProductId)?.Schemes?.FirstOrDefault(x => x.From <= day && x.To >= day)
            : null;
        return new BillLineInput
        {
            Qty = l.Qty,
            UnitPrice = l.Rate,
            ItemDiscountPercent = l.DiscPercent,
            TaxRatePercent = l.TaxRate,
            CessRatePercent = l.CessRate,
            Scheme = scheme is null ? null : new BuyXGetY(scheme.BuyQty, scheme.FreeQty),
        };
    }

    /// <summary>Raises every figure worked from the totals, the tenders and the return credit.</summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(NetDue));
        OnPropertyChanged(nameof(MrpSaving));
        OnPropertyChanged(nameof(GstText));
        OnPropertyChanged(nameof(TenderedOthers));
        OnPropertyChanged(nameof(CashDue));
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(ShowsFree));
    }

    // ── Adding an item ──────────────────────────────────────────────────────

    /// <summary>Puts an item on the bill in the given unit (its own when null). An item kept by MRP
    /// lots or by batches asks which one first. <paramref name="fromList"/> is true for an item picked
    /// from a list, which then asks its quantity; a scanned item takes the default quantity.</summary>
    public async Task AddItemAsync(IndexedProduct p, string? unit = null, bool fromList = false)
    {
        // A line still being edited is taken first; refused, nothing is added.
        if (!await TakeTypedLineAsync()) return;
        if (p.Discontinued)
        {
            Say(ItemRules.Discontinued(p.Name, false), Severity.Warn);
            ItemRefused?.Invoke();
            return;
        }
        _lastItemId = p.Id;
        _askQtyNext = fromList;
        // A unit that is none of the item's packs is the item's own unit.
        var sold = unit is null or "" || string.Equals(unit, p.Unit, StringComparison.OrdinalIgnoreCase)
            ? default
            : p.Units.FirstOrDefault(u => string.Equals(u.UnitName, unit, StringComparison.OrdinalIgnoreCase));
        bool isPack = sold.UnitName is not null;
        decimal factor = isPack ? sold.QtyPerBase : 1m;
        decimal? packPrice = isPack ? sold.Mrp : null;
        string lineUnit = isPack ? sold.UnitName : p.Unit;

        if (await AddFromLotsAsync(p, lineUnit, factor, packPrice, isPack, fromList)) return;

        if (_policy.EnableBatches && p.TrackBatches)
        {
            var batches = (await _s.Catalog.BatchesAsync(p.Id)).Where(b => b.OnHand > 0).ToList();
            if (batches.Count > 1)
            {
                // The callback clears itself before it appends, so a second pick can't add the line
                // twice.
                _pendingBatchCallback = b => { _pendingBatchCallback = null;
                    AppendLine(p, lineUnit, factor, packPrice, isPack, b); };
                // No lot is being asked: the list shows batches, not MRPs.
                EndLots();
                PopupItems.ReplaceAll(batches);
                PopupIndex = 0;
                Popup = PopupKind.BatchList;
                Say($"{p.Name}: choose the batch (↑↓ Enter). Esc adds nothing.", Severity.Info);
                return;
            }
            AppendLine(p, lineUnit, factor, packPrice, isPack, batches.FirstOrDefault());
            return;
        }
        AppendLine(p, lineUnit, factor, packPrice, isPack, null);
    }

    /// <summary>Adds the line, or sums it into the last line when the profile merges a repeated
    /// item. <paramref name="synthetic"/> is true for a batch made from an MRP lot row, whose MRP and
    /// stock are the lot's.</summary>
    private void AppendLine(IndexedProduct p, string unit, decimal factor, decimal? packPrice, bool isPack,
        Batch? batch, bool synthetic = false)
    {
        var (lotMrp, lotStock) = synthetic && batch is not null ? (batch.Mrp, batch.OnHand) : LotOf(p, batch);
        decimal batchPrice = batch?.SalePrice ?? 0m;
        var (master, rateName) = MasterFor(p, factor, packPrice, isPack, batchPrice, lotMrp);
        decimal uncapped = MasterFor(p, factor, packPrice, isPack, batchPrice).Master;
        decimal qty = p.DefaultSaleQty > 0 ? p.DefaultSaleQty : Profile.DefaultQty;

        ItemText = "";
        if (Profile.MergeSameItem && Lines.LastOrDefault() is { } last && last.ProductId == p.Id
            && last.Unit == unit && last.BatchId == batch?.Id && last.KeptLineId is null)
        {
            last.Qty += qty;
            Recalculate();
            QueueAutosave();
            Row = Lines.Count;
            Focus = BillField.Item;
            Say(BeyondStock(last) ?? $"{last.Name} × {Q(last.Qty)} {last.Unit} = ₹{last.Amount:0.00}",
                BeyondStock(last) is null ? Severity.Info : Severity.Warn);
            return;
        }

        var line = new BillLine
        {
            ProductId = p.Id, Name = p.Name, Unit = unit, IsLoose = p.IsLoose,
            MasterRate = master, RateName = rateName, TaxRate = p.TaxRate, CessRate = p.CessRate,
            MasterDisc = p.DiscountPercent, Qty = qty, Rate = master, DiscPercent = p.DiscountPercent,
            Mrp = LinePrice.Mrp(p.Mrp, factor, batch?.Mrp), BatchId = batch?.Id, BatchNo = batch?.BatchNo ?? "",
            Factor = factor, PackPrice = packPrice, IsPack = isPack, BatchPrice = batchPrice,
            LotMrp = lotMrp, LotStock = lotStock, MaxDisc = p.MaxDiscountPercent, HasMinMargin = p.HasMinMargin,
        };
        Lines.Add(line);
        Recalculate();
        QueueAutosave();
        string said = $"{p.Name} × {Q(qty)} {unit} @ ₹{master:0.00}" + CappedNote(uncapped, master, rateName, lotMrp) + KeptRateNote(line);
        // A weighed item, or one picked from a list, goes on to its quantity; a scan stays on the
        // item box for the next scan.
        if (p.IsLoose || _askQtyNext)
        {
            EditRow(Lines.Count - 1);
            if (p.IsLoose)
            {
                said += ". Type the weight, or Alt+W reads the scale; Enter takes it.";
                _weightHint = (p.Name, said);
            }
            else said += ". Type the quantity; Enter takes it.";
        }
        else
        {
            Row = Lines.Count;
            Focus = BillField.Item;
        }
        _askQtyNext = false;
        if (BeyondStock(line) is { } shortage) Say(said + " · " + shortage, Severity.Warn);
        else Say(said, Severity.Info);
    }

    /// <summary>The MRP and stock of the lot a line is sold from, or zeros when it is sold from none.</summary>
    private static (decimal LotMrp, decimal LotStock) LotOf(IndexedProduct p, Batch? batch)
        => batch is not null && MrpLots.IsLot(batch) && MrpLots.Kept(p.TrackBatches, p.IsLoose)
            ? (batch.Mrp, batch.OnHand)
            : (0m, 0m);

    /// <summary>A line's batch, read from the item's batches; null when the line has none or it is gone.</summary>
    private async Task<Batch?> BatchAsync(Guid productId, Guid? batchId)
        => batchId is not { } id ? null : (await _s.Catalog.BatchesAsync(productId)).FirstOrDefault(b => b.Id == id);

    /// <summary>Why a line takes more than the shelf holds, or null when it fits. Every line of the same
    /// item (and the same lot, for a lot line) draws on the one stock.</summary>
    private string? BeyondStock(BillLine line)
    {
        var p = _s.Index.Get(line.ProductId);
        if (p is null) return null;
        bool onLot = line.BatchId is not null && line.LotMrp > 0;
        // A bill being changed gives back what it took when it was saved, so that stock counts too.
        decimal onHand = (onLot ? line.LotStock : p.OnHand)
            + (Modifying?.Lines.Where(l => l.ProductId == line.ProductId && (!onLot || l.BatchId == line.BatchId)).Sum(l => l.BaseQty) ?? 0m);
        decimal taken = Lines.Where(l => l.ProductId == line.ProductId && (!onLot || l.BatchId == line.BatchId))
            .Sum(l => FreeAtCounter.BaseQty(l.Qty, l.TypedFree, l.Factor));
        if (taken <= onHand) return null;
        return ItemRules.AllowNegative(p.NegativeStock, _policy.AllowNegativeStock)
            ? $"{line.Name}: only {Q(onHand)} {p.Unit} in stock; this bill takes {Q(taken)}. Stock goes below zero."
            : ItemRules.RefusedBelowZero(line.Name, onHand, p.Unit);
    }

    // ── Editing a line ──────────────────────────────────────────────────────

    /// <summary>Opens a line for editing: its figures go into the cells and the cursor to its quantity.</summary>
    private void EditRow(int i)
    {
        var l = Lines[i];
        Row = i;
        QtyText = Q(l.Qty);
        RateText = l.Rate.ToString("0.00", CultureInfo.InvariantCulture);
        DiscText = l.DiscPercent == 0 ? "" : Q(l.DiscPercent);
        FreeText = l.TypedFree == 0 ? "" : Q(l.TypedFree);
        UnitText = l.Unit;
        Focus = BillField.Qty;
        Say($"{l.Name}: change the quantity, rate or discount; Enter takes the line. Ctrl+D removes it.", Severity.Info);
    }

    /// <summary>Reads the cell under the cursor onto the line. False, with the reason said, when the
    /// figure cannot stand; the line then keeps what it had.</summary>
    private bool CommitCell(BillLine line)
    {
        switch (Focus)
        {
            case BillField.Qty:
            {
                if (!Num.TryD(QtyText, out var qty) || qty <= 0)
                {
                    Say("Enter quantity for " + line.Name + ".", Severity.Error);
                    return false;
                }
                // A counted item is sold in whole units of its own, as the posting checks.
                if (!line.IsLoose && qty * line.Factor != decimal.Truncate(qty * line.Factor))
                {
                    Say($"{line.Name} is sold in whole {line.Unit}. Enter a whole quantity.", Severity.Error);
                    return false;
                }
                var was = line.Qty;
                line.Qty = qty;
                if (BeyondStock(line) is { } stock && _s.Index.Get(line.ProductId) is { } p
                    && !ItemRules.AllowNegative(p.NegativeStock, _policy.AllowNegativeStock))
                {
                    line.Qty = was;
                    Say(stock, Severity.Error);
                    return false;
                }
                return Retotal(line, () => line.Qty = was);
            }
            case BillField.Free:
            {
                var was = line.TypedFree;
                return CommitFree(line) && Retotal(line, () => line.TypedFree = was);
            }
            case BillField.Rate:
            {
                if (!Num.TryD(RateText, out var rate) || rate < 0)
                {
                    Say("Rate is a figure of zero or more.", Severity.Error);
                    return false;
                }
                // A lot's MRP is the ceiling of its rate, as the posting checks.
                if (line.LotMrp > 0 && line.BatchId is { } lotId
                    && MrpLots.AboveLotMrp(rate, new Batch { Id = lotId, BatchNo = "", Mrp = line.LotMrp }, line.Factor) is { } above)
                {
                    Say(above, Severity.Error);
                    return false;
                }
                var was = line.Rate;
                line.Rate = rate;
                return Retotal(line, () => line.Rate = was);
            }
            case BillField.Disc:
            {
                decimal disc = 0;
                if (DiscText.Trim() != "" && (!Num.TryD(DiscText, out disc) || disc < 0 || disc > 100))
                {
                    Say("Discount is a percent from 0 to 100.", Severity.Error);
                    return false;
                }
                var was = line.DiscPercent;
                line.DiscPercent = disc;
                return Retotal(line, () => line.DiscPercent = was);
            }
            default:
                return true;
        }
    }

    /// <summary>Works the bill again after a cell changed; a figure the calculator refuses is put back.</summary>
    private bool Retotal(BillLine line, Action putBack)
    {
        Recalculate();
        if (Totals is null)
        {
            // The refusal was said by Recalculate; the line goes back to what it was.
            var said = Status;
            putBack();
            Recalculate();
            Say(said, Severity.Error);
            return false;
        }
        QueueAutosave();
        if (Focus == BillField.Qty && BeyondStock(line) is { } warn) Say(warn, Severity.Warn);
        return true;
    }

    /// <summary>The keys of a line's cells: Tab steps through them, Up and Down move to the line above
    /// or below, Enter or End takes the line.</summary>
    private async Task<bool> CellKeyAsync(KeyInput k)
    {
        if (CurrentLine is not { } line)
        {
            Focus = BillField.Item;
            return false;
        }
        if (UnitKey(line, k) is { } handled) return handled;
        switch (k.Key)
        {
            case K.Enter or K.End when !k.Ctrl && !k.Alt:
                if (k.Key == K.Enter && QtyToFree(line)) return true;
                await AcceptLineAsync(line);
                return true;
            case K.Tab:
            {
                if (!CommitCell(line)) return true;
                var cells = CellsNow;
                int at = Array.IndexOf(cells, Focus);
                Focus = cells[(at + (k.Shift ? cells.Length - 1 : 1)) % cells.Length];
                return true;
            }
            case K.Up:
                if (!CommitCell(line)) return true;
                if (Row > 0) EditRow(Row - 1);
                return true;
            case K.Down:
                if (!CommitCell(line)) return true;
                if (Row + 1 < Lines.Count) EditRow(Row + 1);
                else { Row = Lines.Count; Focus = BillField.Item; }
                return true;
            default:
                return false;
        }
    }

    /// <summary>Enter in the bill-discount box: the discount is taken and the cursor goes back to the items.</summary>
    private bool BillDiscKey(KeyInput k)
    {
        if (k.Key is not (K.Enter or K.Tab)) return false;
        var t = BillDiscText.Trim();
        var figure = t.TrimEnd('%');
        if (t != "" && (!Num.TryD(figure, out var v) || v < 0 || (t.EndsWith('%') && v > 100)))
        {
            Say("Bill discount: an amount, or a percent up to 100% (e.g. 5%).", Severity.Error);
            return true;
        }
        Recalculate();
        if (Totals is null) return true;
        QueueAutosave();
        Row = Lines.Count;
        Focus = BillField.Item;
        Say(Totals.BillDiscount > 0
            ? $"Bill discount ₹{Totals.BillDiscount:0.00}. End = payment."
            : "No bill discount. End = payment.", Severity.Info);
        return true;
    }

    /// <summary>Takes a line: the cell under the cursor is read, and a rate, discount or free count the
    /// cashier may not give alone waits on a manager. False while it waits or when it is refused.</summary>
    private async Task<bool> AcceptLineAsync(BillLine line)
    {
        if (!CommitCell(line)) return false;
        var limit = ManagerApproval.DiscountLimit(_policy, line.MasterDisc, line.MaxDisc);
        bool lineNeeds = ManagerApproval.LineNeedsIt(_session, _policy, line.Rate, line.MasterRate,
            line.DiscPercent, line.MasterDisc, line.MaxDisc);
        bool freeNeeds = FreeNeedsIt(line);
        var key = OverrideKey(line);
        if ((lineNeeds || freeNeeds) && !_approved.Contains(key))
        {
            string why = lineNeeds
                ? ManagerApproval.ForLine(line.Name, ManagerApproval.RateNeedsIt(_policy, line.Rate, line.MasterRate), limit)
                : $"{line.Name}: {Q(line.TypedFree)} free needs manager approval.";
            AskApproval(why,
                () =>
                {
                    _approved.Add(key);
                    LineTaken(line, ManagerApproval.ApprovedBy(ApproverUser) + " ");
                    return Task.CompletedTask;
                },
                () =>
                {
                    // Refused, the line stays at the item's own rate and discount, with no free count.
                    line.Rate = line.MasterRate;
                    line.DiscPercent = line.MasterDisc;
                    if (freeNeeds) line.TypedFree = 0;
                    LineTaken(line, ManagerApproval.Undone + " ");
                    return Task.CompletedTask;
                });
            return false;
        }
        LineTaken(line);
        return true;
    }

    /// <summary>The line is on the bill: the cursor goes to the new row and the cells are emptied.</summary>
    private void LineTaken(BillLine line, string said = "")
    {
        Row = Lines.Count;
        Focus = BillField.Item;
        QtyText = RateText = DiscText = FreeText = UnitText = "";
        EndWeightHint();
        Recalculate();
        QueueAutosave();
        var stock = BeyondStock(line);
        Say($"{said}{line.Name} × {Q(line.Qty)} {line.Unit} = ₹{line.Amount:0.00}. Next item, or End = payment."
            + (stock is null ? "" : " " + stock), stock is null ? Severity.Info : Severity.Warn);
        // Only an item with a margin floor is checked, against its cost read fresh; the check only warns.
        if (line.HasMinMargin) _marginCheck = WarnBelowMarginAsync(line);
    }

    /// <summary>Says when a taken line's rate, after its discount, is under the item's minimum margin.</summary>
    private async Task WarnBelowMarginAsync(BillLine line)
    {
        var net = line.Rate * (100m - line.DiscPercent) / 100m;
        try
        {
            if (await _s.Queries.BelowMarginAsync(_session, line.ProductId, line.Factor, net) is { } below)
                Say(below, Severity.Warn);
        }
        catch (Exception e) when (e is PrilarexException or IOException)
        {
            _s.Log?.Invoke("Margin check: " + e.Message);
        }
    }

    /// <summary>Takes the line whose cells are being typed. True when there is none or it was taken;
    /// false when it was refused or waits on a manager, so the cursor stays on it.</summary>
    private async Task<bool> TakeTypedLineAsync()
    {
        if (CurrentLine is { } line && OnLine(Focus) && Focus != BillField.Item)
            return await AcceptLineAsync(line);
        return true;
    }

    /// <summary>Takes the row being typed before the bill goes on (payment, hold, copy). An item name
    /// left in the item box is not silently dropped: it is said, and nothing goes on.</summary>
    private async Task<bool> TakeEntryRowAsync()
    {
        if (!await TakeTypedLineAsync()) return false;
        if (IsNewRow && Focus == BillField.Item && ItemText.Trim() != "")
        {
            Say($"'{ItemText.Trim()}' is typed in the item box but is not on the bill: Enter adds it, or clear the box.", Severity.Warn);
            return false;
        }
        return true;
    }

    /// <summary>The scale's or the weight's hint goes once the quantity is typed.</summary>
    private void EndWeightHint()
    {
        if (_weightHint is { } hint && Status == hint.Item2) Say("");
        _weightHint = null;
    }

    // ── Removing and bringing back ──────────────────────────────────────────

    /// <summary>Asks before the current line is removed; Ctrl+Z brings it back.</summary>
    private void AskDeleteLine()
    {
        if (CurrentLine is not { } line) return;
        int at = Row;
        AskYesNo("Remove line?", $"Remove {line.Name} × {Q(line.Qty)} {line.Unit} from the bill? (Y/N)", c =>
        {
            // The line is removed only if it is still where it was asked about.
            if (c == 'Y' && at < Lines.Count && ReferenceEquals(Lines[at], line))
            {
                Lines.RemoveAt(at);
                _lastRemoved = (at, line);
                Row = Lines.Count;
                Focus = BillField.Item;
                QtyText = RateText = DiscText = FreeText = UnitText = "";
                Recalculate();
                QueueAutosave();
                Say($"{line.Name} removed. Ctrl+Z puts it back.", Severity.Warn);
            }
            else Say("Line kept.", Severity.Info);
            return Task.CompletedTask;
        });
    }

    /// <summary>Ctrl+Z: puts back the line just removed; on an empty screen brings back the bill just
    /// discarded; else pastes the bill copied with Ctrl+T.</summary>
    private async Task UndoAsync()
    {
        if (_lastRemoved is { } removed)
        {
            _lastRemoved = null;
            var (at, line) = removed;
            Lines.Insert(Math.Min(at, Lines.Count), line);
            Row = Lines.Count;
            Focus = BillField.Item;
            Recalculate();
            QueueAutosave();
            Say($"{line.Name} put back.", Severity.Ok);
            return;
        }
        if (_discarded is { } bill && Lines.Count == 0)
        {
            _discarded = null;
            await LoadDraftAsync(bill);
            return;
        }
        if (!await PasteAsync())
            Say("Nothing to put back. Ctrl+T copies a bill, then Ctrl+Z pastes it.", Severity.Info);
    }

    // ── Prompts and approvals ───────────────────────────────────────────────

    /// <summary>Asks a manager to approve. <paramref name="checksHere"/> true checks the user and PIN
    /// here and keeps the approval on the bill; false hands them to <paramref name="onApproved"/>, whose
    /// service checks them.</summary>
    private void AskApproval(string why, Func<Task> onApproved, Func<Task> onRefused, bool checksHere = true)
    {
        ApproverUser = "";
        ApproverPin = "";
        _promptHandler = null;
        _promptContinuation = onApproved;
        _promptRefused = onRefused;
        _approvalChecksHere = checksHere;
        Prompt = new PromptSpec(ManagerApproval.Title, ManagerApproval.Ask(why), [], NeedsApproval: true);
        Popup = PopupKind.Prompt;
        Say(Prompt.Message, Severity.Warn);
    }

    /// <summary>A key while a prompt is up. An approval takes Enter (approve) and Esc (cancel), and
    /// leaves typing to the user and PIN boxes; any other prompt hands the key to its handler.</summary>
    private async Task<bool> PromptKeyAsync(KeyInput k)
    {
        if (Prompt is { NeedsApproval: true })
        {
            if (k.Key == K.Esc)
            {
                var refuse = _promptRefused;
                // Cleared before they run, so a key pressed during the await cannot fire them twice.
                _promptContinuation = _promptRefused = null;
                ClosePrompt();
                if (refuse is not null) await refuse();
                return true;
            }
            if (k.Key != K.Enter) return false;
            if (_approvalChecksHere)
            {
                var by = await ManagerApproval.VerifyAsync(_s.Setup, ApproverUser, ApproverPin);
                if (by is null) { Say(ManagerApproval.Wrong, Severity.Error); return true; }
                // The verified approval goes with the save, which carries it to the server.
                ApproverId = by.ManagerId;
                Approval = by.Approval;
            }
            var ok = _promptContinuation;
            _promptContinuation = _promptRefused = null;
            ClosePrompt();
            Say(ManagerApproval.ApprovedBy(ApproverUser), Severity.Ok);
            if (ok is not null) await ok();
            ApproverPin = "";
            return true;
        }
        char c = k.Key switch
        {
            K.Esc => '\x1b',
            K.Enter => '\r',
            K.Char when !k.Ctrl && !k.Alt => char.ToUpperInvariant(k.Ch),
            _ => '\0',
        };
        if (c != '\0' && _promptHandler is { } handler) await handler(c);
        return true;
    }

    // ── Saving ──────────────────────────────────────────────────────────────

    /// <summary>Saves the bill: a new bill, a changed bill in place of its original, or the challans
    /// billed. <paramref name="copies"/> prints that many (0 none); null follows the print-after-save
    /// setting. A new bill asks the licence first, and its refusal stops the save.</summary>
    private async Task SaveAsync(int? copies = null)
    {
        if (Saving) return;
        Saving = true;
        PostResult result;
        try
        {
            // Asked inside the try: a check that cannot answer stops the save as a refusal would.
            if (Modifying is null && _s.NewBillRefusal is { } licence && await licence() is { } refusal)
            {
                BackToPayment(refusal);
                return;
            }
            var request = BuildRequest();
            result = ChallanBill is { } challans
                ? await _s.Sales.BillChallansAsync(_session, challans.Request(request))
                : Modifying is { } original
                    ? await _s.Sales.ModifyAsync(_session, original.Id, request, "Changed at the counter")
                    : await _s.Sales.PostSaleAsync(_session, request);
        }
        catch (PrilarexException ex) when (ex.Field == "Approval" && !_session.IsAtLeast(UserRole.Manager))
        {
            Saving = false;
            _returnToPaymentAfterPrompt = true;
            AskApproval(ex.Message, () => SaveAsync(copies),
                () => { BackToPayment("Not approved. The bill is not saved."); return Task.CompletedTask; });
            return;
        }
        catch (PrilarexException ex)
        {
            _failedSaves++;
            BackToPayment(ex.Message);
            return;
        }
        catch (Exception ex) when (ex is IOException or ServerUnavailableException)
        {
            // The server may have saved it; the key is kept, so pressing Save again is never a second bill.
            _failedSaves++;
            _savedAfterError = true;
            BackToPayment(SaveMessages.Unconfirmed(ex));
            return;
        }
        finally
        {
            Saving = false;
        }

        LastResult = result;
        bool cash = N(PayCash) > 0;
        decimal change = Change;
        LastBillText = $"Saved {result.DocNo} ₹{result.Total:0.00}"
            + (change > 0 ? $" · change ₹{change:0.00}" : "")
            + (result.WasDuplicate ? " (already saved earlier — not saved twice)" : "");
        _failedSaves = 0;
        _savedAfterError = false;
        await StopAutosaveAsync();
        await _s.Drafts.ClearAutosaveAsync(_session, "sale-autosave");
        Saved?.Invoke(LastBillText);
        // Read before NewBill clears it: a changed bill closes its screen once saved.
        bool changed = Modifying is not null;
        NewBill();
        _discarded = null;
        Say(LastBillText + ".", Severity.Ok);
        if (cash && _policy.OpenDrawerOnCash) await OpenDrawerAsync("sale", result.DocumentId);
        // The first copy is the original; any further copy prints as a duplicate.
        int n = copies ?? (_policy.PrintAfterSave ? 1 : 0);
        for (int i = 0; i < n; i++)
            if (await TryPrintAsync(result.DocumentId, i > 0) != Printing.Printed) break;
        await LoadRecentBillsAsync();
        if (changed) Navigate?.Invoke("modified");
    }

    /// <summary>The save did not happen: back to the payment dialog, saying why.</summary>
    private void BackToPayment(string why)
    {
        Prompt = null;
        Popup = PopupKind.Payment;
        Focus = BillField.PayCash;
        Say(why, Severity.Error);
        ItemRefused?.Invoke();
    }

    // ── Changing a saved bill ───────────────────────────────────────────────

    /// <summary>The version each saved bill had when it was opened for change, by its id.</summary>
    private readonly Dictionary<Guid, long> _watermarks = new();

    /// <summary>When the bill being changed was first saved; null on a new bill.</summary>
    public DateTime? ModifyRequestedAt { get; private set; }

    /// <summary>How the bill being changed was paid, as its tenders read ("₹500.00 · ₹200.00").</summary>
    public string ModifyPriceNote { get; private set; } = "";

    /// <summary>The line that says which bill is being changed, and how.</summary>
    public string ModifyHint { get; private set; } = "";

    /// <summary>The store's mark as of the bill being changed (<see cref="SalesService.StoreMarkAsync"/>).</summary>
    public long ModifyStoreMark { get; private set; }

    /// <summary>A stored UTC moment as the shop's own date.</summary>
    private string LocalDate(DateTime utc)
        => ShopTime.Local(utc, _store.TimeZone).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>Puts a saved bill on the screen for change: its customer, its lines (each kept against
    /// the line it was saved as, at the rate and discount it was billed at), its bill discount, the
    /// returns adjusted on it, and the way it was paid. <paramref name="keepAt"/> keeps the bill's own
    /// date; otherwise it is dated today.</summary>
    private async Task ApplyDocument(Document doc, bool keepAt)
    {
        var party = doc.PartyId is { } pid ? await _s.Queries.PartyAsync(pid) : null;
        var returns = await _s.Sales.ReturnsAdjustedOnAsync(_session, doc.Id);
        NewBill();
        Modifying = doc;
        // A changed bill is paid the way it was mostly paid before.
        _modifyMode = doc.Tenders.Where(t => t.Amount > 0).OrderByDescending(t => t.Amount)
            .Select(t => (TenderMode?)t.Mode).FirstOrDefault();
        BillNoText = doc.DocNo;
        DateText = (keepAt ? doc.BusinessDate : Today).ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        Party = party;
        SetPartyText(party?.Name ?? (doc.PartyName == "" ? "Cash" : doc.PartyName));
        if (party is null)
        {
            BuyerName = doc.PartyName;
            BuyerAddress = doc.WalkInAddress;
            BuyerState = doc.WalkInStateCode;
        }
        foreach (var l in doc.Lines.OrderBy(l => l.LineNo))
        {
            var p = _s.Index.Get(l.ProductId);
            var unit = l.Unit != "" ? l.Unit : p?.Unit ?? "";
            var sold = p?.Units.FirstOrDefault(u => string.Equals(u.UnitName, unit, StringComparison.OrdinalIgnoreCase)) ?? default;
            bool isPack = sold.UnitName is not null;
            decimal? packPrice = isPack ? sold.Mrp : null;
            var master = p is null ? l.UnitPrice : MasterFor(p, l.UnitFactor, packPrice, isPack, 0m).Master;
            var line = new BillLine
            {
                ProductId = l.ProductId, Name = l.ProductName, Unit = unit, IsLoose = p?.IsLoose ?? false,
                MasterRate = master, TaxRate = l.TaxRate, CessRate = l.CessRate,
                MasterDisc = p?.DiscountPercent ?? l.DiscountPercent, Qty = l.Qty, Rate = l.UnitPrice,
                DiscPercent = l.DiscountPercent, Mrp = l.Mrp, BatchId = l.BatchId, BatchNo = l.BatchNo,
                Factor = l.UnitFactor, PackPrice = packPrice, IsPack = isPack, MaxDisc = p?.MaxDiscountPercent ?? 0m,
                HasMinMargin = p?.HasMinMargin ?? false, KeptLineId = l.Id, TypedFree = l.TypedFreeQty,
            };
            Lines.Add(line);
            // A line kept as it was saved was already allowed then; it does not ask again.
            _approved.Add(OverrideKey(line));
        }
        BillDiscText = doc.BillDiscount > 0 ? doc.BillDiscount.ToString("0.00", CultureInfo.InvariantCulture) : "";
        foreach (var r in returns)
        {
            ReturnCredit += r.Credit.Cash;
            _returnDocNos.Add(r.Credit.DocNo);
            foreach (var item in r.Items)
                Returned.Add(new ReturnedRow(r.Credit.DocNo, item.Item, item.Qty, item.Unit, item.Rate, item.Refund));
        }
        ExchangeLink = doc.ExchangeLinkId;
        Row = Lines.Count;
        Focus = BillField.Item;
        Recalculate();
        Say(ModifyHint, Severity.Warn);
    }

    // ── Parties ─────────────────────────────────────────────────────────────

    /// <summary>After the party form closes on an edit: the bill's customer and the open list show
    /// the saved details.</summary>
    public async Task PartyEditedAsync(Guid id)
    {
        var party = await _s.Queries.PartyAsync(id);
        if (party is null) return;
        if (Party?.Id == id)
        {
            Party = party;
            SetPartyText(party.Name);
        }
        if (Popup == PopupKind.PartyList) await ReloadPickerAsync();
    }
}
