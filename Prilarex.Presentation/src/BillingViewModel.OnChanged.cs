/*
 * Generated property-change hooks for the billing screen react to edits of the payment, party,
 * item, quantity, discount, row, focus and popup fields. Any tender other than cash calls
 * RefillCash and then raises Change and CashDue. Party typing either drops a party whose name no
 * longer matches, re-filters the open list or starts an async search. The nested types hold the
 * state of pasting a copied bill line by line and of a lot choice.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Core;

namespace Prilarex.Presentation;

public sealed partial class BillingViewModel : ObservableObject
{
    private sealed record PasteWaiting(CopiedLine Line, int Before, decimal? LastQty)
    {
        public bool Picked { get; set; }
    }

    private sealed class PasteRun(BillCopy copy)
    {
        public BillCopy Copy { get; } = copy;
        /// <summary>
        /// Filled once from copy.Lines in their order; the Queue copies them, so later changes to
        /// copy.Lines do not reach it.
        /// </summary>
        public Queue<CopiedLine> Next { get; } = new(copy.Lines);
        public PasteWaiting? Waiting { get; set; }
        public int Pasted { get; set; }
        public List<string> LeftOut { get; } = [];
    }

    private sealed partial record LotAsk(IndexedProduct Item, IReadOnlyList<LotRow> Lots, bool Others);

    public const decimal BuyerDetailsFrom = 50_000;

    private static readonly BillField[] BuyerFields =
        [BillField.BuyerName, BillField.BuyerAddress, BillField.BuyerState];

    private static readonly BillField[] DeliveryFields =
        [BillField.DeliveryAddress, BillField.DeliveryPhone, BillField.DeliveryNotes];

    partial void OnPayCashChanged(string? value)
    {
        // Keying cash is the opposite answer to having refused one.
        if (value != "")
        {
            _cashRefused = false;
        }
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(CashDue));
    }

    partial void OnPayUpiChanged(string? value)
    {
        // RefillCash runs before the notifications, so Change and CashDue are read after cash has
        // been adjusted.
        RefillCash();
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(CashDue));
    }

    partial void OnPayCardChanged(string? value)
    {
        RefillCash();
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(CashDue));
    }

    partial void OnPayCreditChanged(string? value)
    {
        RefillCash();
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(CashDue));
    }

    partial void OnPayPointsChanged(string? value)
    {
        RefillCash();
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(CashDue));
    }

    partial void OnPartyTextChanged(string value)
    {
        // Only typing while the party field has focus reacts; updates made with
        // _suppressPartySearch set are ignored.
        if (Focus != BillField.Party || _suppressPartySearch)
        {
            return;
        }

        // Text is compared trimmed, so "Ram " still matches a party named "Ram"; any other text
        // drops the party and recalculates.
        if (Party is not null && value.Trim() != Party.Name)
        {
            Party = null; Recalculate();
        }

        var q = value.Trim();
        // With the list open, no search pending (null counts as finished) and an unchanged filter,
        // the existing results are searched again instead of starting a new search.
        if (Popup == PopupKind.PartyList && (_partySearch?.IsCompleted ?? true)
            && PartyPicker.FilterText(q) == _pickQuery)
        {
            SeekParty(quiet: false);
        }
        else if (Popup == PopupKind.PartyList || q.Length >= 2)
        {
            _partySearch = ShowPartiesAsync(value);
        }
    }

    partial void OnPartyChanged(Party? value)
    {
        // Repricing runs before totals are recalculated and before the customer panel is
        // refreshed.
        _repriced = Reprice();
        Recalculate();
        Panels.ShowCustomer(Shown(value));
    }

    partial void OnItemTextChanged(string value)
    {
        // Item search is skipped while any popup other than the item list is open.
        if (Focus == BillField.Item && Popup is PopupKind.None or PopupKind.ItemList)
        {
            OnItemTextChanged();
        }
    }

    partial void OnQtyTextChanged(string value)
    {
        if (Focus == BillField.Qty)
        {
            EndWeightHint();
        }
    }

    partial void OnBillDiscTextChanged(string value)
    {
        Recalculate();
    }

    partial void OnRowChanged(int value)
    {
        ShowPanels();
    }

    partial void OnFocusChanged(BillField value)
    {
        _freshFocus = true;
        // Entering the party field snapshots the current party and its text each time.
        if (value == BillField.Party)
        {
            _partyBefore = Party;
            _partyTextBefore = PartyText;
        }
    }

    partial void OnPopupChanged(PopupKind value)
    {
        ShowItemDetail();
    }

    partial void OnPopupIndexChanged(int value)
    {
        ShowItemDetail();
        // Moving the highlight refreshes item detail for every popup, but only the party list also
        // resets _showingBills and refreshes the picker detail.
        if (Popup != PopupKind.PartyList)
        {
            return;
        }
        _showingBills = false;
        ShowPickerDetail();
    }
}
