/*
 * Keeps every ledger loaded for the session in a private list and rebuilds the visible Rows from
 * it whenever the filter, the sort or the typed text changes, selecting the same party again where
 * it is still listed. Keys arrive through Key: the find box gets each key first, letters jump to a
 * name, and text that PartyPicker.MobileDigits accepts narrows the rows to matching mobiles. Each
 * change of Index refills the address and money panes and starts a background fetch of the last
 * bill and payment. Opening a ledger or an edit form is raised as the Navigate event for the host
 * to handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

public sealed partial class PartyListViewModel : ObservableObject
{
   private readonly AppServices app;
   private readonly Session session;
   /// <summary>
   /// The full list after CostRule.ForViewer, before any filter, sort or mobile narrowing; Rows is
   /// rebuilt from it by Show.
   /// </summary>
   private List<PartyListRow> _all = new();
   /// <summary>
   /// False sorts by name A to Z.
   /// </summary>
   private bool _byBalance;
   /// <summary>每换一次选中行就加一，挡住晚到的那份。</summary>
   private int _paneSeq;
   /// <summary>
   /// The default value shows every ledger; F10 steps through the values and wraps after Accounts.
   /// </summary>
   private LedgerFilter _filter;

   /// <summary>
   /// -1 means nothing is selected; each change runs OnIndexChanged.
   /// </summary>
   [ObservableProperty] private int _index = -1;
   [ObservableProperty] private string _title = "PARTY LIST";
   [ObservableProperty] private string _status = "";
   [ObservableProperty] private string _addressPane = "";
   [ObservableProperty] private string _statusPane = "";
   [ObservableProperty] private string _customerStatus = "";

   public PartyListViewModel(AppServices app, Session session)
   {
      this.app = app; this.session = session;
      Find = new ListFind("Type the name:", FindMode.Seek);
   }

   public BulkObservableCollection<PartyListRow> Rows { get; } = new();
   public ListFind Find { get; }
   public event Action<string, object?>? Navigate;

   /// <summary>
   /// Computed from Index, so its change is raised by hand in OnIndexChanged and Show.
   /// </summary>
   public PartyListRow? Selected => Index >= 0 && Index < Rows.Count ? Rows[Index] : null;

   public static readonly IReadOnlyList<KeyHint> KeyTable = new[]
   {
      new KeyHint("Enter", "Ledger"), new KeyHint("F3", "Edit"),
      new KeyHint("F5", "Sort"),      new KeyHint("F10", "Filter"),
      new KeyHint("Type", "Jump to name"), new KeyHint("3+ digits", "Mobile"),
      new KeyHint("Esc", "Back"),
   };

   /// <summary>
   /// Gives e.g. "Enter-Ledger  F3-Edit  F5-Sort ...".
   /// </summary>
   public static string HelpLine => string.Join("  ", KeyTable.Select(h => $"{h.Keys}-{h.Action}"));

   public async Task LoadAsync()
   {
      // Taken before the reload so Show can select the same party in the new list.
      var keep = Selected;
      try
      {
         var rows = await app.Catalog.LedgerListAsync(session);
         _all = rows.Select(r => CostRule.ForViewer(r, session)).ToList();
      }
      catch (PrilarexException e) { Status = e.Message; return; }
      Show(keep);
   }

   public void OpenLedger(PartyListRow row) => Navigate?.Invoke("ledger-open", row);

   public Task<bool> KeyAsync(KeyInput k) => Task.FromResult(Key(k));

   private bool Key(KeyInput k)
   {
      // The find box gets the key first; only keys it declines reach the switch below.
      if (Find.Type(k)) { Typed(); return true; }
      switch (k.Key)
      {
         // With nothing typed, Esc falls to default and returns false, leaving it to the host.
         case K.Esc when Find.Text != "": ClearFind(); return true;
         case K.Down: Move(1); return true;
         case K.Up: Move(-1); return true;
         case K.PageDown: Move(10); return true;
         case K.PageUp: Move(-10); return true;
         // On an empty list Home and End fall to default and return false.
         case K.Home when Rows.Count > 0: ClearTyping(); Index = 0; return true;
         case K.End when Rows.Count > 0: ClearTyping(); Index = Rows.Count - 1; return true;
         // The when guard covers both Enter and Tab.
         case K.Enter or K.Tab when !k.Ctrl && !k.Alt:
            var row = Selected;
            if (row is null) Status = Rows.Count == 0 ? "No ledger in this list. F10 shows the others." : "";
            else
            {
               // Rebuilds the list without the mobile narrowing while keeping this row selected.
               if (Find.Text != "") { Find.Text = ""; Find.NotFound = false; Status = ""; Show(row); }
               OpenLedger(row);
            }
            return true;
         case K.F3: Edit(); return true;
         case K.F5:
            _byBalance = !_byBalance;
            Find.Text = "";
            Show(Selected);
            // Rows with their balance left out sort after all others, so the message says so only
            // when there are any.
            Status = !_byBalance ? "A to Z."
                       : _all.Any(r => r.BalanceLeftOut)
                          ? "By balance: most to collect at the top, the suppliers after, A to Z. F5 again: A to Z."
                          : "By balance: most to collect at the top, most to pay at the foot. F5 again: A to Z.";
            return true;
         // Moves to the next filter in enum order; from Accounts it goes back to the default.
         case K.F10: _filter = _filter == LedgerFilter.Accounts ? default : _filter + 1; Find.Text = ""; Show(Selected); Status = ""; return true;
         default: return false;
      }
   }

   private void Edit()
   {
      var r = Selected;
      if (r is null) return;
      // A null PartyId marks one of the shop's own accounts.
      if (r.PartyId is null)
      { Status = r.Name + " is one of the shop's own accounts: it has no form to change. Enter shows its ledger."; return; }
      if (!session.IsAtLeast(UserRole.Manager))
      { Status = "Only a manager or the owner can change " + r.Name + "'s details. Enter shows the ledger."; return; }
      Navigate?.Invoke("party-edit", r);
   }

   private void Move(int by)
   {
      if (Rows.Count == 0) return;
      ClearTyping();
      // E.g. at index 3, PageUp gives 0; with 5 rows at index 2, PageDown gives 4; from -1, Down
      // gives 0.
      Index = Math.Clamp(Index + by, 0, Rows.Count - 1);
   }

   /// <summary>手机号那一串不抹；抹了，按它筛出的列表就没了。</summary>
   private void ClearTyping()
   {
      if (PartyPicker.MobileDigits(Find.Text)) return;
      Find.Text = "";
      Find.NotFound = false;
   }

   private void ClearFind()
   {
      // Read before clearing: only a mobile search narrowed Rows, so only then must the full list
      // be rebuilt.
      var digits = PartyPicker.MobileDigits(Find.Text);
      Find.Text = "";
      Find.NotFound = false;
      Status = "";
      if (digits) Show(Selected);
   }

   private void Typed()
   {
      var typed = Find.Text;
      if (PartyPicker.MobileDigits(typed))
      {
         Show(Selected);
         Find.NotFound = Rows.Count == 0;
         Status = Rows.Count == 0 ? "No mobile has " + typed + ". Backspace takes a digit back; Esc shows the whole list."
                                  : "Mobiles with " + typed + ". Esc shows the whole list.";
         return;
      }
      // After a mobile string is backspaced below a mobile, Rows is still narrowed; the differing
      // count shows this and restores the full view.
      if (Rows.Count != View().Count) Show(Selected);
      // Digits too short for a mobile do not seek a name.
      if (typed.Trim() != "" && typed.Trim().All(char.IsDigit)) { Find.NotFound = false; Status = "A mobile: type 3 or more digits."; return; }
      // Seek gets the names in display order and the current index and returns the row to select.
      Index = Find.Seek(Rows.Select(r => r.Name).ToList(), Index);
      Status = Find.NotFound ? "No name starts with \"" + typed.Trim() + "\". Backspace takes a letter back; Esc clears." : "";
   }

   private List<PartyListRow> View()
   {
      IEnumerable<PartyListRow> q = _filter switch
      {
         LedgerFilter.Customers => _all.Where(r => r.Group == LedgerGroup.Customer),
         LedgerFilter.Suppliers => _all.Where(r => r.Group == LedgerGroup.Supplier),
         LedgerFilter.Accounts => _all.Where(r => r.PartyId is null),
         _ => _all,
      };
      // 欠我们的排前，我们欠的排后；不显示余额的排在最后。
      q = _byBalance
         ? q.OrderBy(r => r.BalanceLeftOut).ThenByDescending(r => r.Balance).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
         : q.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase);
      // Made a list so Show can narrow it further and search it with FindIndex.
      return q.ToList();
   }

   /// <summary>重排后找原先选中的行也只认卡片或散账户本人。</summary>
   private static bool Same(PartyListRow a, PartyListRow b) => a.PartyId is not null
      ? b.PartyId == a.PartyId
      : b.PartyId is null && a.AccountCode == b.AccountCode && a.Name == b.Name;

   private void Show(PartyListRow? keep)
   {
      var rows = View();
      var digits = Find.Text.Trim();
      // Keeps rows whose first or second phone holds the digits anywhere, compared ordinally.
      if (PartyPicker.MobileDigits(digits))
         rows = rows.Where(r => r.Phone.Contains(digits, StringComparison.Ordinal)
                                || r.Phone2.Contains(digits, StringComparison.Ordinal)).ToList();
      Rows.ReplaceAll(rows);
      Find.CountText = ListFind.Count(rows.Count, "ledger", "ledgers");
      var keepAt = keep is null ? -1 : rows.FindIndex(r => Same(r, keep));
      // A kept row that is gone falls back to the first row, e.g. after F10 filters it out; an
      // empty list gives -1.
      var at = rows.Count == 0 ? -1 : Math.Max(0, keepAt);
      // 下标没变时 Index 不会通知，这里自己刷新。
      if (at == Index) { OnPropertyChanged(nameof(Selected)); ShowPanes(); }
      else Index = at;
      var kind = _filter switch
      {
         LedgerFilter.Customers => "Customers · ",
         LedgerFilter.Suppliers => "Suppliers · ",
         LedgerFilter.Accounts => "Shop's own accounts · ",
         _ => "",
      };
      // E.g. "PARTY LIST · Suppliers · by balance".
      Title = "PARTY LIST · " + kind + (_byBalance ? "by balance" : "A to Z");
   }

   partial void OnIndexChanged(int value)
   {
      OnPropertyChanged(nameof(Selected));
      ShowPanes();
   }

   private void ShowPanes()
   {
      // Each call takes a new number; ActivityAsync drops its answer if a later call has taken
      // another.
      int seq = ++_paneSeq;
      // Cleared at once so the previous party's last bill does not stay on screen.
      CustomerStatus = "";
      var r = Selected;
      if (r is null) { AddressPane = StatusPane = ""; return; }
      var lead = new StringBuilder();
      lead.AppendLine(r.Name);
      if (r.PartyId is null)
         lead.AppendLine(r.Group == LedgerGroup.Cash ? "The cash in the drawer: the cash book."
                       : r.Group == LedgerGroup.Bank ? "The shop's bank account: the bank book."
                       : "One of the shop's own accounts.");
      if (r.Address != "") lead.AppendLine(r.Address);
      var phones = string.Join(", ", new[] { r.Phone, r.Phone2 }.Where(p => p != ""));
      if (phones != "") lead.AppendLine($"Mobile  {phones}");
      // Only the parts that are not empty are joined, e.g. "Area X  ·  Route Y" or just "Route Y".
      var places = string.Join("  ·  ", new[] { r.Area == "" ? "" : "Area " + r.Area, r.Route == "" ? "" : "Route " + r.Route }.Where(x => x != ""));
      if (places != "") lead.AppendLine(places);
      if (r.Gstin != "") lead.AppendLine($"GSTIN  {r.Gstin}  {GstStates.Label(r.StateCode)}");
      // TrimEnd drops the newline left by the last AppendLine.
      AddressPane = lead.ToString().TrimEnd();

      var money = new StringBuilder();
      money.AppendLine(r.GroupName);
      if (!r.BalanceLeftOut) money.AppendLine($"Balance  {r.BalanceDrCr}");
      if (r.Group == LedgerGroup.Customer && r.CreditLimit > 0) money.AppendLine($"Credit limit  {Inv.Inr(r.CreditLimit)}");
      StatusPane = money.ToString().TrimEnd();
      // Only real parties have activity to fetch; the task is not awaited so moving stays quick.
      if (r.PartyId is { } id) _ = ActivityAsync(id, seq);
   }

   private async Task ActivityAsync(Guid partyId, int seq)
   {
      try
      {
         var a = CostRule.ForViewer(await app.Queries.PartyActivityAsync(partyId), session);
         // Checked after the await: a later selection has taken over the panes.
         if (seq != _paneSeq) return;
         if (a.LeftOut)
         {
            CustomerStatus = "Last bill, last paid: Only the owner or a manager sees purchase costs.";
            return;
         }
         var bill = a.LastBillNo is null ? "Last bill  none"
            : $"Last bill  {a.LastBillNo}  {a.LastBillDate:dd-MM-yyyy}  ₹{Inv.Inr(a.LastBillTotal ?? 0)}";
         var paid = a.LastPaymentDate is null ? "Last paid  none"
            : $"Last paid  {a.LastPaymentDate:dd-MM-yyyy}  ₹{Inv.Inr(a.LastPaymentTotal ?? 0)}";
         CustomerStatus = bill + "\n" + paid;
      }
      catch (PrilarexException) { }
   }
}

/// <summary>名册里现金那一行。</summary>
public sealed record CashLedger(decimal? Balance)
{
   public string Name => "Cash";
   public string Phone => "";
   public string Area => "";
   public string LimitText => "";
   /// <summary>
   /// Positive is Dr, negative Cr, shown as its absolute value; e.g. -1500 gives Inr(1500) followed
   /// by " Cr", and a null balance gives an empty string.
   /// </summary>
   public string BalanceDrCr => Balance is null ? "" : Balance == 0 ? "0.00" : Inv.Inr(Math.Abs((decimal)Balance)) + " " + (Balance > 0 ? "Dr" : "Cr");
}
