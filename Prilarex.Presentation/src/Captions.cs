// Bilingual captions: the menus, screens and reports keep their English text, and
// a Hindi line may stand beside it. The English is the caption's key; a caption
// with no Hindi entry shows alone.
namespace Prilarex.Presentation;

using System.Collections.Generic;

using Prilarex.Core;

/// <summary>The Hindi shown beside the English captions of menus, titles and reports.</summary>
public static class Captions
{
	/// <summary>What separates the English from the Hindi on one line.</summary>
	public const string Separator = " · ";

	/// <summary>
	/// The longest English caption of a menu entry that is still given a second language. A longer menu entry
	/// shows alone.
	/// </summary>
	public const int MaxEntryEnglish = 24;

	/// <summary>The switch's name in the English Help & Settings box.</summary>
	public const string SwitchName = "Show Hindi beside captions";

	/// <summary>What the switch's box says.</summary>
	public const string SwitchTip = "Shows or hides the Hindi beside the menus and titles on this computer. "
		+ "The owner sets it for the whole shop in the Control Room.";

	/// <summary>One shown where a Hindi line would go and cannot, because this computer has no Hindi font.</summary>
	public const string NoHindiFont = "This computer has no font for Hindi letters (Nirmala UI), so "
		+ "the menus and titles stay in English.";

	/// <summary>Every caption's Hindi, keyed by its English, trimmed at both ends — one left or right padding never makes a caption "missing".</summary>
	private static Dictionary<string, string> Index()
	{
		// The comparer ignores letter case, so a lookup of "print" or "PRINT" finds the entry for
		// "Print". It compares ordinally, with no culture rules, so matching does not depend on
		// the computer's language settings. Keys must still match letter for letter apart from
		// case. A caption with figures filled in where the entry has "…" finds nothing. A caption
		// is found only by the exact key text, ellipsis and all.
		var index = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
		// Only the English side is trimmed. The Hindi is stored as written, and Beside trims it
		// only when comparing it with the English. TryAdd keeps the first entry for a key and
		// quietly skips any later entry whose trimmed English is equal ignoring case.
		// Dictionary.Add would throw on such a pair instead. A repeated caption in Entries
		// therefore cannot stop the type from loading, but only its first Hindi is ever shown.
		foreach ((string English, string Hindi) in Entries) index.TryAdd(English.Trim(), Hindi);
		// The finished dictionary is built once. It is kept in Table, which Hindi and, through it,
		// Beside and Show all read.
		return index;
	}

	/// <summary>The Hindi for a caption, or null for a caption with none.</summary>
	public static string? Hindi(string english)
	{
		// The lookup text is trimmed the same way the keys were, so " Print " and "Print" both
		// give "छापें". The english argument must not be null: calling Trim on a null reference
		// throws NullReferenceException before the table is consulted. Null comes back only when
		// no trimmed key matches. This method does not look at the switch, the slot or whether the
		// Hindi merely repeats the English. Those rules belong to Beside.
		return Table.TryGetValue(english.Trim(), out string? hindi) ? hindi : null;
	}

	/// <summary>
	/// A caption with its Hindi beside it, or its English alone: when the switch is off, when the caption has
	/// no Hindi of its own, or when its Hindi is only a repeat of its English.
	/// </summary>
	public static string Show(string english, bool on, CaptionSlot slot)
	{
		// Show leaves every choice to Beside. A screen that draws the Hindi apart from the English
		// by calling Beside, and one that calls Show, therefore always agree on whether the Hindi
		// appears.
		string? hindi = Beside(english, on, slot);
		// The English is returned as the caller passed it, untrimmed, whether or not the Hindi
		// follows. For example, Show("Print", true, a slot other than MenuEntry) gives "Print ·
		// छापें", joined by Separator. Show("Print", false, any slot) gives "Print" alone.
		return hindi == null ? english : english + Separator + hindi;
	}

	/// <summary>The Hindi that follows a caption, or null when it shows alone.</summary>
	public static string? Beside(string english, bool on, CaptionSlot slot)
	{
		// The switch is tested first, so with it off no lookup is made at all. The length limit
		// applies only to the MenuEntry slot and counts the trimmed English. "Opening stock &
		// balances" is 24 characters, which is not more than MaxEntryEnglish, so it keeps its
		// Hindi as a menu entry. "Ledger Master (customers)" is 25, so as a menu entry it shows
		// alone. In any other slot it still gets "ग्राहक खाते".
		if (!on || (slot == CaptionSlot.MenuEntry && english.Trim().Length > MaxEntryEnglish))
		{
			// Null here makes Show return the English unchanged, with no separator.
			return null;
		}

		// A null from Hindi means the caption has no entry. It passes straight through as "shows
		// alone".
		string? hindi = Hindi(english);
		// Both sides are trimmed before comparing, but the comparison is ordinal and
		// case-sensitive, unlike the lookup. The entry ("CMP-08", "CMP-08") therefore yields null,
		// and Show prints "CMP-08" instead of "CMP-08 · CMP-08". ("GSTR-3B", "GSTR-3B रिटर्न")
		// differs, so its Hindi is shown. Hindi that repeats the English in different capitals
		// would still be shown.
		return hindi == null || hindi.Trim() == english.Trim() ? null : hindi;
	}

	/// <summary>What the menu line says once the switch is thrown.</summary>
	public static string Switched(bool on, bool kept)
	{
		// The first part follows the new state of the switch. The bracketed note is added only
		// when kept is false, meaning the choice lasts just until the program closes. With on true
		// and kept true, only the "shown beside" sentence comes back. With on false and kept
		// false, the "English alone" sentence is followed by the "Not saved on this computer"
		// note.
		return (on ? "Hindi is shown beside the menus and titles on this computer. Press अ/A again to hide it."
				: "The menus and titles are in English alone on this computer. Press अ/A to show the Hindi again.")
			+ (kept ? string.Empty : " (Not saved on this computer: it lasts until Melrotro Prilarex is closed.)");
	}

	/// <summary>Which fonts this machine can draw Hindi in, first choice first.</summary>
	public static readonly IReadOnlyList<string> HindiFonts = ["Nirmala UI", "Mangal"];

	/// <summary>Every Hindi caption, in one place, keyed by its English.</summary>
	public static readonly IReadOnlyList<(string English, string Hindi)> Entries =
	[

		// The row of menu names across the top.
		("Masters", "मास्टर"),
		("Transactions", "लेन-देन"),
		("Accounts", "हिसाब"),
		("Books", "बही"),
		("Stocks", "स्टॉक"),
		("Inventory", "स्टॉक"),
		("Daily Reports", "रोज़ की रिपोर्ट"),
		("Reports", "रिपोर्ट"),
		("Financial Reports", "हिसाब-किताब की रिपोर्ट"),
		("GST", "जीएसटी"),
		("Utilities", "यूटिलिटी"),
		("Help & Shortcuts", "मदद और शॉर्टकट"),
		("Exit", "बंद करें"),
		// Every entry a menu opens.
		("Item Master", "सामान मास्टर"),
		("Ledger Master (customers)", "ग्राहक खाते"),
		("Suppliers", "सप्लायर"),
		("Schemes (buy X get Y)", "स्कीम (X पर Y फ्री)"),
		("Barcode labels", "बारकोड लेबल"),
		("Opening stock & balances", "ओपनिंग स्टॉक और बाकी"),
		("Users & PINs", "स्टाफ और PIN"),
		("Change my PIN / passphrase", "मेरा PIN / पासवर्ड बदलें"),
		("Shop details & GST", "दुकान की जानकारी और GST"),
		("Control Room (settings)", "कंट्रोल रूम (सेटिंग)"),
		("Sale Bill", "बिक्री बिल"),
		("Which MRP is printed on the packet?", "पैकेट पर कौन-सी MRP छपी है?"),
		("MRP on the packet is not here", "पैकेट वाली MRP यहाँ नहीं है"),
		("MRP on the packet is not in this list either", "पैकेट वाली MRP इस सूची में भी नहीं है"),
		("MRPs with no stock now", "जिन MRP का अभी स्टॉक नहीं है"),
		("Touch billing", "टच से बिल"),
		("Modify / Reprint Bill", "बिल बदलें / फिर छापें"),
		("Sale Return (credit note)", "बिक्री वापसी (क्रेडिट नोट)"),
		("Purchase Bill", "खरीद बिल"),
		("Change a purchase bill", "खरीद बिल बदलें"),
		("Purchase Return (debit note)", "खरीद वापसी (डेबिट नोट)"),
		("Held bills", "रोके हुए बिल"),
		("Stock adjustment", "स्टॉक घटाएँ-बढ़ाएँ"),
		("Physical stock count", "स्टॉक की गिनती"),
		("Home delivery orders", "होम डिलीवरी ऑर्डर"),
		("Receipt (from customer)", "जमा (ग्राहक से)"),
		("Payment (to supplier)", "भुगतान (सप्लायर को)"),
		("Expense", "खर्च"),
		("Cash / bank transfer", "कैश / बैंक ट्रांसफ़र"),
		("All vouchers", "सभी वाउचर"),
		("Bank statement & reconciliation", "बैंक स्टेटमेंट मिलान"),
		("Cash book", "कैश बुक"),
		("Bank book", "बैंक बुक"),
		("Day book", "डे बुक"),
		("Sale register", "बिक्री रजिस्टर"),
		("Purchase register", "खरीद रजिस्टर"),
		("Party ledger", "पार्टी खाता"),
		("Debtors outstanding", "ग्राहकों से लेना"),
		("Creditors outstanding", "सप्लायरों को देना"),
		("Current stock", "अभी का स्टॉक"),
		("Stock ledger (item)", "सामान का स्टॉक खाता"),
		("Low stock / reorder", "कम स्टॉक / फिर मँगाएँ"),
		("Near expiry", "एक्सपायरी नज़दीक"),
		("Slow moving", "कम बिकने वाला"),
		("Rack wise stock", "रैक-वार स्टॉक"),
		("Daily sales", "रोज़ की बिक्री"),
		("Mode of payment report", "पेमेंट के तरीके"),
		("Sale returns", "बिक्री वापसी"),
		("Day closing", "दिन बंद करें"),
		("Item-wise sales & margin", "सामान-वार बिक्री और मार्जिन"),
		("Category-wise", "कैटेगरी-वार"),
		("Audit log", "बदलावों का रिकॉर्ड"),
		("Cut-over reconciliation", "पुराने सॉफ़्टवेयर से मिलान"),
		("Trial balance", "ट्रायल बैलेंस"),
		("Profit & loss", "नफ़ा-नुकसान"),
		("GST summary (sales & purchase)", "GST हिसाब (बिक्री और खरीद)"),
		("e-Invoice / e-Way bill status", "ई-इनवॉइस / ई-वे बिल की स्थिति"),
		("Backup now", "अभी बैकअप लें"),
		("Restore backup", "बैकअप से वापस लाएँ"),
		("Printer setup", "प्रिंटर सेटिंग"),
		("Connect to Melrotro (WhatsApp)", "Melrotro से जुड़ें (WhatsApp)"),
		("Import from previous software", "पुराने सॉफ़्टवेयर से डेटा लाएँ"),
		("Advanced support", "एडवांस सपोर्ट"),
		("Show all keys", "सभी शॉर्टकट"),
		("Change Language", "भाषा बदलें"),
		("Change user", "यूज़र बदलें"),
		("Exit Melrotro Prilarex", "Melrotro Prilarex बंद करें"),

		// The main menu's choices and the screens they open.
		("New sale bill", "नया बिल"),
		("Change a saved bill", "पुराना बिल बदलें"),
		("Money received", "पैसे मिले"),
		("Money paid", "पैसे दिए"),
		("Cash and bank book", "कैश और बैंक बुक"),
		("Party khata (ledger)", "पार्टी खाता"),
		("Dues to collect", "लेना बाकी"),
		("Stock in hand", "दुकान में स्टॉक"),
		("Item sales and margin", "सामान की बिक्री और मार्जिन"),
		("Items to reorder", "फिर मँगाने का सामान"),
		("Today's sales summary", "आज की बिक्री"),
		("Print barcode labels", "बारकोड लेबल छापें"),
		("Quit Melrotro Prilarex", "Melrotro Prilarex बंद करें"),
		("Customers", "ग्राहक"),
		("Party khata", "पार्टी खाता"),
		("Receipt voucher", "जमा वाउचर"),
		("Payment voucher", "भुगतान वाउचर"),
		("Contra (cash / bank transfer)", "कॉन्ट्रा (कैश / बैंक ट्रांसफ़र)"),
		("Changing saved bill", "बिल बदला जा रहा है"),
		("Control Room", "कंट्रोल रूम"),
		("Users, PINs & passphrases", "स्टाफ, PIN और पासवर्ड"),
		("Backup", "बैकअप"),
		("Support & online connection", "सपोर्ट और ऑनलाइन कनेक्शन"),
		("Import from previous software (support)", "पुराने सॉफ़्टवेयर से डेटा लाएँ (सपोर्ट)"),
		("Bank reconciliation", "बैंक मिलान"),
		("Opening stock & balances (cut-over)", "ओपनिंग स्टॉक और बाकी (शुरुआत)"),
		("Printer & devices (Ctrl+F11)", "प्रिंटर और मशीनें (Ctrl+F11)"),
		("e-Invoice / e-Way bill", "ई-इनवॉइस / ई-वे बिल"),
		("Connect your shop to Melrotro", "अपनी दुकान Melrotro से जोड़ें"),
		("Bill keys (Ctrl+F1)", "बिल के शॉर्टकट (Ctrl+F1)"),
		("GST detail (F10)", "GST का ब्योरा (F10)"),
		("Profit view (Alt+F10)", "मुनाफ़ा देखें (Alt+F10)"),
		("Customer details for this bill", "इस बिल के ग्राहक की जानकारी"),
		("Item details", "सामान की जानकारी"),
		("Stock position", "स्टॉक की स्थिति"),
		("Low stock", "कम स्टॉक"),
		("Rack wise", "रैक-वार"),
		("GST summary", "GST हिसाब"),
		("Mode of payment", "पेमेंट का तरीका"),
		("Stock ledger", "स्टॉक खाता"),
		("Deliveries", "डिलीवरी"),
		("About Melrotro Prilarex", "Melrotro Prilarex के बारे में"),
		("New Bill", "नया बिल"),
		("Purchase", "माल आया"),
		("Party", "पार्टी"),
		("Stock", "स्टॉक"),
		("Close Day", "दिन बंद करें"),
		("Today", "आज"),
		("Shortcuts", "शॉर्टकट"),
		("Melrotro on WhatsApp", "WhatsApp पर Melrotro"),
		("Find a setting", "सेटिंग ढूँढें"),
		("Link WhatsApp", "WhatsApp जोड़ें"),
		("Staff & PINs", "स्टाफ और PIN"),
		("Data Import / Export", "डेटा लाएँ / भेजें"),
		("GSTR-1 (sales)", "GSTR-1 (बिक्री)"),
		("GSTR-3B", "GSTR-3B रिटर्न"),
		("GSTR-2 (purchases & 2B match)", "GSTR-2 (खरीद और 2B मिलान)"),
		("Ledgers / Accounts", "लेजर / खाते"),
		("Account groups", "खातों के ग्रुप"),
		("Journal voucher", "जर्नल वाउचर"),
		("Balance sheet", "बैलेंस शीट"),
		("Profit & loss (by group)", "नफ़ा-नुकसान (ग्रुप-वार)"),
		("Trial balance (by group)", "ट्रायल बैलेंस (ग्रुप-वार)"),
		("Opening balances", "ओपनिंग बाकी"),
		("Ledger book", "खाता बही"),
		("Party List (every ledger)", "पार्टी सूची (सभी खाते)"),
		("Party List", "पार्टी सूची"),
		("Ledgers", "खाते"),
		("Import supplier's bill", "सप्लायर का बिल लाएँ"),
		("Mfg date", "निर्माण तिथि"),
		("Calendar", "कैलेंडर"),
		("Calculator", "कैलकुलेटर"),
		("Licence information", "लाइसेंस की जानकारी"),
		("Invoice Terms & Conditions", "बिल की शर्तें"),
		("Search in all", "सब में खोजें"),
		("Calculation", "हिसाब"),
		("General & A/c", "सामान्य और खाते"),
		("Batch", "बैच"),
		("GST setup", "GST सेटिंग"),
		("Changes history", "बदलावों का रिकॉर्ड"),
		("Freeze Data", "डेटा लॉक करें"),
		("Change Company", "कंपनी बदलें"),
		("Change Financial Year", "हिसाब का साल बदलें"),
		("List of companies", "कंपनियों की सूची"),
		("Switch Over", "सीधे जाएँ"),
		("Search Menu", "मेन्यू में खोजें"),
		("Profit & loss A/c", "नफ़ा-नुकसान खाता"),
		("Group summary", "ग्रुप का जोड़"),
		("Outstanding", "बाकी (लेना-देना)"),
		("Special rates", "खास रेट"),
		("Data entry", "डेटा एंट्री"),
		("Stock status", "स्टॉक की स्थिति"),
		("Setup", "सेटिंग"),
		("Outstandings", "लेना-देना बाकी"),
		("Whole", "पूरा"),
		("Party Wise", "पार्टी-वार"),
		("Ageing", "कितने दिन पुराना"),
		("Creditors: Whole", "सप्लायर: पूरा"),
		("Creditors: Party Wise", "सप्लायर: पार्टी-वार"),
		("Creditors: Ageing", "सप्लायर: कितने दिन पुराना"),
		("Sale register: accounts", "बिक्री रजिस्टर: खाते"),
		("Sale register: by GST rate", "बिक्री रजिस्टर: GST दर से"),
		("Sale register: days", "बिक्री रजिस्टर: दिन"),
		("Sale register: bills", "बिक्री रजिस्टर: बिल"),
		("Purchase register: accounts", "खरीद रजिस्टर: खाते"),
		("Purchase register: by GST rate", "खरीद रजिस्टर: GST दर से"),
		("Purchase register: days", "खरीद रजिस्टर: दिन"),
		("Purchase register: bills", "खरीद रजिस्टर: बिल"),
		("Party wise outstanding", "पार्टी-वार बाकी"),
		("Bills due", "बाकी बिल"),
		("Ledger: month by month", "खाता: महीने-वार"),
		("Ledger: day by day", "खाता: रोज़ का"),
		("Ledger: summary", "खाता: कुल जोड़"),
		("Entry books", "एंट्री बुक"),
		("Cash & Bank book", "कैश और बैंक बुक"),
		("Sale book", "बिक्री बुक"),
		("Sales and returns", "बिक्री और वापसी"),
		("Purchase book", "खरीद बुक"),
		("Receipt book", "जमा बुक"),
		("Payment book", "भुगतान बुक"),
		("Contra book", "कॉन्ट्रा बुक"),
		("Contra book (cash and bank)", "कॉन्ट्रा बुक (कैश और बैंक)"),
		("Credit notes (sale returns)", "क्रेडिट नोट (बिक्री वापसी)"),
		("Debit notes (purchase returns)", "डेबिट नोट (खरीद वापसी)"),
		("Ledger day book", "खातों की डे बुक"),
		("Analytical summaries", "बिक्री का विश्लेषण"),
		("Party wise sales", "पार्टी-वार बिक्री"),
		("Company wise sales", "कंपनी-वार बिक्री"),
		("Operator wise sales", "स्टाफ-वार बिक्री"),
		("Item wise sales", "सामान-वार बिक्री"),
		("Collection reports", "वसूली की रिपोर्ट"),
		("Collection entry summary", "वसूली एंट्री का जोड़"),
		("Party collection", "पार्टी से वसूली"),
		("UPI collection", "UPI से मिले पैसे"),
		("Single entry (cash & bank)", "सिंगल एंट्री (कैश और बैंक)"),
		("Single entry · cash & bank", "सिंगल एंट्री (कैश और बैंक)"),
		("Shift in shortage", "शिफ्ट में कैश कम"),
		("Shift in shortage (cash)", "शिफ्ट में कैश कम"),
		("Standard narration", "पहले से लिखा विवरण"),
		("Debit note", "डेबिट नोट"),
		("Credit note", "क्रेडिट नोट"),
		("Stock & Sales Analysis", "स्टॉक और बिक्री का विश्लेषण"),
		("Item Day Book", "सामान की डे बुक"),
		("Today's Gross Profit", "आज का कुल मुनाफ़ा"),
		("Gross profit: bill", "कुल मुनाफ़ा: बिल-वार"),
		("Gross profit: item", "कुल मुनाफ़ा: सामान-वार"),
		("Stock by MRP", "MRP के हिसाब से स्टॉक"),
		("Old MRP stock", "पुरानी MRP का स्टॉक"),
		("Sale Challan", "बिक्री चालान"),
		("Counter Challan", "काउंटर चालान"),
		("Challans to bill", "चालान से बिल बनाएँ"),
		("Bank Details", "बैंक की जानकारी"),
		("Operator login history", "स्टाफ के लॉगिन का रिकॉर्ड"),
		("Operator powers", "स्टाफ के अधिकार"),
		("Item GST% / HSN updation", "सामान का GST% / HSN बदलें"),
		("Party GST No. / State", "पार्टी का GST नंबर / राज्य"),
		("GST payment", "GST भुगतान"),
		("GST refund", "GST रिफ़ंड"),
		("Duties & Taxes", "ड्यूटी और टैक्स"),
		("Auditor reports", "ऑडिटर की रिपोर्ट"),
		("Unchecked vouchers", "बिना जाँचे वाउचर"),
		("GST Register & Returns", "GST रजिस्टर और रिटर्न"),
		("Tax Registers & Summaries", "टैक्स रजिस्टर और जोड़"),
		("Internal Audit (GST checks)", "अंदरूनी जाँच (GST)"),
		("GST Tax Rates", "GST टैक्स की दरें"),
		("Misc. GST Returns (CMP-08, GSTR-4)", "दूसरे GST रिटर्न (CMP-08, GSTR-4)"),
		("Misc. GST Returns", "दूसरे GST रिटर्न"),
		("GSTR Settings", "GSTR सेटिंग"),
		("Operator logbook", "स्टाफ की लॉगबुक"),
		("Data Entry (bill profit)", "डेटा एंट्री (बिल का मुनाफ़ा)"),
		("Modify Bill", "बिल बदलें"),
		("Bill-Adjustments", "बिल की स्थिति"),
		("Quit", "बंद करें"),
		("Pending C/N, D/N, advances", "बाकी क्रेडिट नोट, डेबिट नोट, एडवांस"),
		("Journal book", "जर्नल बुक"),
		("Debit / Credit note book", "डेबिट / क्रेडिट नोट बुक"),
		("Cash transaction above", "इससे ज़्यादा का कैश लेन-देन"),
		("Party cash receipt", "पार्टी से कैश जमा"),
		("Supplier cash payment", "सप्लायर को कैश भुगतान"),
		("Signed in now", "अभी साइन इन"),
		("Work done", "किया गया काम"),
		("Who and when", "किसने और कब"),
		("E-mail and licences", "ई-मेल और लाइसेंस"),
		("DEMO — practice bill, not the shop's real data", "डेमो: अभ्यास का बिल, दुकान का असली हिसाब नहीं"),
		("Menu", "मेन्यू"),
		("Melrotro Prilarex — List of companies", "Melrotro Prilarex: कंपनियों की सूची"),
		("Bill status", "बिल की स्थिति"),
		("Bill profit", "बिल का मुनाफ़ा"),
		("Manager approval", "मैनेजर की मंज़ूरी"),
		("Search all settings", "सभी सेटिंग में खोजें"),

		// Control Room's sections and settings.
		("General & accounts", "सामान्य और खाते"),
		("Inventory & billing", "स्टॉक और बिलिंग"),
		("Batch & expiry", "बैच और एक्सपायरी"),
		("Bill terms, line 1", "बिल की शर्तें, लाइन 1"),
		("Bill terms, line 2", "बिल की शर्तें, लाइन 2"),
		("Bill terms, line 3", "बिल की शर्तें, लाइन 3"),
		("Bill terms, line 4", "बिल की शर्तें, लाइन 4"),
		("Ask date on bill", "बिल पर तारीख पूछें"),
		("Ask customer on bill", "बिल पर ग्राहक पूछें"),
		("Default sale quantity", "पहले से भरी मात्रा"),
		("Add to same line on repeat scan", "दोबारा स्कैन पर उसी लाइन में जोड़ें"),
		("Ask 'Save bill?'", "'बिल सेव करें?' पूछें"),
		("Allow billing beyond stock", "स्टॉक से ज़्यादा का बिल बनने दें"),
		("Bill round off", "बिल का राउंड ऑफ़"),
		("Batches", "बैच"),
		("Expiry dates", "एक्सपायरी की तारीख"),
		("Schemes", "स्कीम"),
		("Loyalty points", "लॉयल्टी पॉइंट"),
		("₹ per point earned", "कितने ₹ पर एक पॉइंट"),
		("₹ value of 1 point", "1 पॉइंट की कीमत (₹)"),
		("Points expire after (months)", "पॉइंट कितने महीने में खत्म"),
		("Home delivery", "होम डिलीवरी"),
		("Cashier discount limit %", "कैशियर की छूट की हद %"),
		("Cashier can change rate", "कैशियर रेट बदल सकता है"),
		("Cashier can take returns", "कैशियर वापसी ले सकता है"),
		("Cashier return window (days)", "कैशियर कितने दिन तक वापसी ले"),
		("Cashier Modify Bill limit (₹)", "कैशियर के बिल बदलने की हद (₹)"),
		("Cashier sees balances while billing", "बिल बनाते समय कैशियर को बैलेंस दिखें"),
		("Hide all balances", "सारे बैलेंस छिपाएँ"),
		("Hide cash and bank only", "सिर्फ़ कैश और बैंक छिपाएँ"),
		("Show all", "सब दिखाएँ"),
		("Balances are hidden from cashiers by the owner (Control Room › C).", "मालिक ने कैशियर से बैलेंस छिपाए हैं (Control Room › C)।"),
		("Bill layout", "बिल का नमूना"),
		("A4 GST invoice for a customer with a GSTIN", "GSTIN वाले ग्राहक को A4 GST बिल"),
		("Print Rs. in place of ₹", "₹ की जगह Rs. छापें"),
		("Print after save", "सेव के बाद छापें"),
		("Open cash drawer on cash bill", "कैश बिल पर कैश ड्रॉअर खोलें"),
		("Bill footer (thank-you line)", "बिल की आखिरी लाइन (धन्यवाद)"),
		("Weighing scale port", "तराज़ू का पोर्ट"),
		("Extra backup copy to", "बैकअप की एक और कॉपी यहाँ"),
		("Keep backups (count)", "कितने बैकअप रखें"),
		("UPI ID", "UPI आईडी"),
		("Bank name", "बैंक का नाम"),
		("Bank address, line 1", "बैंक का पता, लाइन 1"),
		("Bank address, line 2", "बैंक का पता, लाइन 2"),
		("Account number", "खाता नंबर"),
		("IFSC", "IFSC कोड"),
		("SWIFT code", "SWIFT कोड"),

		// The names on the log pages.
		("Signed in", "साइन इन किया"),
		("Wrong PIN at sign-in", "साइन इन पर गलत PIN"),
		("PIN given for an approval", "मंज़ूरी के लिए PIN दिया"),
		("Wrong PIN for an approval", "मंज़ूरी के लिए गलत PIN"),
		("Signed out", "साइन आउट किया"),
		("Voucher ticked as checked", "वाउचर पर जाँच का टिक लगा"),
		("Voucher's tick taken off", "वाउचर का टिक हटाया"),
		("Licences changed", "लाइसेंस बदले"),
		("Freeze Data changed", "डेटा लॉक बदला"),
		("Owner confirmed with passphrase", "मालिक ने पासवर्ड से पक्का किया"),
		("Approved by a manager", "मैनेजर ने मंज़ूरी दी"),
		("Wrong approval PIN", "मंज़ूरी का गलत PIN"),
		("User added", "यूज़र जोड़ा"),
		("PIN changed by the owner", "मालिक ने PIN बदला"),
		("Own PIN changed", "अपना PIN बदला"),
		("PIN reset by the Windows administrator", "Windows एडमिन ने PIN रीसेट किया"),
		("User removed", "यूज़र हटाया"),
		("Shop set up", "दुकान सेटअप हुई"),
		("Shop details changed", "दुकान की जानकारी बदली"),
		("Settings changed", "सेटिंग बदली"),
		("Bill changed (Modify)", "बिल बदला (Modify)"),
		("Bill cancelled", "बिल रद्द किया"),
		("Sale return", "बिक्री वापसी"),
		("Credit note for a changed bill", "बदले बिल का क्रेडिट नोट"),
		("Purchase return", "खरीद वापसी"),
		("Rate changed on a bill", "बिल पर रेट बदला"),
		("Sale price changed", "बिक्री का रेट बदला"),
		("Sale price kept", "बिक्री का रेट वही रखा"),
		("Item discount changed", "सामान की छूट बदली"),
		("Barcode added", "बारकोड जोड़ा"),
		("Barcodes changed", "बारकोड बदले"),
		("In-store barcode made", "दुकान का अपना बारकोड बनाया"),
		("Labels printed", "लेबल छापे"),
		("Scheme saved", "स्कीम सेव की"),
		("Stock adjusted", "स्टॉक घटाया-बढ़ाया"),
		("Stock adjustment approved", "स्टॉक घटाने-बढ़ाने की मंज़ूरी"),
		("New item's stock approved", "नए सामान के स्टॉक की मंज़ूरी"),
		("Opening stock", "ओपनिंग स्टॉक"),
		("MRP changed", "MRP बदली"),

		// The notes after an MRP change and the MRP lots.
		("MRP changed to ₹… for new stock. … in stock stay at MRP ₹… and sell at ₹….", "नए माल के लिए MRP ₹… हुई। स्टॉक के … पुरानी MRP ₹… पर ही रहेंगे और ₹… में बिकेंगे।"),
		("MRP lots of …: Insert changes the stock of one lot.", "… के MRP लॉट: एक लॉट का स्टॉक बदलने के लिए Insert।"),
		("Lot MRP", "लॉट MRP"),
		("Lot stock", "लॉट स्टॉक"),
		("Choose the MRP lot: ↑ ↓ or a click on its row.", "MRP लॉट चुनें: ↑ ↓ या उसकी लाइन पर क्लिक।"),
		("Sale rate (another MRP only)", "बिक्री रेट (सिर्फ़ दूसरी MRP पर)"),
		("Stock at the item's own MRP sells at the item's rate: change it in Item Master, and leave Sale rate blank here.", "सामान की अपनी MRP वाला स्टॉक सामान के रेट पर ही बिकता है: रेट आइटम मास्टर में बदलें, यहाँ बिक्री रेट खाली छोड़ें।"),
		("Mfg date not understood: type it as 01-05-2026, or leave it blank.", "Mfg तारीख समझ नहीं आई: 01-05-2026 की तरह लिखें, या खाली छोड़ें।"),
		("MRP not understood: type the MRP printed on the packet, or leave the item's.", "MRP समझ नहीं आई: पैकेट पर छपी MRP लिखें, या सामान वाली रहने दें।"),
		("Sale rate not understood: type the rate in rupees, or leave it blank.", "बिक्री रेट समझ नहीं आया: रेट रुपयों में लिखें, या खाली छोड़ें।"),
		("A loose or batch item keeps one MRP here: change its MRP in Item Master.", "खुले या बैच वाले सामान की यहाँ एक ही MRP रहती है: MRP आइटम मास्टर में बदलें।"),

		// More names on the log pages.
		("Party opening balance", "पार्टी की ओपनिंग बाकी"),
		("Account opening balance", "खाते की ओपनिंग बाकी"),
		("Receipt", "जमा"),
		("Payment", "भुगतान"),
		("Contra", "कॉन्ट्रा"),
		("Day closed", "दिन बंद हुआ"),
		("Day reopened", "दिन फिर खोला"),
		("Import", "इम्पोर्ट"),
		("Delivery status", "डिलीवरी की स्थिति"),
		("Bank line matched", "बैंक की लाइन मिलाई"),
		("Backup restored", "बैकअप से वापस लाया"),
		("Backup recovery key", "बैकअप की रिकवरी की"),
		("Online backup", "ऑनलाइन बैकअप"),
		("Connected online", "ऑनलाइन जुड़ा"),
		("Disconnected from Melrotro", "Melrotro से अलग हुआ"),
		("Connected to Melrotro", "Melrotro से जुड़ा"),
		("WhatsApp linked to Melrotro", "WhatsApp Melrotro से जुड़ा"),
		("Computer clock", "कंप्यूटर की घड़ी"),
		("Online copy checked", "ऑनलाइन कॉपी जाँची"),
		("Restore my shop", "मेरी दुकान वापस लाएँ"),
		("For the owner's review: bill change", "मालिक के देखने को: बिल बदला"),
		("For the owner's review: refund", "मालिक के देखने को: पैसे वापस"),
		("For the owner's review: expense", "मालिक के देखने को: खर्च"),
		("For the owner's review: credit bill", "मालिक के देखने को: उधार बिल"),
		("For the owner's review: stock adjustment", "मालिक के देखने को: स्टॉक घटाया-बढ़ाया"),
		("For the owner's review: cancelled challan", "मालिक के देखने को: रद्द चालान"),
		("Standard narrations set", "पहले से लिखे विवरण तय किए"),
		("Item added", "सामान जोड़ा"),
		("Item changed", "सामान बदला"),
		("Item removed from the list", "सामान सूची से हटाया"),
		("Item brought back to the list", "सामान सूची में वापस लाया"),
		("Item discontinued", "सामान बंद किया"),
		("Item no longer discontinued", "सामान फिर चालू किया"),
		("Item's maximum discount changed", "सामान की सबसे ज़्यादा छूट बदली"),
		("Item's Rate A, B, C changed", "सामान के रेट A, B, C बदले"),
		("Item's MRP changed", "सामान की MRP बदली"),
		("Customer or supplier added", "ग्राहक या सप्लायर जोड़ा"),
		("Customer or supplier changed", "ग्राहक या सप्लायर बदला"),
		("Customer or supplier removed from the list", "ग्राहक या सप्लायर सूची से हटाया"),
		("Customer or supplier brought back to the list", "ग्राहक या सप्लायर सूची में वापस लाया"),
		("Account group added", "खातों का ग्रुप जोड़ा"),
		("Account group changed", "खातों का ग्रुप बदला"),
		("Account group deleted", "खातों का ग्रुप मिटाया"),
		("Ledger added", "खाता जोड़ा"),
		("Ledger changed", "खाता बदला"),
		("Ledger deleted", "खाता मिटाया"),
		("This server took over the shop's books", "इस सर्वर ने दुकान का हिसाब सँभाला"),
		("Bills continue in a new series", "बिल नई सीरीज़ में आगे चले"),
		("Device key changed after the move", "PC बदलने के बाद मशीन की चाबी बदली"),
		("Challan saved", "चालान सेव हुआ"),
		("Challans billed", "चालानों का बिल बना"),
		("GST rates changed for many items", "कई सामान की GST दर बदली"),
		("GST rate change set for a later date", "GST दर का बदलाव आगे की तारीख से तय"),
		("Planned GST rate change made", "तय GST दर का बदलाव लागू हुआ"),
		("Planned GST rate change cancelled", "तय GST दर का बदलाव रद्द"),
		("Item's GST rate changed", "सामान की GST दर बदली"),
		("Item's GST rate left as it was", "सामान की GST दर वैसी ही रखी"),
		("GST return settings changed", "GST रिटर्न की सेटिंग बदली"),
		("GST return sent to the CA", "GST रिटर्न CA को भेजा"),
		("Customer's or supplier's GSTIN changed", "ग्राहक या सप्लायर का GSTIN बदला"),
		("Sale", "बिक्री"),
		("Opening", "ओपनिंग"),
		("Cancellation", "रद्द"),
		("Points expiry", "पॉइंट खत्म"),
		("Journal", "जर्नल"),
		("Other", "दूसरा"),

		// Keys, buttons and column headings.
		("Enter", "एंटर"),
		("Show", "दिखाएँ"),
		("Open", "खोलें"),
		("Dates", "तारीखें"),
		("Print", "छापें"),
		("Save", "सेव करें"),
		("Back", "वापस"),
		("Choose", "चुनें"),
		("Tick / untick", "टिक लगाएँ / हटाएँ"),
		("Narration", "विवरण"),
		("Next user", "अगला यूज़र"),
		("New", "नया"),
		("Edit", "बदलें"),
		("Ledger", "खाता"),
		("Sort", "क्रम बदलें"),
		("All", "सभी"),
		("O/S", "बाकी"),
		("Balance Only", "सिर्फ़ बाकी वाले"),
		("Area", "इलाका"),
		("Jump to name", "नाम पर जाएँ"),
		("Search", "खोजें"),
		("Mobile", "मोबाइल"),
		("Close", "बंद करें"),
		("Challan No.", "चालान नं."),
		("Age (days)", "कितने दिन पुराना"),
		("Save challan (End)", "चालान सेव करें (End)"),
		("Cancel challan (Del)", "चालान रद्द करें (Del)"),
		("Cancel challan", "चालान रद्द करें"),
		("Mark (Space)", "निशान लगाएँ (Space)"),
		("Mark", "निशान लगाएँ"),
		("Bill marked (Enter)", "निशान वालों का बिल बनाएँ (Enter)"),
		("Bill marked", "निशान वालों का बिल बनाएँ"),
		("Approve (Enter)", "मंज़ूर करें (Enter)"),
		("Cancel (Esc)", "रद्द करें (Esc)"),
		("Manager user", "मैनेजर यूज़र"),
		("Reason for cancelling", "रद्द करने की वजह"),
		("Printing the challan", "चालान छप रहा है"),
		("Open challans (F5 = all)", "खुले चालान (F5 = सभी)"),
		("All challans (F5 = open only)", "सभी चालान (F5 = सिर्फ़ खुले)"),
		("Open / all", "खुले / सभी"),
		("Next / put item on", "अगला / सामान डालें"),
		("Remove item (empty item box)", "सामान हटाएँ (सामान वाला बॉक्स खाली करें)"),
		("Bill the challans?", "चालानों का बिल बनाएँ?"),
		("Keys of this bill", "इस बिल के शॉर्टकट"),
		("Payment & save", "भुगतान और सेव"),
		("Yes — payment", "हाँ — भुगतान"),
		("No — leave", "नहीं — छोड़ें"),
		("Esc — back to bill", "Esc — बिल पर वापस"),
		("Profit view (manager)", "मुनाफ़ा देखें (मैनेजर)"),
		("GST detail", "GST का ब्योरा"),
		("Item", "सामान"),
		("Items", "सामान"),
		("Qty", "मात्रा"),
		("Rate", "रेट"),
		("Unit", "यूनिट"),
		("Disc %", "छूट %"),
		("Amount", "रकम"),
		("Value", "कीमत"),
		("Status", "स्थिति"),
		("Customer", "ग्राहक"),
		("Date", "तारीख"),
		("Balance", "बाकी"),
		("Buyer", "खरीदार"),
		("Approval", "मंज़ूरी"),
		("Counter", "काउंटर"),
		("Cancelled", "रद्द"),

		// Messages on the bill and its screens.
		("Date not understood", "तारीख समझ नहीं आई"),
		("Date not understood. Type it as dd-mm-yyyy.", "तारीख समझ नहीं आई। dd-mm-yyyy में लिखें।"),
		("Date not understood. Type it as dd-mm-yyyy or 18102026.", "तारीख समझ नहीं आई। dd-mm-yyyy या 18102026 जैसे लिखें।"),
		("Date not understood. Type it as dd-mm-yyyy, for example 31-03-2026, or leave it blank.", "तारीख समझ नहीं आई। dd-mm-yyyy में लिखें, जैसे 31-03-2026, या खाली छोड़ दें।"),
		("… looks like a date, not a customer: not kept. The bill's date is the Date box at the top. Type the customer's name or mobile here, or Enter to keep ….", "… तारीख लगती है, ग्राहक नहीं: नहीं रखा। बिल की तारीख ऊपर Date वाले बॉक्स में है। यहाँ ग्राहक का नाम या मोबाइल लिखें, या … रखने के लिए Enter।"),
		("Cash", "कैश"),
		("Cash in hand", "हाथ में कैश"),
		("A cash bill. A name typed here is printed on this bill only, not saved as a customer.", "कैश बिल। यहाँ लिखा नाम सिर्फ़ इसी बिल पर छपता है, ग्राहक में सेव नहीं होता।"),
		("A GST bill with ₹50,000 or more of taxable value asks for the buyer's name, address and state, and prints them.", "₹50,000 या उससे ज़्यादा की टैक्स वाली रकम के GST बिल पर खरीदार का नाम, पता और राज्य पूछकर छापा जाता है।"),
		("Returns adjusted", "वापसी बिल में घटाई"),
		("Adjusted against this bill (cash)", "इस बिल में घटाया (कैश)"),
		("Adjusted against bill", "बिल में घटाया"),
		("Points back", "पॉइंट वापस"),
		("Printing cancelled. Nothing was printed.", "छपाई रद्द। कुछ नहीं छपा।"),
		("R or C?", "R या C?"),
		("Unregistered", "बिना रजिस्ट्रेशन"),
		("No GSTIN now, so saved as Unregistered: ….", "अब GSTIN नहीं, इसलिए बिना रजिस्ट्रेशन सेव किया: …।"),
		("PIN or passphrase", "PIN या पासवर्ड"),
		("Choose a page: its letter, or ↑ ↓ and Enter. Esc goes back.", "पेज चुनें: उसका अक्षर, या ↑ ↓ और Enter। Esc से वापस।"),
		("Made by", "किसने बनाया"),
		("Original for consignee", "मूल प्रति — माल प्राप्तकर्ता (कंसाइनी) के लिए"),
		("Goods sent on delivery challan. This is not a tax invoice: the bill is made when the goods are billed.", "माल डिलीवरी चालान पर भेजा गया है। यह टैक्स इनवॉइस नहीं है: बिल तब बनेगा जब इस माल का बिल बनाया जाएगा।"),
		("Value of goods", "माल का मूल्य"),
		("… item(s) now at this party's …; typed rates stay.", "… आइटम अब इस पार्टी की … पर हैं; टाइप किए गए रेट वही रहे।"),
		("sale rate", "बिक्री दर"),
		("… was made from challans, so it cannot be modified. To change it, cancel the bill: its challans open again, and bill them again.", "… चालानों से बना है, इसलिए इसे मॉडिफ़ाई नहीं किया जा सकता। बदलने के लिए बिल कैंसल करें: इसके चालान फिर से खुल जाएँगे, फिर उनका बिल दोबारा बनाएँ।"),
		("Names for the Tally export changed", "Tally एक्सपोर्ट के नाम बदले"),
		("Expense head is too long: at most 30 characters. Shorten it and save again.", "खर्च का नाम बहुत लंबा है: ज़्यादा से ज़्यादा 30 अक्षर। छोटा करके फिर सेव करें।"),
		("Row …: Expense head is too long: at most 30 characters. Shorten it and save again.", "लाइन …: खर्च का नाम बहुत लंबा है: ज़्यादा से ज़्यादा 30 अक्षर। छोटा करके फिर सेव करें।"),
		("Alt, then → to it", "Alt, फिर → से उस तक"),
		("This bill's rates do not show whether they include GST (quantity × rate is not the taxable value, nor the taxable value + GST, on all its lines alike), so it is not imported. Enter it by hand.", "इस बिल के रेट से पता नहीं चलता कि उनमें GST शामिल है या नहीं (सब लाइनों पर एक जैसा, मात्रा × रेट न टैक्स वाली रकम है, न टैक्स वाली रकम + GST), इसलिए यह इम्पोर्ट नहीं हुआ। इसे हाथ से एंटर करें।"),
		("…: … × ₹… = ₹…, but the bill shows taxable ₹….", "…: … × ₹… = ₹…, पर बिल में टैक्स वाली रकम ₹… है।"),
		("The bill names your shop (…) as the supplier.", "बिल में आपकी दुकान (…) को सप्लायर लिखा है।"),
		("The bill is from …, who is not in your suppliers, and it does not give their GSTIN, so Prilarex cannot tell their state for GST. Add them as a supplier with their GSTIN, choose them in Supplier (type the name, Enter), then Alt+I again.", "बिल … का है, जो आपके सप्लायरों में नहीं हैं, और बिल में उनका GSTIN नहीं है, इसलिए Prilarex GST के लिए उनका राज्य नहीं जान सकता। उन्हें उनके GSTIN के साथ सप्लायर में जोड़ें, Supplier में उन्हें चुनें (नाम लिखें, Enter), फिर दोबारा Alt+I।"),
		("The bill is from …; it goes on …, the supplier you chose.", "बिल … का है; यह … पर जाएगा, जिसे आपने सप्लायर चुना है।"),
		("This bill is made out to … (GSTIN …), not to your shop, so it is not imported. Ask the supplier for the bill made out to your shop.", "यह बिल … (GSTIN …) के नाम बना है, आपकी दुकान के नाम नहीं, इसलिए इम्पोर्ट नहीं हुआ। सप्लायर से अपनी दुकान के नाम बना बिल माँगें।"),
		("The bill is made out to …, which is not your shop's name in Prilarex. Check it is your shop's bill before you accept it.", "बिल … के नाम बना है, जो Prilarex में आपकी दुकान का नाम नहीं है। मंज़ूर करने से पहले देख लें कि यह आपकी दुकान का ही बिल है।"),
		("A bill being changed can't be held. Finish the change (End) or leave it (Esc).", "बदला जा रहा बिल रोका नहीं जा सकता। बदलाव पूरा करें (End) या छोड़ दें (Esc)।"),
		("Bill changed: was ₹…, now ₹…. Collect ₹… more from the customer. Save bill?", "बिल बदला: पहले ₹… था, अब ₹… है। ग्राहक से ₹… और लें। बिल सेव करें?"),
		("Bill changed: was ₹…, now ₹…. Give ₹… back to the customer. Save bill?", "बिल बदला: पहले ₹… था, अब ₹… है। ग्राहक को ₹… वापस दें। बिल सेव करें?"),
		("Bill changed: was ₹…, now ₹…. Collect ₹… more from the customer. Payment below is for the whole bill; End = save.", "बिल बदला: पहले ₹… था, अब ₹… है। ग्राहक से ₹… और लें। नीचे का भुगतान पूरे बिल का है; End = सेव।"),
		("Bill changed: was ₹…, now ₹…. Give ₹… back to the customer. Payment below is for the whole bill; End = save.", "बिल बदला: पहले ₹… था, अब ₹… है। ग्राहक को ₹… वापस दें। नीचे का भुगतान पूरे बिल का है; End = सेव।"),
		("Return … ₹… stays adjusted on this bill.", "वापसी … ₹… इस बिल में घटी रहेगी।"),

		// Licence messages.
		("This licence key is in use on another computer, or on this computer before Windows was reinstalled. Ask Melrotro support to move it to this computer.", "यह लाइसेंस key किसी दूसरे कंप्यूटर पर चल रही है, या इसी कंप्यूटर पर Windows दोबारा इंस्टॉल होने से पहले चल रही थी। इसे इस कंप्यूटर पर लाने के लिए Melrotro सपोर्ट से कहें।"),
		("This shop's licence key has been withdrawn, so its licence will not be renewed. The licence ends on …, and new bills pause seven days after that. Bills already saved stay on this computer, and you can still read and export them. Contact Melrotro support.", "इस दुकान की लाइसेंस key वापस ले ली गई है, इसलिए इसका लाइसेंस रिन्यू नहीं होगा। लाइसेंस … को खत्म होगा, और उसके सात दिन बाद नए बिल रुक जाएँगे। सेव हो चुके बिल इसी कंप्यूटर पर रहेंगे, और आप उन्हें देख और एक्सपोर्ट कर सकते हैं। Melrotro सपोर्ट से संपर्क करें।"),
		("This shop's licence key has been withdrawn, so its licence was not renewed. The licence ended on …. New bills pause on …. Bills already saved stay on this computer, and you can still read and export them. Contact Melrotro support.", "इस दुकान की लाइसेंस key वापस ले ली गई है, इसलिए इसका लाइसेंस रिन्यू नहीं हुआ। लाइसेंस … को खत्म हो गया। नए बिल … को रुक जाएँगे। सेव हो चुके बिल इसी कंप्यूटर पर रहेंगे, और आप उन्हें देख और एक्सपोर्ट कर सकते हैं। Melrotro सपोर्ट से संपर्क करें।"),
		("This shop's licence key has been withdrawn, so new bills are paused on this computer. Reports, the day book, a backup to a pen drive and export still work. Contact Melrotro support.", "इस दुकान की लाइसेंस key वापस ले ली गई है, इसलिए इस कंप्यूटर पर नए बिल रुके हुए हैं। रिपोर्ट, डे बुक, पेन ड्राइव पर बैकअप और एक्सपोर्ट अब भी चलते हैं। Melrotro सपोर्ट से संपर्क करें।"),
		("This key is in use by another shop's store. A key serves one shop: release it there and bind it here only if both stores are the same shop, and say so in the reason.", "यह key किसी दूसरी दुकान के स्टोर पर चल रही है। एक key एक ही दुकान की होती है: इसे वहाँ से छोड़ें (release) और यहाँ तभी जोड़ें (bind) जब दोनों स्टोर एक ही दुकान के हों, और यह बात कारण में लिखें।"),

		// GST registers and returns.
		("Sales tax register", "बिक्री टैक्स रजिस्टर"),
		("Purchase tax register", "खरीद टैक्स रजिस्टर"),
		("Summary by GST rate", "GST दर से जोड़"),
		("Summary by GST rate and month", "GST दर और महीने से जोड़"),
		("HSN summary", "HSN का जोड़"),
		("Sale & purchase summary", "बिक्री और खरीद का जोड़"),
		("Tax% wise trading", "टैक्स%-वार ट्रेडिंग"),
		("GST registers against the returns", "GST रजिस्टर और रिटर्न का मिलान"),
		("CMP-08", "CMP-08"),
		("GSTR-4", "GSTR-4"),
		("Purchase: two discounts (Dis 1 %, Dis 2 %)", "खरीद: दो छूट (Dis 1 %, Dis 2 %)"),
		("Price kept above MRP", "रेट MRP से ऊपर ही रखा"),
		("Ask free quantity after Qty", "Qty के बाद फ़्री मात्रा पूछें"),

		// Printers.
		("Choose the bill printer too: after an invoice prints, Windows may make the invoice printer its default, and bills would print there.", "बिल प्रिंटर भी चुनें: इनवॉइस छपने के बाद Windows इनवॉइस प्रिंटर को अपना डिफ़ॉल्ट बना सकता है, और फिर बिल वहीं छपेंगे।"),
		("… takes a roll (… mm), so it can't print A4 or A5 invoices. Choose a page printer for invoices, or leave it (none).", "… रोल वाला प्रिंटर है (… mm), इसलिए यह A4 या A5 इनवॉइस नहीं छाप सकता। इनवॉइस के लिए पेज वाला प्रिंटर चुनें, या इसे (none) रहने दें।"),
		(BillPrinting.RollNotPrintedWords("…", true), "… रोल वाला प्रिंटर है, इसलिए A4 / A5 GST इनवॉइस नहीं छपा। इनवॉइस के लिए पेज वाला प्रिंटर चुनने को Ctrl+F11 दबाएँ।"),
		(BillPrinting.RollNotPrintedWords("…", false), "… रोल वाला प्रिंटर है, इसलिए A4 / A5 GST इनवॉइस नहीं छपा। मालिक या मैनेजर से Printer setup में इनवॉइस के लिए पेज वाला प्रिंटर चुनवाएँ।"),
		(BillPrinting.RollOnTheRollWords("…", true), "… रोल वाला प्रिंटर है, इसलिए बिल रोल पर छपा। इनवॉइस के लिए पेज वाला प्रिंटर चुनने को Ctrl+F11 दबाएँ; Alt+P से यह A4/A5 इनवॉइस में फिर छपेगा।"),
		(BillPrinting.RollOnTheRollWords("…", false), "… रोल वाला प्रिंटर है, इसलिए बिल रोल पर छपा। मालिक या मैनेजर से Printer setup में इनवॉइस के लिए पेज वाला प्रिंटर चुनवाएँ; Alt+P से यह A4/A5 इनवॉइस में फिर छपेगा।"),

		// Setting up the shop and importing its data.
		("Fill the shop details printed on your bills. Next, bring in the items and balances from Utilities › Data Import / Export.", "बिल पर छपने वाली दुकान की जानकारी भरें। उसके बाद सामान और बाकी, Utilities › Data Import / Export से लाएँ।"),
		("Opening balance", "ओपनिंग बाकी"),
		("A list of customers", "ग्राहकों की सूची"),
		("A list of suppliers", "सप्लायरों की सूची"),
		("Customers or suppliers?", "ग्राहक या सप्लायर?"),
		("Customers or suppliers? A list of parties (…): … parties. The check asks which.", "ग्राहक या सप्लायर? पार्टियों की सूची (…): … पार्टियाँ। जाँच में पूछा जाएगा कि कौन हैं।"),
		("Customers or suppliers? The file does not say. F4: once for Customers, twice for Suppliers. Nothing in it is imported until you say.", "ग्राहक या सप्लायर? फ़ाइल से पता नहीं चलता। F4: एक बार दबाएँ तो ग्राहक, दो बार तो सप्लायर। आपके बताने तक इसमें से कुछ भी इम्पोर्ट नहीं होगा।"),
		("Customers or suppliers? … does not say. Highlight it (↑ ↓) and press F4: once for Customers, twice for Suppliers. Nothing in it is imported until you say.", "ग्राहक या सप्लायर? … से पता नहीं चलता। उसे चुनें (↑ ↓) और F4 दबाएँ: एक बार तो ग्राहक, दो बार तो सप्लायर। आपके बताने तक इसमें से कुछ भी इम्पोर्ट नहीं होगा।"),
		("A plain figure on a suppliers' list is read as what the shop owes them; write Dr in the file for an advance.", "सप्लायरों की सूची में बिना Dr या Cr वाली रकम को वह रकम माना जाता है जो दुकान को सप्लायर को देनी है; एडवांस के लिए फ़ाइल में Dr लिखें।"),
	];

	/// <summary>
	/// Static field initializers run in the order they are written. Entries is declared above this
	/// field, so it already holds its list when Index runs, and this must stay so. If Table were
	/// moved above Entries, Index would loop over a null Entries, and the first use of Captions
	/// would fail with a TypeInitializationException. That includes Hindi, Beside and Show. The
	/// entries built from BillPrinting calls are also evaluated during this same start-up, before
	/// Index reads them.
	/// </summary>
	private static readonly Dictionary<string, string> Table = Index();
}
