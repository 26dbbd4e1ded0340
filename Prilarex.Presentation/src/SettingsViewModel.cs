/*
 * Backs a settings dialog: an index of pages, each page listing rows from a catalogue of setting
 * keys with labels and hints, all editing one store policy and one billing profile. LoadAsync
 * fetches both and takes a JSON snapshot, and Changed compares the live objects against that
 * snapshot, so LoadAsync is meant to run before any edit counts. KeyAsync routes each key to an
 * open save prompt first, then to the index, then to the open page. Saving checks bank details,
 * writes the policy, then the profile, then takes a new snapshot; a failure keeps the message and
 * the offending field so the dialog can lead back to it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Each row is a setting key, its caption and a hint; Visible lists these on the index and the
    /// search page, and ShowMissing looks up a failed key's label here to search for it.
    /// </summary>
    public static readonly (string Key, string Label, string Hint)[] Catalogue =
    [
        ("AskDate",                "Ask date on bill",                   "Cursor starts on the date, then the customer. Off = starts at customer/item."),
        ("AskParty",               "Ask customer on bill",               "Melrotro Prilarex asks for the customer's mobile or name. Off = cash bill, cursor goes straight to items."),
        ("DefaultQty",             "Default sale quantity",              "1 = scanning adds 1 without asking. 0 = always ask quantity."),
        ("AskFreeQty",             "Ask free quantity after Qty",        "Enter in Qty goes to Free; Enter in Free goes to the next row."),
        ("MergeSameItem",          "Add to same line on repeat scan",    "Scanning the same item again increases quantity on the last line."),
        ("ConfirmSave",            "Ask 'Save bill?'",                   "Melrotro Prilarex asks to confirm before saving."),
        ("AllowNegativeStock",     "Allow billing beyond stock",         "On by default: the bill warns (orange) and stock goes below zero; cost is corrected when the purchase is entered. Off = such a bill is refused."),
        ("RoundOffStep",           "Bill round off",                     "1 = nearest rupee, 0.5, or 0 for no rounding."),
        ("EnableBatches",          "Batches",                            "Track batch numbers (MRP lots) for items marked 'batch'."),
        ("EnableExpiry",           "Expiry dates",                       "Ask expiry for batch items and show near-expiry report."),
        ("PurchaseTwoDiscounts",   "Purchase: two discounts (Dis 1 %, Dis 2 %)", "Purchase entry asks Dis 1 % then Dis 2 % (taken off what Dis 1 leaves), as suppliers' bills print them, and the item grid shows MRP after the item. On for shops set up on 1.4.3. Off = one discount, as before."),
        ("EnableSchemes",          "Schemes",                            "Buy X get Y free on items."),
        ("EnableLoyalty",          "Loyalty points",                     "Customers earn points; redeem at billing."),
        ("LoyaltyRupeesPerPoint",  "₹ per point earned",                 "e.g. 100 = 1 point per ₹100."),
        ("LoyaltyPointValue",      "₹ value of 1 point",                 "Used when redeeming."),
        ("LoyaltyExpiryMonths",    "Points expire after (months)",       ""),
        ("EnableDelivery",         "Home delivery",                      "Record delivery address and status."),
        ("CashierMaxDiscountPercent", "Cashier discount limit %",        "Above this needs manager PIN."),
        ("CashierCanOverridePrice","Cashier can change rate",            "Off = manager PIN needed."),
        ("CashierCanReturn",       "Cashier can take returns",           ""),
        ("CashierReturnDays",      "Cashier return window (days)",       "Older bills need manager PIN."),
        ("CashierModifyLimit",     "Cashier Modify Bill limit (₹)",      "A cashier's change to a bill above this (old or new total) is saved at once and shown to the owner to review. The counter is never stopped."),
        ("CashierBalances",        "Cashier sees balances while billing", "The cash in hand and each customer's balance (Dr / Cr) on the sale bill: the ledger list, the customer panel, the bill box. Hide all balances, the start for every shop; Hide cash and bank only; or Show all. A manager and the owner always see every balance."),
        ("PrintFormat",            "Bill layout",                        "Thermal 58 or 80 mm with totals and amount in words, or as before (1.4.1), A5 GST invoice or A4 GST invoice (also in Printer setup, Ctrl+F11)."),
        ("PrintB2bOnA4",           "A4 GST invoice for a customer with a GSTIN", "On: a bill for a customer with a GSTIN prints as the A4 GST invoice; other bills print in the bill layout. The A4 printer is chosen in Printer setup (Ctrl+F11)."),
        ("PrintRsForRupee",        "Print Rs. in place of ₹",            "For a bill printer that prints ₹ as a dot. A printer on Windows' Generic / Text Only driver prints Rs. (and no QR) without this."),
        ("PrintAfterSave",         "Print after save",                   ""),
        ("OpenDrawerOnCash",       "Open cash drawer on cash bill",      "Drawer connected to the receipt printer."),
        ("BillTerms1",             "Bill terms, line 1",                 "Numbered, above E.&O.E., on the rolls with totals and the A4 / A5 GST invoices (a roll as before prints none). Blank = left out."),
        ("BillTerms2",             "Bill terms, line 2",                 ""),
        ("BillTerms3",             "Bill terms, line 3",                 ""),
        ("BillTerms4",             "Bill terms, line 4",                 ""),
        ("ReceiptFooter",          "Bill footer (thank-you line)",       "The last line of every bill."),
        ("ScalePort",              "Weighing scale port",                "e.g. COM3. Blank = no scale."),
        ("BackupFolder",           "Extra backup copy to",               "USB drive or network folder, e.g. E:\\PrilarexBackup."),
        ("BackupKeep",             "Keep backups (count)",               ""),
        ("UpiId",                  "UPI ID",                             "The shop's UPI ID for payments, for example shopname@okbank. Blank: none."),
        ("BankName",               "Bank name",                          "The bank of the shop's account, for customers paying by bank transfer."),
        ("BankAddress1",           "Bank address, line 1",               "The branch."),
        ("BankAddress2",           "Bank address, line 2",               ""),
        ("BankAccountNo",          "Account number",                     "9 to 18 digits, as on the passbook or cheque book."),
        ("BankIfsc",               "IFSC",                               "11 letters and digits, printed on the cheque book (for example ABCD0123456)."),
        ("BankSwift",              "SWIFT code",                         "Only for payments from abroad. Blank: none."),
        ("ShowHindi",              "Show Hindi beside captions",         "Menus, the main menu and screen titles show the Hindi beside the English; English stays first. On for a shop set up on 1.4.3 or later. A computer where the अ/A button was pressed keeps its own choice."),
    ];

    public IReadOnlyList<SetupPage> IndexPages => ControlRoom.Index;

    /// <summary>
    /// Null means the index is showing; OnPageChanged raises Visible and Heading, which are
    /// computed and so need a manual notice.
    /// </summary>
    [ObservableProperty] private SetupPage? _page;
    /// <summary>
    /// Only IndexKey and OpenPage move this; IndexKey clamps it between 0 and the last index page.
    /// </summary>
    [ObservableProperty] private int _indexRow;
    /// <summary>
    /// While set, every key goes to the prompt and the dialog takes no other key.
    /// </summary>
    [ObservableProperty] private SaveChangesPrompt? _prompt;

    // The settings as they were when loaded or last saved; Changed compares against them.
    private string _policySaved = "", _profileSaved = "";

    public const string NotSavedYet =
        "Changes not saved yet. Ctrl+W on a page saves them; Esc here asks whether to save.";

    /// <summary>
    /// The field key from the last failed save, or empty; ShowMissing uses it to find the page
    /// holding that field.
    /// </summary>
    public string Missing { get; private set; } = "";

    /// <summary>
    /// When set, the dialog stands for that one page: Esc then asks to save and closes instead of
    /// going back to the index. Setting null also clears Page.
    /// </summary>
    public string? Only { get => _only; set { _only = value; Page = value is null ? null : ControlRoom.Page(value); } }

    /// <summary>What is on the screen now: the control room, or the open page with its letter.
    /// A page without a letter shows its title alone.</summary>
    public string Heading => Page is null ? "CONTROL ROOM"
        : Page.Letter is { } s ? $"CONTROL ROOM  ›  {s}  {Page.Title}" : Page.Title;

    /// <summary>
    /// Stays false until Snap has run, because a serialized object is never an empty string.
    /// Comparing JSON text means an edit that is put back to its old value counts as unchanged.
    /// </summary>
    public bool Changed => _policySaved != ""
        && (JsonSerializer.Serialize(Policy) != _policySaved || JsonSerializer.Serialize(Profile) != _profileSaved);

    /// <summary>The dialog is finished: nothing changed, the changes were saved, or the owner
    /// let them go.</summary>
    public event System.Action? Done;

    /// <summary>A page that stands for another screen was opened; the screen named is to be
    /// shown.</summary>
    public event System.Action<string>? Open;

    /// <summary>A save went through, so anything open that already loaded settings should load
    /// them again.</summary>
    public event System.Action? SettingsSaved;

    /// <summary>
    /// Called after a load and after a successful save; these strings are both the baseline for
    /// Changed and the copy Discard restores from.
    /// </summary>
    private void Snap()
    {
        _policySaved = JsonSerializer.Serialize(Policy);
        _profileSaved = JsonSerializer.Serialize(Profile);
    }

    /// <summary>
    /// Deserializing gives fresh objects, so edits made to the current instances are dropped rather
    /// than undone one by one.
    /// </summary>
    private void Discard()
    {
        if (_policySaved == "") return; // nothing was ever loaded
        Policy = JsonSerializer.Deserialize<StorePolicy>(_policySaved) ?? new();
        Profile = JsonSerializer.Deserialize<BillingProfile>(_profileSaved) ?? new();
    }

    /// <summary>Opening a page moves the index to it and clears the status and the missing
    /// caption; a page that stands for another screen only asks for that screen.</summary>
    public void OpenPage(SetupPage p, string search = "")
    {
        // Leaves IndexRow as it was if the page is not in the index.
        for (int i = 0; i < IndexPages.Count; i++) if (IndexPages[i] == p) IndexRow = i;
        Status = ""; Missing = "";
        // Such a page only raises Open; Page and Search stay as they were.
        if (p.Opens is { } other) { Open?.Invoke(other); return; }
        // Search is set before Page so that a page opened from ShowMissing or a typed letter
        // starts already filtered.
        Search = search;
        Page = p;
    }

    /// <returns>false when the key was not this dialog's to take, so the caller can still
    /// handle it.</returns>
    public async Task<bool> KeyAsync(KeyInput k)
    {
        if (Prompt is { } asking)
        {
            // A key the prompt does not answer is still swallowed, so nothing behind the prompt
            // reacts to it.
            if (asking.Answer(k) is { } answer) await AnswerAsync(answer);
            return true;
        }
        if (Page is null) return IndexKey(k);

        // && binds tighter than ||: unmodified Page Down, or Ctrl+W. The save result is not needed
        // here, since a failure already shows in Status and Missing.
        if (k.Key == K.PageDown && k.Mods == 0 || k.Key == K.Char && k.Ctrl && k.Ch == 'W') { await SaveAsync(); return true; }
        // Any other key on a page is left to the caller, for example for typing into a field.
        if (k.Key != K.Esc) return false;

        if (Only is not null) Ask();
        else
        {
            // Esc on a page goes back to the index; the changes stay until saved or dropped.
            Page = null;
            if (Changed) Status = NotSavedYet;
        }
        return true;
    }

    /// <summary>
    /// With nothing changed the dialog closes at once, without a prompt.
    /// </summary>
    private void Ask()
    {
        if (Changed) Prompt = new SaveChangesPrompt();
        else Done?.Invoke();
    }

    public async Task AnswerAsync(SaveAnswer answer)
    {
        // Cleared first so that keys after the answer reach the page or index again.
        Prompt = null;
        switch (answer)
        {
            case SaveAnswer.Yes:
                if (await SaveAsync()) Done?.Invoke();
                else if (Page is null) ShowMissing();
                break;
            // Any answer other than Yes and Quit only closes the prompt and leaves the dialog open
            // with its changes.
            case SaveAnswer.Quit:
                Discard(); Status = ""; Done?.Invoke();
                break;
        }
    }

    /// <summary>A save that failed on a caption opens the page holding it, or searches for its
    /// label, and keeps the complaint on the screen.</summary>
    private void ShowMissing()
    {
        // Kept aside because OpenPage clears both Status and Missing.
        string field = Missing, message = Status;
        if (field == "") return;
        // The first index page whose rows include the key wins.
        SetupPage? p = IndexPages.FirstOrDefault(p => ControlRoom.Rows(p).Any(r => r.Key == field));
        if (p is not null) OpenPage(p);
        else if (ControlRoom.Page("search") is { } find && Catalogue.Where(c => c.Key == field).Select(c => c.Label).FirstOrDefault() is { } label)
            OpenPage(find, label);
        Missing = field; Status = message;     // OpenPage cleared the complaint once
    }

    private bool IndexKey(KeyInput k)
    {
        // For example with 5 pages, last is 4: Down from row 4 stays at 4, Up from row 0 stays at
        // 0.
        int last = IndexPages.Count - 1;
        switch (k.Key)
        {
            case K.Up: IndexRow = System.Math.Max(0, IndexRow - 1); return true;
            case K.Down: IndexRow = System.Math.Min(last, IndexRow + 1); return true;
            case K.Home or K.PageUp: IndexRow = 0; return true;
            case K.End or K.PageDown: IndexRow = last; return true;
            case K.Enter: OpenPage(IndexPages[IndexRow]); return true;
            case K.Esc: Ask(); return true;
            // A printable, non-space character with no Ctrl or Alt first tries a page's own
            // letter; otherwise it opens the search page seeded with that character. Either way
            // the key is taken.
            case K.Char when !k.Ctrl && !k.Alt && !char.IsControl(k.Ch) && k.Ch != ' ':
                if (ControlRoom.ByLetter(k.Ch) is { } hit) OpenPage(hit);
                else if (ControlRoom.Page("search") is { } find) OpenPage(find, k.Ch.ToString());
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Supplies the queries that load and save the settings and the setup service that saves the
    /// policy.
    /// </summary>
    private readonly AppServices _app;
    /// <summary>
    /// Passed with every save.
    /// </summary>
    private readonly Session _session;
    public SettingsViewModel(AppServices app, Session session)
    {
        _app = app; _session = session;
        // Placeholders until LoadAsync; Changed stays false meanwhile because no snapshot exists.
        _policy = new StorePolicy();
        _profile = new BillingProfile();
    }

    [ObservableProperty] private StorePolicy _policy;
    [ObservableProperty] private BillingProfile _profile;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _status = "";
    /// <summary>
    /// Backing field for Only, whose setter also sets Page.
    /// </summary>
    private string? _only;

    /// <summary>The rows of the open page, or the whole catalogue on the index and the search
    /// page, filtered by the search text.</summary>
    public IEnumerable<(string Key, string Label, string Hint)> Visible
        => (Page is { } p && p.Id != "search" ? ControlRoom.Rows(p) : Catalogue)
           .Where(c => Search.Trim() == ""
                       || c.Label.Contains(Search, System.StringComparison.OrdinalIgnoreCase)
                       || c.Hint.Contains(Search, System.StringComparison.OrdinalIgnoreCase));

    public async Task LoadAsync()
    {
        var s = await _app.Queries.ShellAsync();
        Policy = s.Policy;
        // No stored profile, or JSON that reads as null, gives a fresh profile with its defaults.
        Profile = s.BillingProfileJson is { } j ? JsonSerializer.Deserialize<BillingProfile>(j) ?? new() : new();
        Snap();
    }

    public async Task<bool> SaveAsync()
    {
        // Cleared so an earlier failure's field does not outlive this attempt.
        Missing = "";
        try
        {
            BankDetails.Check(Policy);
            // The policy is written before the profile; if the profile save then throws, the
            // policy stays written but no snapshot is taken, so Changed still reports the edits.
            await _app.Setup.SavePolicyAsync(_session, Policy);
            await _app.Queries.SaveBillingProfileAsync(_session, JsonSerializer.Serialize(Profile));
            Status = "Saved. New bills use these settings.";
            Snap();
            // Raised only after the snapshot, so a listener that reads the settings sees them as
            // saved.
            SettingsSaved?.Invoke();
            return true;
        }
        catch (PrilarexException ex) { Status = ex.Message; Missing = ex.Field ?? ""; return false; }
    }

    /// <summary>
    /// Hooks generated by the toolkit's ObservableProperty, run after Page or Search changes.
    /// </summary>
    partial void OnPageChanged(SetupPage? value) { OnPropertyChanged(nameof(Visible)); OnPropertyChanged(nameof(Heading)); }
    partial void OnSearchChanged(string value) => OnPropertyChanged(nameof(Visible));
}
