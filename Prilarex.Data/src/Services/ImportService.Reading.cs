using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ExcelDataReader;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Data.Services.Imports;

namespace Prilarex.Data.Services;

/// <summary>
/// Extracts data a store already keeps in another program (master list spreadsheet, party ledgers, bank
/// statement) without asking them to retype anything.
/// We only read these files, never execute logic from them.
/// </summary>
public sealed partial class ImportService
{
    private DbFactory dbs;
    private IClock clock;
    private InventoryService inventory;
    private AccountsService accounts;

    /// <summary>Key under which a row of a source table carries its row number in the original file.</summary>
    public const string SourceRowKey = "_row";

    public const string StockValueTotal = "stock_value";

    public const string DebtorsTotal = "debtors";

    public const string CreditorsTotal = "creditors";

    public static readonly Dictionary<ImportKind, ImportField[]> Fields;

    private static readonly Regex CustomerSide;

    private static readonly Regex SupplierSide;

    private static readonly HashSet<string> GroupColumn;

    private const string NegativeStockWords = "Negative opening stock: correct it in the old software first";

    public ImportService(DbFactory dbs, IClock clock, InventoryService inventory, AccountsService accounts)
    {
        this.dbs = dbs;
        this.clock = clock;
        this.inventory = inventory;
        this.accounts = accounts;
    }

    static ImportService()
    {
        Dictionary<ImportKind, ImportField[]> fields = new Dictionary<ImportKind, ImportField[]>();
        fields[ImportKind.Items] = new ImportField[18]
        {
            new ImportField("name", "Item name", Required: true, new string[7] { "item name", "product", "product name", "name", "item", "description", "particulars" }),
            new ImportField("sku", "Item code", Required: false, new string[5] { "code", "item code", "product code", "sku", "itemcode" }),
            new ImportField("barcode", "Barcode", Required: false, new string[4] { "barcode", "bar code", "ean", "barcode no" }),
            new ImportField("category", "Category", Required: false, new string[4] { "category", "group", "item group", "product group" }),
            new ImportField("brand", "Company / brand", Required: false, new string[5] { "company", "brand", "mfr", "manufacturer", "company name" }),
            new ImportField("rack", "Rack", Required: false, new string[4] { "rack", "rack no", "rack no.", "location" }),
            new ImportField("unit", "Unit", Required: false, new string[3] { "unit", "uom", "packing" }),
            new ImportField("sale", "Sale rate", Required: false, new string[7] { "sale rate", "s.rate", "srate", "rate", "selling price", "sale price", "price" }),
            new ImportField("mrp", "MRP", Required: false, new string[3] { "mrp", "m.r.p", "m.r.p." }),
            new ImportField("cost", "Purchase rate / cost", Required: false, new string[7] { "purchase rate", "p.rate", "prate", "cost", "cost price", "purchase price", "landing" }),
            new ImportField("gst", "GST %", Required: false, new string[8] { "gst", "gst%", "gst %", "tax", "tax%", "tax %", "igst%", "gst rate" }),
            new ImportField("cess", "Cess %", Required: false, new string[4] { "cess", "cess%", "cess %", "cess rate" }),
            new ImportField("hsn", "HSN", Required: false, new string[4] { "hsn", "hsn/sac", "hsn code", "hsn/sac code" }),
            new ImportField("taxability", "GST type (Taxable / Nil rated / Exempt / Non-GST)", Required: false, new string[8]
            {
                "taxability", "tax type", "gst type", "tax category", "gst category", "type of supply", "supply type", "taxable/exempt"
            }),
            new ImportField("reorder", "Reorder level", Required: false, new string[5] { "reorder", "reorder qty", "min qty", "minimum", "reorder level" }),
            new ImportField("stock", "Opening stock qty", Required: false, new string[8] { "stock", "qty", "quantity", "closing stock", "cl. stock", "cl stock", "current stock", "balance qty" }),
            new ImportField("batch", "Batch", Required: false, new string[3] { "batch", "batch no", "batch no." }),
            new ImportField("expiry", "Expiry", Required: false, new string[4] { "expiry", "exp", "exp. date", "expiry date" })
        };
        fields[ImportKind.Customers] = PartyFields();
        fields[ImportKind.Suppliers] = PartyFields();
        fields[ImportKind.BankStatement] = new ImportField[6]
        {
            new ImportField("date", "Date", Required: true, new string[5] { "date", "txn date", "transaction date", "value date", "tran date" }),
            new ImportField("desc", "Description", Required: false, new string[5] { "description", "narration", "particulars", "remarks", "details" }),
            new ImportField("ref", "Reference", Required: false, new string[8] { "ref", "ref no", "ref no.", "cheque no", "chq no", "utr", "reference", "chq./ref.no." }),
            new ImportField("debit", "Withdrawal", Required: false, new string[5] { "debit", "withdrawal", "withdrawal amt.", "withdrawal amount", "dr" }),
            new ImportField("credit", "Deposit", Required: false, new string[5] { "credit", "deposit", "deposit amt.", "deposit amount", "cr" }),
            new ImportField("amount", "Amount (+/−)", Required: false, new string[2] { "amount", "txn amount" })
        };
        Fields = fields;

        // Which side of the books a ledger holds its closing balance on.
        CustomerSide = new Regex("\\b(sundry\\s*debtors?|debtors?|customers?)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        SupplierSide = new Regex("\\b(sundry\\s*creditors?|creditors?|suppliers?)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        HashSet<string> groups = new HashSet<string>();
        groups.Add("group");
        groups.Add("under");
        groups.Add("group name");
        groups.Add("parent");
        groups.Add("parent group");
        groups.Add("ledger group");
        groups.Add("account group");
        groups.Add("under group");
        GroupColumn = groups;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    private static ImportField[] PartyFields()
    {
        ImportField[] fields = new ImportField[7];
        fields[0] = new ImportField("name", "Name", Required: true, new string[8] { "name", "party", "party name", "ledger", "ledger name", "customer", "supplier", "account name" });
        fields[1] = new ImportField("phone", "Mobile", Required: false, new string[6] { "mobile", "mobile no", "phone", "phone no", "contact", "mob" });
        fields[2] = new ImportField("address", "Address", Required: false, new string[3] { "address", "address1", "city" });
        fields[3] = new ImportField("gstin", "GSTIN", Required: false, new string[5] { "gstin", "gst no", "gst no.", "gstin/uin", "gst number" });
        fields[4] = new ImportField("balance", "Opening balance (Dr/Cr)", Required: false, new string[7] { "balance", "closing balance", "outstanding", "opening balance", "op. balance", "amount", "due" });
        fields[5] = new ImportField("limit", "Credit limit", Required: false, new string[2] { "credit limit", "limit" });
        fields[6] = new ImportField("state", "State", Required: false, new string[3] { "state", "state name", "state code" });
        return fields;
    }

    public static (List<string> Headers, List<string[]> Rows) ReadTable(string path)
    {
        List<string[]> rows = ReadRows(path);
        int hdr = HeaderRow(rows);
        // Only the header row's cells are trimmed here; body cells keep their spacing until a
        // caller trims them. With no rows at all the header list is empty.
        List<string> headers = ((rows.Count > hdr) ? rows[hdr].Select((string h) => h.Trim()).ToList() : new List<string>());
        // Rows above the header and rows whose cells are all blank are dropped, so a body row's
        // position no longer matches its line in the file.
        List<string[]> body = rows.Skip(hdr + 1).Where((string[] r) => r.Any((string c) => c.Trim() != "")).ToList();
        return (headers, body);
    }

    private static List<string[]> ReadRows(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        List<string[]> list = new List<string[]>();
        // FileShare.ReadWrite lets the file be read while another program still holds it open for
        // writing.
        FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            if (extension == ".xls" || extension == ".xlsx")
            {
                // The first sheet that holds any rows is read; an empty sheet falls through to the next one.
                IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream);
                try
                {
                    do
                    {
                        while (reader.Read())
                        {
                            // Every cell becomes text, so spreadsheet and CSV rows take the same
                            // path from here on.
                            list.Add(Enumerable.Range(0, reader.FieldCount).Select(delegate (int i)
                            {
                                // Spreadsheet dates are written as yyyy-MM-dd, which is the first
                                // layout TryDate accepts.
                                if (!(reader.GetValue(i) is DateTime dateTime))
                                {
                                    if (!(reader.GetValue(i) is double value))
                                    {
                                        return Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)?.Trim() ?? "";
                                    }

                                    // Numbers go through decimal before formatting, so a cell
                                    // holding 1250.5 becomes "1250.5" with invariant digits and no
                                    // thousands separator. TryAmount then reads this text back.
                                    return ((decimal)value).ToString(CultureInfo.InvariantCulture);
                                }

                                return dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                            }).ToArray());
                        }
                    }
                    while (list.Count == 0 && reader.NextResult());
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                }
            }
            else
            {
                // A byte order mark overrides the UTF-8 default.
                StreamReader text = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                try
                {
                    list.AddRange(ParseCsv(text.ReadToEnd()));
                }
                finally
                {
                    if (text != null)
                    {
                        text.Dispose();
                    }
                }
            }

            return list;
        }
        finally
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
    }

    private static int HeaderRow(List<string[]> rows)
    {
        // The aliases of every import kind are pooled, so the header is found before the kind is
        // known.
        HashSet<string> all = Fields.Values.SelectMany((ImportField[] f) => f).SelectMany((ImportField f) => f.Aliases).ToHashSet();
        // A row counts as the header once two of its cells match known aliases. One match alone
        // could be a title line such as "Stock" sitting above the table.
        int index = rows.FindIndex((string[] r) => r.Count((string c) => all.Contains(Norm(c))) >= 2);
        if (index < 0)
        {
            // When no row qualifies, the first row is taken as the header.
            return 0;
        }

        return index;
    }

    /// <summary>
    /// Works out which side of the books a party spreadsheet holds, from the file's own name, the lines above
    /// its table, a "Group" column and the Dr/Cr marks of the balances. Gives no answer unless every clue
    /// that speaks points the same way.
    /// </summary>
    public static ImportKind? PartySide(string path)
    {
        List<string[]> rows = ReadRows(path);
        int hdr = HeaderRow(rows);
        List<string> headers = ((rows.Count > hdr) ? rows[hdr].Select((string h) => h.Trim()).ToList() : new List<string>());
        List<string[]> body = rows.Skip(hdr + 1).Where((string[] r) => r.Any((string c) => c.Trim() != "")).ToList();
        // The file name counts as one vote, with underscores turned to spaces. Without that,
        // "sundry_debtors" would give no \b word boundary before "debtors" and would not match.
        List<ImportKind?> votes = new List<ImportKind?> { Side(Path.GetFileNameWithoutExtension(path).Replace('_', ' ')) };
        // Each line above the header, such as a report title, casts a vote of its own.
        votes.AddRange(from r in rows.Take(hdr)
                       select Side(string.Join(" ", r)));
        // Only the first column whose name matches a group alias is used.
        int group = headers.FindIndex((string h) => GroupColumn.Contains(Norm(h)));
        if (group >= 0)
        {
            // Each body row votes, and short rows vote null. A single row that names the other
            // group is enough to make the answer null.
            votes.AddRange(body.Select(delegate (string[] r)
            {
                if (group >= r.Length)
                {
                    return null;
                }

                return Side(r[group]);
            }));
        }

        // The customer field list is used only to find the balance column. The party field lists
        // for both sides are built by the same method, so either would give the same answer.
        if (AutoMap(ImportKind.Customers, headers).TryGetValue("balance", out var balance))
        {
            // Blank and zero balances are left out, so that a "0.00" row without a Dr or Cr mark
            // does not block the all-Dr or all-Cr test.
            List<string> balances = body.Select((string[] r) => (balance < r.Length) ? r[balance].Trim() : "").Where(delegate (string v)
            {
                TryAmount(v, out var amount);
                return amount != 0m;
            }).ToList();
            // A balance mark adds a vote only when every non-zero balance carries the same mark. A
            // mixed list adds nothing.
            bool allDebit = balances.Count > 0 && balances.All((string v) => v.EndsWith("Dr", StringComparison.OrdinalIgnoreCase));
            bool allCredit = balances.Count > 0 && balances.All((string v) => v.EndsWith("Cr", StringComparison.OrdinalIgnoreCase));
            if (allDebit)
            {
                votes.Add(ImportKind.Customers);
            }

            if (allCredit)
            {
                votes.Add(ImportKind.Suppliers);
            }
        }

        // Null votes are ignored. Two different sides, or no side at all, give no answer.
        List<ImportKind?> only = votes.Where(delegate (ImportKind? x) { return x is not null; }).Distinct().ToList();
        if (only.Count != 1)
        {
            return null;
        }

        return only[0];
    }

    private static ImportKind? Side(string text)
    {
        bool customers = CustomerSide.IsMatch(text);
        bool suppliers = SupplierSide.IsMatch(text);
        // Text that names both sides, or neither, gives no vote.
        if (customers != suppliers)
        {
            if (!customers)
            {
                return ImportKind.Suppliers;
            }

            return ImportKind.Customers;
        }

        return null;
    }

    /// <summary>
    /// Reads comma separated text. Commas and line breaks inside double quotes stay part of the value instead
    /// of ending the field or row.
    /// </summary>
    public static IEnumerable<string[]> ParseCsv(string text)
    {
        List<string> fields = new List<string>();
        StringBuilder word = new StringBuilder();
        bool quoted = false;
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote stands for one literal quote character.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                {
                    word.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    word.Append(c);
                }
            }
            else if (c == '"')
            {
                // A quote seen outside a quoted section opens one even in the middle of a field.
                // The quote character itself is never kept.
                quoted = true;
            }
            else if (c == ',')
            {
                // Trimming applies to quoted text as well, so spaces at the edges of a quoted
                // value are lost.
                fields.Add(word.ToString().Trim());
                word.Clear();
            }
            else if (c == '\n' || c == '\r')
            {
                // A CRLF pair ends a single row; a lone CR or a lone LF also ends a row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                fields.Add(word.ToString().Trim());
                word.Clear();
                // A blank line yields a row holding one empty field. ReadTable later drops it as
                // an all-blank row.
                yield return fields.ToArray();
                fields.Clear();
            }
            else
            {
                word.Append(c);
            }

            i++;
        }

        // A last line without a newline is still returned. Text that ends exactly on a newline
        // adds no empty row.
        if (word.Length > 0 || fields.Count > 0)
        {
            fields.Add(word.ToString().Trim());
            yield return fields.ToArray();
        }
    }

    private static string Norm(string s)
    {
        // "Item_Name " normalises to "item name", matching how the aliases are written.
        return s.Trim().ToLowerInvariant().Replace("_", " ");
    }

    public static Dictionary<string, int> AutoMap(ImportKind kind, IReadOnlyList<string> headers)
    {
        Dictionary<string, int> map = new Dictionary<string, int>();
        ImportField[] fields = Fields[kind];
        foreach (ImportField field in fields)
        {
            // Fields are taken in declaration order, and a column claimed by an earlier field is
            // skipped. So "name" takes a "Name" column before a later field can. Each field takes
            // the leftmost free matching column, and -1 means it gets none.
            int index = Enumerable.First(Enumerable.DefaultIfEmpty(from i in Enumerable.Range(0, headers.Count)
                                                                   where field.Aliases.Contains(Norm(headers[i])) && !map.ContainsValue(i)
                                                                   select i, -1));
            if (index >= 0)
            {
                map[field.Key] = index;
            }
        }

        return map;
    }

    /// <summary>
    /// Accepts the plain number, and the things that appear in real files — a currency
    /// sign, the "Dr" and "Cr" words, and parentheses for a negative value.
    /// </summary>
    public static bool TryAmount(string s, out decimal v)
    {
        v = 0m;
        // "Rs." is stripped before "Rs", so the dot does not stay behind. Commas are taken as
        // thousands separators only, so "1,23,456" reads as 123456.
        string text = s.Replace("₹", "").Replace("Rs.", "").Replace("Rs", "").Replace(",", "")
            .Trim();
        // A blank or a lone dash reads as zero and succeeds. This is why callers test the value
        // rather than the result.
        if (text == "" || text == "-")
        {
            return true;
        }

        int sign = 1;
        decimal result;
        // "Cr" makes the amount negative and "Dr" leaves it positive. For example, "1,500 Cr"
        // gives -1500.
        if (text.EndsWith("Cr", StringComparison.OrdinalIgnoreCase))
        {
            sign = -1;
            text = text.Substring(0, text.Length - 2).Trim();
        }
        else if (text.EndsWith("Dr", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Substring(0, text.Length - 2).Trim();
        }

        if (text.StartsWith('(') && text.EndsWith(')'))
        {
            // Parentheses flip whatever sign is already set, so "(200) Cr" gives +200.
            sign = -sign;
            text = text.Substring(1, text.Length - 2);
        }

        // NumberStyles.Number also accepts a leading minus, so "-50 Dr" gives -50.
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out result))
        {
            return false;
        }

        v = sign * result;
        return true;
    }

    /// <summary>Reads the date layouts found in such files; a date with only a month means its last day.</summary>
    public static bool TryDate(string s, out DateOnly d)
    {
        string[] formats = new string[13]
        {
            "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd-MMM-yyyy", "dd MMM yyyy", "dd.MM.yyyy", "dd-MM-yy", "dd/MM/yy", "MM/yyyy",
            "MM-yyyy", "MMM-yy", "MM/yy"
        };
        if (DateOnly.TryParseExact(s.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
        {
            // The month-only layouts are at most 7 characters long and the full-date layouts are
            // longer, so the length tells them apart. For example, "02/2024" gives 2024-02-29.
            if (s.Trim().Length <= 7)
            {
                d = new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month));
            }

            return true;
        }

        return false;
    }

    public async Task<string> HashFileAsync(string path)
    {
        FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            return Convert.ToHexString(await SHA256.HashDataAsync(input));
        }
        finally
        {
            if (input != null)
            {
                await input.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Reads the file and checks its rows against the given column mapping, the one remembered for these
    /// headers, or one worked out from the header names.
    /// </summary>
    public async Task<ImportPreview> PreviewAsync(ImportKind kind, string path, Dictionary<string, int>? mapping = null)
    {
        var (headers, rows) = ReadTable(path);
        // A mapping passed in wins over a remembered one, and a remembered one wins over the one
        // worked out from header names.
        Dictionary<string, int> map = mapping ?? (await SavedMappingAsync(kind, headers) ?? AutoMap(kind, headers));
        string hash = await HashFileAsync(path);
        List<Dictionary<string, string>> table = rows.Select(delegate (string[] r)
        {
            // A row too short for a mapped column gets "" for that field, not an error.
            return Fields[kind].Where((ImportField f) => map.ContainsKey(f.Key)).ToDictionary((ImportField f) => f.Key, (ImportField f) => (map[f.Key] < r.Length) ? r[map[f.Key]].Trim() : "");
        }).ToList();
        // Row numbers start at 2 on the assumption that the header is line 1 and nothing was
        // skipped. Skipped or blank lines shift the numbers shown from the real lines.
        return await CheckAsync(kind, Path.GetFileName(path), hash, headers, map, table, Enumerable.Range(2, rows.Count).ToList(), null);
    }

    public async Task<ImportPreview> PreviewAsync(SourceTable table)
    {
        var (headers, map, rows, source) = Shape(table);
        ImportPreview importPreview = await CheckAsync(table.Kind, table.FileName, TableHash(table), headers, map, rows, source, SoftwareOf(table.Source));
        return importPreview with { Openings = table.Openings, OpeningsDate = table.OpeningsDate, CurrentFiguresFrom = table.CurrentFiguresFrom };
    }

    private static (List<string> Headers, Dictionary<string, int> Map, List<Dictionary<string, string>> Rows, List<int> Source) Shape(SourceTable table)
    {
        // Only fields that at least one row actually carries become columns.
        List<ImportField> fields = Fields[table.Kind].Where((ImportField f) => table.Rows.Any((Dictionary<string, string> r) => r.ContainsKey(f.Key))).ToList();
        List<string> headers = fields.Select((ImportField f) => f.Label).ToList();
        // Each column's index is its position in the synthetic header list, not a position in any
        // original file.
        Dictionary<string, int> map = fields.Select((ImportField f, int i) => (Key: f.Key, Index: i)).ToDictionary(x => x.Key, x => x.Index);
        List<Dictionary<string, string>> rows = table.Rows.Select((Dictionary<string, string> r) => fields.ToDictionary((ImportField f) => f.Key, (ImportField f) => (r.GetValueOrDefault(f.Key) ?? "").Trim())).ToList();
        // A row with no valid SourceRowKey falls back to its position plus 2. NumberStyles.None
        // refuses signs and spaces.
        List<int> source = table.Rows.Select((Dictionary<string, string> r, int i) => (r.TryGetValue(SourceRowKey, out string? row) && int.TryParse(row, NumberStyles.None, CultureInfo.InvariantCulture, out int number)) ? number : i + 2).ToList();
        return (headers, map, rows, source);
    }

    private static string ItemListOf(string software)
    {
        switch (software)
        {
            case "Marg":
                return "Marg's Product Export";
            case "Busy":
                return "Busy's item list";
            case "Tally":
                return "Tally's masters";
            default:
                return "the list of items";
        }
    }

    /// <summary>
    /// The unit Prilarex keeps for a unit as another program spells it: "Kgs" is KG, "Ltr." is L and
    /// "Pcs" is PCS; a blank unit is PCS. A unit not listed is kept as written, in capitals.
    /// </summary>
    internal static string UnitOf(string unit) => unit.Trim().TrimEnd('.').Trim().ToUpperInvariant() switch
    {
        "" or "PC" or "PCS" or "PIECE" or "PIECES" => "PCS",
        "KG" or "KGS" or "KILO" or "KILOS" or "KILOGRAM" or "KILOGRAMS" => "KG",
        "G" or "GM" or "GMS" or "GRM" or "GRAM" or "GRAMS" => "G",
        "L" or "LT" or "LTR" or "LTRS" or "LITRE" or "LITRES" or "LITER" or "LITERS" => "L",
        "ML" or "MLS" or "MLT" => "ML",
        "PKT" or "PKTS" or "PACK" or "PACKET" or "PACKETS" => "PKT",
        "DOZ" or "DOZEN" or "DOZENS" => "DOZ",
        "MTR" or "MTRS" or "METER" or "METERS" or "METRE" or "METRES" => "MTR",
        var other => other,
    };

    /// <summary>
    /// The totals a checked list brings in, under the same keys the readers total a file by: the stock's
    /// value at cost for items, what customers owe and what the shop owes suppliers. Only rows that will be
    /// brought in count.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal> Totals(ImportPreview preview)
    {
        var totals = new Dictionary<string, decimal>();
        switch (preview.Kind)
        {
            case ImportKind.Items:
                totals[StockValueTotal] = preview.Rows.Where(r => r.Action is "create" or "stock" or "lot")
                    .Select(r => OpeningStockOf(r.Values)).Where(o => o.Qty > 0)
                    .Sum(o => Rounding.Money(o.Qty * o.Cost));
                break;
            case ImportKind.Customers:
            case ImportKind.Suppliers:
                totals[preview.Kind == ImportKind.Customers ? DebtorsTotal : CreditorsTotal] = preview.Rows
                    .Where(r => r.Action == "create").Sum(r => OpeningDue(preview.Kind, Text("balance", r.Values)));
                break;
        }
        return totals;
    }

    /// <summary>
    /// Whether a list of suppliers has a balance written as a bare figure, with no Dr or Cr beside it: such a
    /// figure is read as what the shop owes, so the check says so.
    /// </summary>
    public static bool PlainSupplierFigures(ImportPreview preview) =>
        preview.Kind == ImportKind.Suppliers && preview.Rows.Any(r => r.Action == "create"
            && Number("balance", r.Values) != 0m && !Marked(Text("balance", r.Values)));

    /// <summary>
    /// The lists in the folders that look like something to import, newest first: each spreadsheet or CSV
    /// file whose header names a kind's required columns, with the kind whose columns it has the most of.
    /// A file that cannot be read is passed over; at most maxFiles are looked into.
    /// </summary>
    public static IReadOnlyList<DiscoveredSource> Discover(IEnumerable<string> folders, int maxFiles)
    {
        var files = folders.Where(Directory.Exists)
            .SelectMany(f => Directory.EnumerateFiles(f))
            .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".xls" or ".xlsx" or ".csv")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTime)
            .Take(maxFiles);
        var found = new List<DiscoveredSource>();
        foreach (var file in files)
        {
            List<string> headers;
            try
            {
                headers = ReadTable(file.FullName).Headers;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
                                          or ExcelDataReader.Exceptions.ExcelReaderException or NotSupportedException)
            {
                // A file another program holds locked, or one that is no spreadsheet after all.
                continue;
            }
            var best = Fields.Select(k => (Kind: k.Key, Map: AutoMap(k.Key, headers), Required: k.Value.Where(f => f.Required).ToList()))
                .Where(k => k.Required.All(f => k.Map.ContainsKey(f.Key)))
                .OrderByDescending(k => k.Map.Count)
                .FirstOrDefault();
            if (best.Map is null) continue;
            found.Add(new DiscoveredSource(file.FullName, best.Kind, best.Required.Count, file.LastWriteTime));
        }
        return found;
    }

    // The key under which an import's opening postings are made: the file's hash, cut so that the key with
    // a party's id fits a document's 64 characters, then the part.
    private static string ImportKey(string hash, string part) => $"import:{hash[..Math.Min(16, hash.Length)]}:{part}";

    // The setting under which the openings read from a file wait until they are posted.
    private static string PendingKey(string hash) => "import.pending." + hash;

    // A file's headers as one short mark, so a later file with the same columns finds its mapping.
    private static string Signature(IReadOnlyList<string> headers) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\u001f", headers.Select(Norm)))))[..32];

    /// <summary>The mapping saved by the last import of a file with these headers, if there was one.</summary>
    private async Task<Dictionary<string, int>?> SavedMappingAsync(ImportKind kind, IReadOnlyList<string> headers)
    {
        await using var db = dbs.Create();
        var saved = await SettingsStore.GetAsync(db, $"import.map.{kind}.{Signature(headers)}");
        return saved is null ? null : JsonSerializer.Deserialize<Dictionary<string, int>>(saved);
    }

    // A read table's own mark: its kind and every row's fields in order, so the same table read again from
    // the same file marks alike and an import of it is known.
    private static string TableHash(SourceTable table)
    {
        var text = new StringBuilder().Append(table.Kind).Append('\u001e');
        foreach (var row in table.Rows)
        {
            foreach (var (key, value) in row.OrderBy(x => x.Key, StringComparer.Ordinal))
                text.Append(key).Append('\u001f').Append(value).Append('\u001f');
            text.Append('\u001e');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    // The old program a table came from, named first in its source ("Marg Stock Status (Excel)"); null
    // when the source names none.
    private static string? SoftwareOf(string source) =>
        Enum.GetNames<OldSoftware>().Where(n => n != nameof(OldSoftware.Other))
            .FirstOrDefault(n => source.StartsWith(n, StringComparison.OrdinalIgnoreCase));

    // Each of the named fields that holds something other than an amount. The message starts with the
    // field's key, which the screen turns into its label.
    private static void NumberProblems(Dictionary<string, string> row, List<string> problems, params string[] keys)
    {
        foreach (var key in keys)
            if (row.TryGetValue(key, out var value) && value != "" && !TryAmount(value, out _))
                problems.Add($"{key} '{value}' is not a number");
    }

    // Stock below zero cannot be an opening: the old software's own figures are wrong there.
    private static bool NegativeStock(Dictionary<string, string> row) =>
        TryAmount(row.GetValueOrDefault("stock", ""), out var stock) && stock < 0;

    // A row from a file that carries no GST column at all: the old software gave no rate for anything.
    private static bool GstMissing(Dictionary<string, string> row) => !row.ContainsKey("gst");

    private static string NoGst(string name, string? software) =>
        $"{name} has no GST % in {software ?? "this file"}: an item that should have tax must not be sold without it. " +
        $"Give the items their GST % in {software ?? "the file"}, then bring the list in again.";

    // A statement line's own mark: the whole row, so a line that differs in any column is a new line.
    private static string RowHash(Dictionary<string, string> row) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\u001e",
            row.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "\u001f" + x.Value)))));

    /// <summary>
    /// A statement line's amount, money in positive: its own signed amount, else the deposit less the
    /// withdrawal. A statement is the bank's book, where the shop's money in is a credit, so an amount
    /// marked Cr is money in and one marked Dr money out.
    /// </summary>
    private static decimal BankAmount(Dictionary<string, string> row, out bool read)
    {
        var amount = Text("amount", row);
        if (amount != "")
        {
            read = TryAmount(amount, out var signed);
            return Marked(amount) ? -signed : signed;
        }
        read = TryAmount(Text("credit", row), out var credit) & TryAmount(Text("debit", row), out var debit);
        return Math.Abs(credit) - Math.Abs(debit);
    }

    // An amount with its side written beside it.
    private static bool Marked(string amount) =>
        amount.EndsWith("Dr", StringComparison.OrdinalIgnoreCase) || amount.EndsWith("Cr", StringComparison.OrdinalIgnoreCase);

    // A row's opening stock: the quantity and what one unit cost.
    private static (decimal Qty, decimal Cost) OpeningStockOf(Dictionary<string, string> row) =>
        (Rounding.Quantity(Number("stock", row)), Rounding.UnitPrice(Number("cost", row)));

    private static string Text(string key, Dictionary<string, string> row) => (row.GetValueOrDefault(key) ?? "").Trim();

    // A blank or unreadable figure is zero; the preview has already reported an unreadable one.
    private static decimal Number(string key, Dictionary<string, string> row) => TryAmount(Text(key, row), out var value) ? value : 0m;

    /// <summary>
    /// A party's opening due as the books post it, the party's own side positive: what a customer owes,
    /// what the shop owes a supplier. Dr is what is owed to the shop and Cr what the shop owes; a bare
    /// figure on a list of suppliers is what the shop owes them.
    /// </summary>
    private static decimal OpeningDue(ImportKind kind, string balance)
    {
        if (!TryAmount(balance, out var signed)) return 0m;
        // TryAmount reads Dr positive and Cr negative, a customer's side already; a supplier's marked
        // balance is the other way round.
        return Rounding.Money(kind == ImportKind.Suppliers && Marked(balance) ? -signed : signed);
    }

    // Whether any row brings in opening stock or an opening balance.
    private static bool HasOpenings(ImportPreview p) => p.Kind switch
    {
        ImportKind.Items => p.Rows.Any(r => r.Action is "create" or "stock" or "lot" && Number("stock", r.Values) > 0),
        ImportKind.Customers or ImportKind.Suppliers => p.Rows.Any(r => r.Action == "create" && Number("balance", r.Values) != 0),
        _ => false,
    };

    // An MRP lot item's opening stock: a line for each of its rows with stock, each at its own MRP, the
    // item's where a row gives none.
    private static IEnumerable<OpeningStockLine> LotLines(Guid productId, decimal mrp, IEnumerable<ImportRowResult> rows)
    {
        foreach (var row in rows)
        {
            var (qty, cost) = OpeningStockOf(row.Values);
            if (qty <= 0) continue;
            yield return new OpeningStockLine(productId, qty, cost, Text("batch", row.Values),
                TryDate(Text("expiry", row.Values), out var expiry) ? expiry : null,
                Rounding.UnitPrice(MrpLotMerge.Mrp(row.Values) ?? mrp));
        }
    }

    /// <summary>
    /// Today's stock of a checked list: the items in Prilarex that take it, found again by their code,
    /// barcode or name, each with its own row's stock or, for an item with MRP lots, a line per lot.
    /// </summary>
    private async Task<List<OpeningStockLine>> TodaysStockLinesAsync(ImportPreview preview)
    {
        await using var db = dbs.Create();
        var items = await ItemsInPrilarex.LoadAsync(db);
        var lots = preview.Rows.Where(r => r.Action == "lot" && r.LotOf is not null).ToLookup(r => r.LotOf!.Value);
        var lines = new List<OpeningStockLine>();
        foreach (var row in preview.Rows.Where(r => r.Action == "stock"))
        {
            // An item removed from Prilarex since the check takes nothing.
            if (items.Find(row.Values).Item is not { } item) continue;
            lines.AddRange(LotLines(item.Id, item.Mrp, lots[row.RowNo].Prepend(row)));
        }
        return lines;
    }

    /// <summary>
    /// Year-start figures stand only as on the day the books began: brought in as on any other day, they
    /// would be a year out of date.
    /// </summary>
    private static Task RefuseYearStartOpeningsAsync(Session s, ImportPreview preview, DateOnly? openingDate)
    {
        if (preview.Openings != OpeningsAsOf.YearStart || (preview.OpeningsDate is { } start && start == openingDate))
            return Task.CompletedTask;
        var what = preview.Kind == ImportKind.Items ? "stock" : "balances";
        var verb = preview.Kind == ImportKind.Items ? "is" : "are";
        var asOn = preview.OpeningsDate is { } day ? $"as on {day:dd-MM-yyyy}, the start of the year" : "as on the start of the year";
        var wanted = openingDate is { } cut ? $"as on {cut:dd-MM-yyyy}" : "today's";
        var today = preview.CurrentFiguresFrom is { Length: > 0 } from ? from + " " : "";
        throw new PrilarexException(
            $"The {what} in {preview.FileName} {verb} {asOn}, not {wanted}. {today}Nothing was imported.");
    }

    /// <summary>
    /// Openings dated before bills Prilarex already has would go in behind them, after those bills took
    /// their stock and dues without them, so they are refused.
    /// </summary>
    private async Task RefuseOpeningsAfterBillsAsync(Session s, DateOnly? asOf, string nothing)
    {
        // Openings with no date go in as on today, after every bill.
        if (asOf is not { } day) return;
        await using var db = dbs.Create();
        var bill = await db.Documents.AsNoTracking()
            .Where(d => d.StoreId == s.StoreId && d.BusinessDate > day
                && (d.Type == DocType.Sale || d.Type == DocType.SaleReturn || d.Type == DocType.Purchase || d.Type == DocType.PurchaseReturn))
            .OrderBy(d => d.BusinessDate).ThenBy(d => d.Number)
            .Select(d => new { d.DocNo, d.BusinessDate })
            .FirstOrDefaultAsync();
        if (bill is not null)
            throw new PrilarexException(
                $"Prilarex already has bills after {day:dd-MM-yyyy}, from {bill.DocNo} of {bill.BusinessDate:dd-MM-yyyy} on: " +
                $"openings as on {day:dd-MM-yyyy} would go in behind them. {nothing}");
    }
}
