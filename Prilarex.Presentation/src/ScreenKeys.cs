/*
 * Builds the fixed keyboard map for every screen, as read-only KeyTable values made of ScreenKey
 * entries that pair an action id and label with one or more Chord values. Shared entries such as
 * the help, back and paging keys are built once and placed in many tables. Static readonly fields
 * initialize top to bottom, so each shared entry sits above the first table that uses it; a table
 * moved above one of its parts would hold null. The small private helpers at the end build the
 * chords and entries, and the Tables property indexes all the tables by name.
 */
using System.Collections.Generic;
using System.Linq;

namespace Prilarex.Presentation;

/// <summary>
/// The keys each screen answers: an id the screen acts on, the action's label, and the
/// default chords. The screen owns the action (e.g. `modify` means Edit here, Modify-bill
/// there). <see cref="Key"/> gives the label its chord; an <see cref="Also"/> owns the
/// label when reached another way.
/// </summary>
public static class ScreenKeys {
    /// <summary>
    /// The id behind ListKeys, ListKeysAlt and KeysKey; the Keys table itself leaves it out and
    /// offers only Esc.
    /// </summary>
    public const string AllKeys = "keys";
    /// <summary>
    /// Used only by the shared Esc entry, which every table except Global and Home includes.
    /// </summary>
    public const string Back = "back";

    /// <summary>
    /// One id can carry a different label per table: New is "New" in Items, "New sale" in BillList
    /// and "New supplier / item" in Purchase.
    /// </summary>
    public const string New = "new";
    /// <summary>
    /// Only Items and Stock use Edit; BillList and Document use Modify for their edit action.
    /// </summary>
    public const string Edit = "edit";
    public const string Open = "open";
    /// <summary>
    /// Items and BillList list Search twice, F5 labelled "Index" and Shift+/ labelled "Search";
    /// Stock has only the Shift+/ entry.
    /// </summary>
    public const string Search = "search";
    public const string All = "all";
    public const string BalanceOnly = "balance-only";
    public const string Page = "page";
    public const string Ledger = "ledger";
    public const string OldRate = "old-rate";
    public const string Removed = "removed";
    public const string Adjust = "adjust";
    public const string Remove = "remove";
    public const string Labels = "labels";
    public const string Print = "print";
    public const string Dates = "dates";
    public const string Audit = "audit";
    public const string Modify = "modify";
    public const string Save = "save";
    public const string Choose = "choose";
    public const string DoIt = "do-it";
    public const string Cancel = "cancel";
    public const string ReturnBill = "return-bill";
    public const string Share = "share";
    public const string PartyList = "party-list";
    public const string NewParty = "new-party";
    public const string Space = "space";
    /// The Confirm key: confirms a match in the bank
    /// reconciliation screen; Settle (S) settles a UPI one.
    public const string Confirm = "confirm";
    /// <summary>
    /// Bank binds this to a plain S with no modifier, built with the Chord constructor because no
    /// helper makes an unmodified letter.
    /// </summary>
    public const string Settle = "settle";
    public const string LoadRack = "load-rack";
    public const string Day = "day";
    public const string Week = "week";
    public const string Month = "month";
    public const string Today = "today";
    public const string DayBook = "daybook";
    public const string BillKeys = "bill-keys";
    public const string PrintAs = "print-as";
    public const string Add = "add";
    public const string ChoosePrinter = "choose-printer";
    public const string Detail = "detail";
    public const string Next = "next";
    public const string Previous = "previous";
    /// F7 on a user's card: the sign-ins of the last days.
    public const string LoginHistory = "login-history";

    /// F8 on a user's card: the operator's powers.
    public const string Powers = "powers";

    /// <summary>
    /// Declared above Items, Stock and BillList, which use it; declared below them it would still
    /// be null when they are built.
    /// </summary>
    static readonly Chord Question = new(K.Question, Mods.Shift); // keyboards send '?' as Shift+/
    /// <summary>
    /// Placed in most screen tables; Global and Home use KeysKey instead, and SaleBill gives
    /// Ctrl+F1 its own BillKeys id.
    /// </summary>
    static readonly ScreenKey ListKeys = Key(AllKeys, "All keys", Ctrl(K.F1));
    // Alt+F1 reads the same as Ctrl+F1.
    static readonly ScreenKey ListKeysAlt = Also(AllKeys, "All keys", Alt(K.F1));
    /// <summary>
    /// Built with Key under the Back id, so Esc is listed as the screen's own Back action in each
    /// table that includes it.
    /// </summary>
    static readonly ScreenKey Esc = Key(Back, "Back", F(K.Esc));
    /// <summary>
    /// A single entry holding both chords under the Page id; Document does not include it and uses
    /// PageUp and PageDown for Previous and Next bill.
    /// </summary>
    static readonly ScreenKey Pages =
        Key(Page, "Page", F(K.PageUp), F(K.PageDown));

    // The menu keys: not per screen but everywhere, so they live in Global.
    static readonly ScreenKey CompanyKey = Key("company", "Company", F(K.F1));

    /// <summary>
    /// Menu entries use literal ids rather than the constants above, and some differ from their
    /// labels: Party is "partylist" and User is "logout".
    /// </summary>
    static readonly ScreenKey ItemKey = Key("items", "Item", Ctrl('I'));
    static readonly ScreenKey PartyKey = Key("partylist", "Party", Ctrl('L'));
    static readonly ScreenKey UserKey = Key("logout", "User", Ctrl('U'));
    /// <summary>
    /// Same id, label and chord as ListKeys, built as a separate instance for the Global and Home
    /// lists.
    /// </summary>
    static readonly ScreenKey KeysKey = Key(AllKeys, "All keys", Ctrl(K.F1));
    static readonly ScreenKey CalendarKey = Key("calendar", "Calendar", Ctrl(K.F10));
    static readonly ScreenKey PrinterKey = Key("printer", "Printer", Ctrl(K.F11));
    static readonly ScreenKey SaleKey = Key("sale", "Sale", Alt('N'));
    /// <summary>
    /// Two chords on one entry, so Alt+M and Ctrl+F3 both reach the bill list.
    /// </summary>
    static readonly ScreenKey ModifyKey = Key("billlist", "Modify bill", Alt('M'), Ctrl(K.F3));
    static readonly ScreenKey PurchaseKey = Key("purchase", "Purchase", Alt('P'));
    static readonly ScreenKey ReceiptKey = Key("receipt", "Receipt", Alt('U'));
    static readonly ScreenKey VouchersKey = Key("vouchers", "Vouchers", Alt('V'));
    // Alt+O is Outstanding everywhere.
    static readonly ScreenKey OutstandingKey = Key("menu:outstandings", "Outstanding", Alt('O'));
    static readonly ScreenKey TouchKey = Key("touch", "Touch", Alt('T'));
    /// <summary>
    /// SaleBill lists its own "calculator" entry on the same F12 chord.
    /// </summary>
    static readonly ScreenKey CalculatorKey = Key("calculator", "Calculator", F(K.F12));
    static readonly ScreenKey NarrationKey = Key("narration", "Narration", Ctrl(K.F12));
    static readonly ScreenKey ExitKey = Key("exit", "Exit", Ctrl('Q'));
    // The alternate chords: old habits that keep working.
    static readonly ScreenKey[] OldHabits = {
        Also("sale", "Sale (counter sale)", Alt('A')), Also("parties-c", "Customer list", Alt('L')),
        Also("calendar", "Calendar", Shift(K.F12)), Also("switchover", "Switch over", Ctrl('J')),
        Also("billstatus", "Bill status", Ctrl(K.F9)), Also("billprofit", "Bill profit", Ctrl(K.F7)),
        Also("counter-challan", "Counter challan", Alt(K.Insert)), Also("challan", "Sale challan", Alt('C'))
    };
    /// <summary>
    /// Concat keeps order: the Key entries come first and the OldHabits Also entries follow;
    /// ToArray fixes the result when the class initializes.
    /// </summary>
    public static readonly KeyTable Global = new("From any screen", new List<ScreenKey> {
        SaleKey, ModifyKey, PurchaseKey, ItemKey, PartyKey, ReceiptKey, VouchersKey,
        OutstandingKey, TouchKey, UserKey, KeysKey, CalendarKey, PrinterKey, CalculatorKey,
        NarrationKey, ExitKey }.Concat(OldHabits).ToArray());
    /// <summary>
    /// Ids and labels come from HomePanel, except the F3 id, which is the literal "settings:search"
    /// beside HomePanel's label.
    /// </summary>
    static readonly ScreenKey[] PanelKeys = {
        Also(HomePanel.About.Screen, "About", F(K.F2)),
        Also("settings:search", HomePanel.FindSetting.Label, F(K.F3)),
        Also(HomePanel.Restore.Screen, HomePanel.Restore.Label, F(K.F4)) };

    /// <summary>
    /// Holds the same menu entries as Global plus CompanyKey on F1 first, then OldHabits and, last,
    /// the panel keys on F2 to F4.
    /// </summary>
    public static readonly KeyTable Home = new("Main screen", new List<ScreenKey> {
        CompanyKey, ItemKey, PartyKey, UserKey, KeysKey, CalendarKey, PrinterKey,
        SaleKey, ModifyKey, PurchaseKey, ReceiptKey, VouchersKey, OutstandingKey,
        TouchKey, CalculatorKey, NarrationKey, ExitKey }.Concat(OldHabits).Concat(PanelKeys).ToArray());

    /// <summary>
    /// Only Items and Stock add ListKeysAlt, so Alt+F1 opens the key list just on these two
    /// screens.
    /// </summary>
    public static readonly KeyTable Items = new("Item master", new ScreenKey[] {
        Key(New, "New", F(K.F2)), Key(Edit, "Modify", F(K.F3), F(K.Enter)),
        Key(Ledger, "Item register", F(K.F4)), Key(Search, "Index", F(K.F5)), Key(Search, "Search", Question),
        Key(OldRate, "Old rate", F(K.F6)), Key(All, "All", F(K.F7)), Key(Removed, "Removed", F(K.F9)),
        Key(BalanceOnly, "Only in stock", F(K.F10)), Key(Adjust, "Add/less stock", F(K.Insert)),
        Key(Remove, "Remove", F(K.Delete)), Key(Labels, "Label", F(K.Plus)),
        Pages, ListKeys, ListKeysAlt, Esc });

    /// <summary>
    /// Ledger appears twice: the Key entry on F5 and Enter gives "Stock ledger", and the Also entry
    /// on F4 keeps the "Item register" label Items uses.
    /// </summary>
    public static readonly KeyTable Stock = new("Current stock", new ScreenKey[] {
        Key(Ledger, "Stock ledger", F(K.F5), F(K.Enter)), Also(Ledger, "Item register", F(K.F4)),
        Key(New, "New item", F(K.F2)), Key(Edit, "Modify item", F(K.F3)), Key(Search, "Search", Question),
        Key(All, "All", F(K.F7)), Key(BalanceOnly, "Only in stock", F(K.F10)),
        Key(Adjust, "Add/less stock", F(K.Insert)),
        Pages, ListKeys, ListKeysAlt, Esc });

    /// <summary>
    /// Two chords per entry on Detail (F2, Tab) and Modify (Insert, F8); there is no Alt+F1 twin
    /// here.
    /// </summary>
    public static readonly KeyTable BillList = new("Bill list", new ScreenKey[] {
        Key(Open, "Next box / open bill", F(K.Enter)),
        Key(Detail, "Detail", F(K.F2), F(K.Tab)),
        Key(New, "New sale", F(K.F3)), Key(Modify, "Edit", F(K.Insert), F(K.F8)),
        Key(Search, "Index", F(K.F5)), Key(Search, "Search", Question), Key(All, "All days", F(K.F7)),
        Key(Audit, "Audit", F(K.F9)), Key(Print, "Print", F(K.F10)),
        Pages, ListKeys, Esc });

    // The saved-bill document: arrows choose, Enter does it.
    public static readonly KeyTable Document = new("Saved bill", new ScreenKey[] {
        Key(Choose, "Choose action", F(K.Left), F(K.Right)),
        Key(DoIt, "Do it", F(K.Enter)),
        Key(Next, "Next bill", F(K.PageDown)), Key(Previous, "Previous bill", F(K.PageUp)),
        Key(Detail, "Detail", F(K.F2)), Key(Modify, "Modify", F(K.F3)),
        Key(Print, "Print/reprint", F(K.F10)), Key(PrintAs, "Print once as A4/A5/thermal", Alt('P')),
        Key(Cancel, "Cancel bill", Alt('C')), Key(ReturnBill, "Return", Alt('R')),
        Key(Share, "WhatsApp", Alt('S')),
        ListKeys, Esc });

    /// <summary>
    /// The In entries reuse chords that top-level entries already hold, such as F2, F4 and F3;
    /// their place text tells which holder answers.
    /// </summary>
    public static readonly KeyTable Report = new("Report", new ScreenKey[] {
        Key(Open, "Open", F(K.Enter)),
        Key(Dates, "Dates", F(K.F2)), Key(Ledger, "Ledger", F(K.F4)),
        Key(All, "All", F(K.F7)), Key(BalanceOnly, "Balance only", F(K.F10)),
        Key(Print, "Print/Excel", Alt('P')),
        Pages, ListKeys, Esc,
        In("in a register", "bills", "Bills", F(K.F6)),
        In("in a register", Print, "Print", F(K.F3)),
        In("in a ledger or an entry book", "narration", "Narration", F(K.F4)),
        In("in a party's ledger", "bills-due", "Bills due", F(K.F5)),
        In("in an entry book", "entered-by", "Entered by", F(K.F9)),
        In("in an entry book", "item-lines", "Items", F(K.F11)),
        In("on Unchecked vouchers", "tick", "Tick / untick", F(K.F2), F(K.Plus)),
        In("on Unchecked vouchers", "next-user", "Next user", F(K.F9)),
        // The menu habits: Alt+D goes to the dates too; Alt+O moved to Global.
        Also(Dates, "Dates", Alt('D')) });

    /// <summary>
    /// Each entry's id is the voucher kind itself, on F2 through F8 in the order listed.
    /// </summary>
    public static readonly KeyTable VoucherMenu = new("All vouchers", new ScreenKey[] {
        Key("payment", "Payment", F(K.F2)), Key("receipt", "Receipt", F(K.F3)),
        Key("journal", "Journal", F(K.F4)), Key("debit-note", "Debit note", F(K.F5)),
        Key("credit-note", "Credit note", F(K.F6)), Key("contra", "Contra", F(K.F7)),
        Key("expense", "Expense", F(K.F8)),
        ListKeys, Esc });

    /// <summary>
    /// Shared by VoucherParty, VoucherExpense and VoucherContra, so End, Ctrl+W and PageDown save
    /// in all three.
    /// </summary>
    static readonly ScreenKey SaveVoucher =
        Key(Save, "Save", F(K.End), Ctrl('W'), F(K.PageDown));

    // F10 is the habit other screens' save uses.
    static readonly ScreenKey SaveVoucherF10 = Also(Save, "Save", F(K.F10));

    /// <summary>
    /// Space here both selects a bill and changes the mode, unlike VoucherExpense, where it only
    /// changes the mode.
    /// </summary>
    public static readonly KeyTable VoucherParty = new("Receipt / payment", new ScreenKey[] {
        Key(PartyList, "Party list", F(K.F1)), Key(NewParty, "New party", F(K.F2)),
        Key(Ledger, "Ledger", F(K.F4)), Key(Space, "Select bill / change mode", F(K.Space)),
        SaveVoucher, SaveVoucherF10, ListKeys, Esc });

    // Space only changes the mode here: the rows under Expense are the accounts to
    // debit, not bills to select.
    public static readonly KeyTable VoucherExpense = new("Expense", new ScreenKey[] {
        Key(Space, "Change mode", F(K.Space)), SaveVoucher, SaveVoucherF10, ListKeys, Esc });

    /// <summary>
    /// Contra offers only saving, the key list and Back.
    /// </summary>
    public static readonly KeyTable VoucherContra = new("Contra", new ScreenKey[] { SaveVoucher, SaveVoucherF10, ListKeys, Esc });

    /// <summary>
    /// The In entry carries its place text, so Enter is listed as loading the rack only in the Rack
    /// box.
    /// </summary>
    public static readonly KeyTable Count = new("Physical stock count", new ScreenKey[] {
        // The Rack box's Enter loads the rack.
        In("in the Rack box", LoadRack, "Load the rack", F(K.Enter)),
        Key(Save, "Post count", Ctrl('W')), ListKeys, Esc });

    /// <summary>
    /// The Save id is labelled "Close day" here; the label, not the id, tells the screen's meaning.
    /// </summary>
    public static readonly KeyTable DayClose = new("Day closing", new ScreenKey[] {
        Key(Save, "Close day", Ctrl('W'), F(K.PageDown)), ListKeys, Esc });

    /// <summary>
    /// Same three save chords as SaveVoucher, but as its own entry in a different order.
    /// </summary>
    public static readonly KeyTable ShopDetails = new("Shop details", new ScreenKey[] {
        Key(Save, "Save", Ctrl('W'), F(K.End), F(K.PageDown)), ListKeys, Esc });

    /// <summary>
    /// Saves on Ctrl+W or PageDown, without the End chord.
    /// </summary>
    public static readonly KeyTable Settings = new("Control Room", new ScreenKey[] {
        Key(Save, "Save", Ctrl('W'), F(K.PageDown)), ListKeys, Esc });

    /// <summary>
    /// Support, Deliveries and Info each hold only ListKeys and Esc.
    /// </summary>
    public static readonly KeyTable Support = new("Support", new ScreenKey[] { ListKeys, Esc });

    // PgDn adds a user or changes a PIN.
    public static readonly KeyTable Users = new("Users & PINs", new ScreenKey[] {
        Key(Save, "Add user / Change PIN", F(K.PageDown)),
        Key(LoginHistory, "Login history", F(K.F7)),
        Key(Powers, "Operator powers", F(K.F8)),
        ListKeys, Esc });

    /// <summary>
    /// Enter confirms a match; plain S, with no modifier, settles.
    /// </summary>
    public static readonly KeyTable Bank = new("Bank reconciliation", new ScreenKey[] {
        Key(Confirm, "Confirm match", F(K.Enter)),
        Key(Settle, "Settle UPI", new Chord(K.Char, Mods.None, 'S')),
        ListKeys, Esc });

    public static readonly KeyTable Deliveries = new("Home delivery orders", new ScreenKey[] { ListKeys, Esc });

    /// <summary>
    /// PageDown posts only the part the cursor is in, not the whole screen.
    /// </summary>
    public static readonly KeyTable Opening = new("Opening stock and balances", new ScreenKey[] {
        Key(Save, "Post the part the cursor is in", F(K.PageDown)), ListKeys, Esc });

    /// <summary>
    /// The Plus twin for Space is built with new Chord(K.Plus) directly, giving the same chord
    /// F(K.Plus) would build.
    /// </summary>
    public static readonly KeyTable PurchaseReturn = new("Purchase return", new ScreenKey[] {
        Key("bills", "Supplier's bills", F(K.F1)), Key(Space, "All of an item", F(K.Space)),
        Key("reason", "Reason", F(K.Enter)), Key(Save, "Save debit note", Ctrl('W'), F(K.End)),
        ListKeys, Esc,
        Also("move", "Move in a list or the items", F(K.Up), F(K.Down)),
        Also(Space, "All of an item", new Chord(K.Plus)),
        Also("clear", "Clear the quantity typed", F(K.Backspace)) });

    /// <summary>
    /// OldRate and "mfg" are built with the constructor, passing true like Key but also a place
    /// text, which the In helper never combines.
    /// </summary>
    public static readonly KeyTable Purchase = new("Purchase", new ScreenKey[] {
        Key("list", "Supplier / item list", F(K.F1)), Key("suppliers", "Suppliers", Ctrl('L')),
        Key(New, "New supplier / item", F(K.F2)), Key(Space, "Change pack unit", F(K.Space)),
        Key(Next, "Next box / item list", F(K.Enter)), Key("line-done", "Line done / Save", F(K.End)),
        Key("freight", "Freight / paid now", Ctrl('W')), Key("delete-line", "Delete line", F(K.Delete), Ctrl('D')),
        new ScreenKey(OldRate, "Last purchases", new[] { F(K.F6) }, true, "on an item's line"),
        new ScreenKey("mfg", "Mfg date", new[] { Ctrl('M') }, true, "on an item's line"),
        Key("supplier-gst", "Supplier's GST figures", Ctrl('G')),
        Key("import", "Import supplier's bill", Alt('I')),
        // Ctrl+Z puts back the item line just removed.
        ListKeys, Esc, Also("move", "Move in a list; Up on the item box goes back to the lines", F(K.Up), F(K.Down)),
        Also("undo", "Put back the line just removed", Ctrl('Z')),
        In("in the supplier list", "party-edit", "Change the supplier", F(K.F3)),
        In("in the supplier list", "party-ledger", "The supplier's ledger", F(K.F4)),
        In("in the supplier list", "party-sort", "Top ordering / by name", F(K.F5)),
        In("in the supplier list", "party-all", "All", F(K.F7)),
        In("in the supplier list", "party-bills", "Unpaid bills (O/S)", F(K.F8)),
        In("in the supplier list", "party-balance", "Balance only", F(K.F10)),
        In("in the supplier list", "party-area", "One area", Alt('S')),
        In("in the supplier list", Page, "Page", F(K.PageUp), F(K.PageDown)) });

    /// <summary>
    /// Only the key list and Back.
    /// </summary>
    public static readonly KeyTable Info = new("Information", new ScreenKey[] { ListKeys, Esc });

    // Arrows choose and Enter does it.
    public static readonly KeyTable SubMenu = new("Report menu", new ScreenKey[] {
        Key(Choose, "Choose", F(K.Up), F(K.Down)), Also(Choose, "First / last entry", F(K.Home), F(K.End)),
        Key(Open, "Open", F(K.Enter)),
        ListKeys, Esc });

    /// <summary>
    /// Each entry pairs opposite keys: Left and Right step a day, Up and Down a week, PageUp and
    /// PageDown a month.
    /// </summary>
    public static readonly KeyTable Calendar = new("Calendar", new ScreenKey[] {
        Key(Day, "Day", F(K.Left), F(K.Right)), Key(Week, "Week", F(K.Up), F(K.Down)),
        Key(Month, "Month", F(K.PageUp), F(K.PageDown)), Key(Today, "Today", F(K.Home)),
        Key(DayBook, "Day book", F(K.Enter)), ListKeys, Esc });

    /// <summary>
    /// Holds only Esc, so the keys screen does not offer a way to open itself again.
    /// </summary>
    public static readonly KeyTable Keys = new("Keys", new ScreenKey[] { Esc });

    /// <summary>
    /// Delete removes a row here, while Alt+P picks the printer rather than printing.
    /// </summary>
    public static readonly KeyTable BarcodeLabels = new("Barcode labels", new ScreenKey[] {
        Key(Add, "Add / next", F(K.Enter)), Key(Choose, "Choose", F(K.Up), F(K.Down)),
        Key(Print, "Print now", F(K.F10)), Key(ChoosePrinter, "Choose printer", Alt('P')),
        Key(Remove, "Remove row", F(K.Delete)), ListKeys, Esc });

    // F4 discount and F5 item index.
    public static readonly KeyTable SaleBill = new("Sale bill", new ScreenKey[] {
        Key("customer", "Customer", F(K.F1)), Key("ledgers", "Ledgers", Ctrl('L')),
        Key("bill-disc", "Bill disc", F(K.F4)), Key("item-index", "Item index", F(K.F5)),
        Key("gst-detail", "GST detail", F(K.F10)), Key("change", "Change", F(K.F11)),
        Key("calculator", "Calculator", F(K.F12)), Key("hold", "Hold", Alt('H')),
        Key("resume", "Resume", Alt('R'), Ctrl('P')), Key("return", "Return", F(K.Star)),
        // The delete habit: Delete is the key a sale operator's
        // hand rests on; Ctrl+D stays for the muscle that learned it.
        Key("delete-line", "Delete line", F(K.Delete), Ctrl('D')),
        Key("payment", "Payment & save", Ctrl('W'), F(K.End)),
        Key(BillKeys, "Bill keys", Ctrl(K.F1)), Key("close", "Close", F(K.Esc)),
        Also(Next, "Accept / next box. On a blank item line: payment", F(K.Enter)),
        In("on the customer box", "new-customer", "New customer", F(K.F2)),
        In("in the item box", "new-item", "New item", F(K.F2)),
        In("in the item list", "edit-item", "Change the item, e.g. its barcode", F(K.F3)),
        In("in the item list", "label", "Barcode labels", F(K.Plus)),
        In("in Qty", "disc", "Discount %", F(K.F3)),
        // Space switches a line's unit; in Unit the first letter names the
        // unit it finds — B a box, C a cone.
        In("in Qty or Unit, an item with packs", "unit", "The line's next unit (PCS, BOX); or type the unit's first letter", F(K.Space)),
        // F6 is the habit other item screens answer.
        In("in Rate", OldRate, "Master rate and MRP", F(K.F6)),
        // Negotiation aids: for the operator's eyes, never the printed bill.
        Also("profit", "Profit view (manager)", Alt(K.F10)),
        Also("last-deal", "Last rate for this customer", Alt('L')),
        Also("scale", "Read weighing scale", Alt('W')),
        Also("lines", "Move between lines", F(K.Up), F(K.Down)),
        // Ctrl+Z puts back the line just removed; Ctrl+T copies this bill, or
        // the one just saved, for Ctrl+Z to paste.
        Also("undo", "Put back the line just removed; else paste the bill copied with Ctrl+T", Ctrl('Z')),
        Also("copy-bill", "Copy this bill, or the bill just saved, for Ctrl+Z", Ctrl('T')),
        In("in the ledger list", "party-new", "New party", F(K.F2)),
        In("in the ledger list", "party-edit", "Change the party", F(K.F3)),
        In("in the ledger list", "party-ledger", "The party's ledger", F(K.F4)),
        In("in the ledger list", "party-sort", "Top ordering / by name", F(K.F5)),
        In("in the ledger list", "party-all", "All", F(K.F7)),
        In("in the ledger list", "party-bills", "Unpaid bills (O/S)", F(K.F8)),
        In("in the ledger list", "party-balance", "Balance only", F(K.F10)),
        In("in the ledger list", "party-area", "One area", Alt('S')) });

    /// Every table, by name.
    public static IReadOnlyDictionary<string, KeyTable> Tables { get; } = new Dictionary<string, KeyTable> {
        ["Global"] = Global, ["Home"] = Home, ["Items"] = Items, ["Stock"] = Stock,
        ["BillList"] = BillList, ["Document"] = Document, ["Report"] = Report, ["VoucherMenu"] = VoucherMenu,
        ["VoucherParty"] = VoucherParty, ["VoucherExpense"] = VoucherExpense,
        ["VoucherContra"] = VoucherContra, ["Count"] = Count, ["DayClose"] = DayClose,
        ["ShopDetails"] = ShopDetails, ["Settings"] = Settings, ["Support"] = Support,
        ["Bank"] = Bank, ["Deliveries"] = Deliveries, ["Opening"] = Opening,
        ["PurchaseReturn"] = PurchaseReturn, ["Info"] = Info, ["Calendar"] = Calendar,
        ["Keys"] = Keys, ["SaleBill"] = SaleBill, ["BarcodeLabels"] = BarcodeLabels,
        ["SubMenu"] = SubMenu, ["Users"] = Users, ["Purchase"] = Purchase };

    /// <summary>
    /// Builds a chord from the key alone; the helpers below add Ctrl, Shift or Alt.
    /// </summary>
    static Chord F(K key) => new(key);
    static Chord Ctrl(K key) => new(key, Mods.Ctrl);
    static Chord Shift(K key) => new(key, Mods.Shift);
    static Chord Alt(K key) => new(key, Mods.Alt);
    /// <summary>
    /// Chosen for char literals such as Ctrl('I'); it passes K.Char and carries the letter as the
    /// third argument.
    /// </summary>
    static Chord Ctrl(char c) => new(K.Char, Mods.Ctrl, c);
    static Chord Alt(char c) => new(K.Char, Mods.Alt, c);
    /// <summary>
    /// Passes true as the fourth argument and no place text.
    /// </summary>
    static ScreenKey Key(string id, string action, params Chord[] chords) => new(id, action, chords, true);
    /// <summary>
    /// Passes false, like In below, but without a place text.
    /// </summary>
    static ScreenKey Also(string id, string action, params Chord[] chords) => new(id, action, chords, false);

    /// An `also` that is only theirs where it means something — named in the
    /// key's own help.
    static ScreenKey In(string where, string id, string action, params Chord[] chords) =>
        new(id, action, chords, false, where);
}
