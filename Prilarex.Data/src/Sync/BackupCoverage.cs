using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Sync;

/// <summary>
/// How far the online backup reaches, declared one column at a time, and checked against the
/// shop's database by the build.
///
/// <para>
/// <b>To add a table to the shop file</b>, add it to <see cref="Tables"/>
/// and say, for every column it has, how a restore from a base and its increments gets it back:
/// </para>
/// <list type="bullet">
///   <item><see cref="Event"/>: an event carries it, so the increments restore it</item>
///   <item><see cref="Table"/>: <see cref="IncrementTables"/> carries it wholesale</item>
///   <item><see cref="Rows"/>: a <see cref="RowSet"/> carries it</item>
///   <item><see cref="Not"/>: never carried, with the reason a restore does without it</item>
/// </list>
/// <para>
/// <see cref="Problems(IModel)"/> names every place where this declaration and the schema disagree.
/// </para>
///
/// <para>
/// <b>To add an event</b>, name it in <see cref="EventTypes"/>: an <see cref="Event"/> group must
/// name one of those, or <see cref="EveryEvent"/>.
/// </para>
/// </summary>
public static class BackupCoverage
{
    /// <summary>The event detail of the columns that every event carries.</summary>
    public const string EveryEvent = "every event";
    /// <summary>
    /// Reused as the Not reason by every table whose columns are set once at setup. The reason must
    /// not be blank, or Problems reports it.
    /// </summary>
    private const string Fixed =
        "Set when the shop is set up and never changed after it, so the base has it.";
    private const string Recomputed =
        "Recomputed from the ledgers once the increments are applied (RecoveryApplier.RecomputeAsync).";
    /// <summary>
    /// For tables known by a natural key through OfKnownBy, where a restore gives the row a new
    /// surrogate Id.
    /// </summary>
    private const string MadeAnew =
        "Made anew by a restore; the row is known by its natural key.";
    /// <summary>
    /// The row set names double as the Detail of their Rows groups and as the names written into an
    /// increment. Renaming one changes the fingerprint and makes older builds refuse increments
    /// that carry it.
    /// </summary>
    private const string ItemCosts =
        "ItemCosts";
    private const string BarcodeUnits =
        "BarcodeUnits";
    private const string PartyDetails =
        "PartyDetails";
    private const string PointsExpired =
        "PointsExpired";
    private const string DayCloses =
        "DayCloses";
    private const string Imports =
        "Imports";
    private const string BankLines =
        "BankLines";
    private const string Prints =
        "Prints";
    private const string SupplierCodes =
        "SupplierCodes";

    /// <summary>
    /// The tables of the shop file, with each column's way to a restore.
    /// </summary>
    private static readonly Declared[] Tables = new[]
    {
        // ---- the shop itself ----
        Of<Store>(
            Not(reason: Fixed,
                "Id", "Code", "PriceMode", "Currency", "TimeZone", "FyStartMonth", "IsDemo", "CreatedAt"),
            Table("Shop", "Name", "Address", "Phone", "Gstin", "StateCode", "Regime")),
        Of<Installation>(
            Not(reason: "This computer's identity. A restore keeps the base's and moves it to a new epoch (BackupService.RestoreAsync).",
                "Id", "StoreId", "DeviceName", "Epoch", "CreatedAt")),
        Of<Setting>(
            Table("Settings", "Key", "Value")),
        Of<User>(
            Table("Users", "Id", "StoreId", "Name", "Username", "Role", "SecretHash", "Active",
                "FailedAttempts", "LockedUntil", "CreatedAt")),
        Of<AuditLog>(
            Table("Audit", "Id", "StoreId", "At", "UserId", "Action", "EntityType", "EntityId", "Details")),

        // ---- the catalogue ----
        Of<Category>(
            Table("Categories", "Id", "StoreId", "Name")),
        Of<Product>(
            Event("product.upserted",
                "Id", "StoreId", "Sku", "Name", "NameLower", "CategoryId", "Brand", "Rack", "BaseUnit", "IsLoose",
                "SalePrice", "Mrp", "TaxRate", "CessRate", "DiscountPercent", "Hsn", "ReorderLevel", "TrackBatches",
                "Active", "Version", "UpdatedAt", "Discontinued", "Hidden", "FastCode", "GstSupply", "RateA",
                "RateB", "RateC", "BuyInPack", "DefaultSaleQty", "NegativeStock", "MaxQty", "ReorderQty",
                "ReorderDays", "MaxDiscountPercent", "MinMarginPercent", "PurchaseDiscountPercent"),
            Rows(ItemCosts, "LastPurchaseCost"),
            Not(reason: Recomputed, "OnHand", "StockValue", "AvgCost")),
        OfKnownBy<ProductUnit>(
            new[] { nameof(ProductUnit.ProductId), nameof(ProductUnit.Unit) },
            Not(reason: MadeAnew,
                "Id"),
            Event("product.upserted",
                "ProductId", "Unit", "Factor", "SalePrice")),
        OfKnownBy<Barcode>(
            new[] { nameof(Barcode.Code) },
            Not(reason: MadeAnew,
                "Id"),
            Event("product.upserted",
                "StoreId", "ProductId", "Code"),
            Rows(BarcodeUnits,
                "Unit")),
        Of<Batch>(
            Event("document.posted",
                "Id", "ProductId", "BatchNo", "Expiry", "Mrp", "SalePrice", "MfgDate"),
            Not(reason: Recomputed, "OnHand")),
        Of<SupplierItemCode>(
            Rows(SupplierCodes, "Id", "StoreId", "SupplierId", "Code", "ProductId", "UpdatedAt")),
        Of<Scheme>(
            Table("Schemes", "Id", "StoreId", "ProductId", "BuyQty", "FreeQty", "From", "To", "Active")),

        // ---- parties and accounting ----
        Of<Party>(
            Event("party.upserted",
                "Id", "StoreId", "Kind", "Name", "Phone", "Gstin", "StateCode", "CreditLimit", "Active", "Version",
                "RegType", "Area", "Route", "CreditDays", "RateLevel", "Phone2", "Email"),
            Rows(PartyDetails,
                "Address", "UpdatedAt"),
            Not(reason: Recomputed, "Balance", "LoyaltyPoints")),
        Of<AccountGroup>(
            Table("Groups",
                "Id", "Code", "Name", "ParentId", "Nature", "Direct", "Sort"),
            Not(reason: "The system groups are the chart's own (ChartSeed); a group the owner makes is never one, and a restore never changes it.",
                "IsSystem")),
        Of<Account>(
            Table("Ledgers",
                "Id", "Code", "Name", "Type", "GroupId", "Alias", "BankAccountNo", "Ifsc", "BankBranch"),
            Not(reason: "The system ledgers are the chart's own (Acc.All); a ledger the owner makes is never one, and a restore never changes it.",
                "IsSystem")),
        Of<Document>(
            Event("document.posted",
                "Id", "StoreId", "Type", "Series", "Fy", "Number", "Revision", "DocNo", "BusinessDate", "PostedAt",
                "UserId", "PartyId", "PartyName", "PartyGstin", "RefNo", "RefDate", "Status", "OriginalDocId",
                "CancelledByDocId", "Regime", "PriceMode", "Supply", "Gross", "ItemDiscount", "SchemeDiscount",
                "BillDiscount", "Taxable", "Cgst", "Sgst", "Igst", "Cess", "OtherCharges", "RoundOff", "Total",
                "CostTotal", "LoyaltyEarned", "LoyaltyRedeemed", "ExpenseHead", "Narration", "IdempotencyKey",
                "WalkInAddress", "WalkInStateCode", "ExchangeLinkId"),
            Not(reason: "Made only on the Melrotro Prilarex server (PostgreSQL), which has no online backup. It is empty in a shop file.",
                "RequestHash"),
            Rows(Prints,
                "PrintCount"),
            Not(reason: "Always 1: a posted document never changes, and a replayed one is version 1 too.",
                "Version")),
        Of<DocumentLine>(
            Event("document.posted",
                "Id", "DocumentId", "LineNo", "ProductId", "ProductName", "Hsn", "BatchId", "BatchNo", "Expiry",
                "Unit", "UnitFactor", "Qty", "FreeQty", "BaseQty", "UnitPrice", "Mrp", "DiscountPercent",
                "ItemDiscount", "SchemeDiscount", "BillDiscount", "Gross", "Taxable", "TaxRate", "CessRate", "Cgst",
                "Sgst", "Igst", "Cess", "LineTotal", "UnitCost", "CostAmount", "OriginalLineId", "Disposition",
                "Reason", "PriceOverridden", "TypedFreeQty", "Discount2Percent", "MfgDate")),
        Of<Tender>(
            Event("document.posted",
                "Id", "DocumentId", "Mode", "Amount", "Tendered", "Change", "Reference", "Verification")),
        Of<Allocation>(
            Event("document.posted",
                "Id", "SourceDocId", "TargetDocId", "Amount")),
        OfKnownBy<StockMovement>(
            new[] { nameof(StockMovement.Id) },
            Not(reason: "Numbered again by the restored file, in the order the movements are replayed. A movement is known by its Id.",
                "Seq"),
            Event("document.posted",
                "Id", "StoreId", "ProductId", "BatchId", "DocumentId", "DocumentLineId", "Location", "Qty", "UnitCost",
                "Value", "BusinessDate", "PostedAt", "Reason", "ReversalOfId")),
        Of<JournalEntry>(
            Event("document.posted",
                "Id", "StoreId", "DocumentId", "BusinessDate", "PostedAt", "Narration", "ReversalOfId")),
        Of<JournalLine>(
            Event("document.posted",
                "Id", "EntryId", "AccountId", "PartyId", "Debit", "Credit")),

        // ---- what is built next to the counter ----
        Of<LoyaltyEntry>(
            Event("document.posted",
                "Id", "PartyId", "DocumentId", "Kind", "Points", "Value", "BusinessDate", "ExpiresOn"),
            Rows(PointsExpired,
                "Expired"),
            Not(reason: Recomputed, "Remaining")),
        Of<DeliveryOrder>(
            Table("Deliveries",
                "Id", "DocumentId", "Address", "Phone", "Status", "AssignedTo", "Notes", "UpdatedAt")),
        Of<Draft>(
            Not(reason: "Parked bills and autosaves are work in progress at a counter, not the shop's records. A restore has those of its base.",
                "Id", "Kind", "Label", "PayloadJson", "UserId", "Held", "UpdatedAt")),

        // ---- the counter day, and the outside records ----
        Of<DayClose>(
            Rows(DayCloses,
                "Id", "StoreId", "BusinessDate", "OpeningCash", "ExpectedCash", "CountedCash", "Difference",
                "TenderTotalsJson", "ClosedBy", "ClosedAt", "Reopened", "Notes")),
        Of<DrawerEvent>(
            Table("Drawer",
                "Id", "At", "UserId", "Reason", "DocumentId", "Succeeded")),
        Of<ImportBatch>(
            Rows(Imports,
                "Id", "Kind", "FileName", "FileHash", "RowsTotal", "RowsImported", "RowsSkipped", "At", "UserId")),
        Of<BankStatementLine>(
            Rows(BankLines,
                "Id", "ImportBatchId", "Date", "Description", "Reference", "Amount", "RowHash", "MatchedTenderId",
                "MatchedDocumentId", "ReconciledAt")),
        Of<Counter>(
            Not(reason: "Bill number counters are kept ahead of every replayed bill (RecoveryApplier). The others (item codes, in-store barcodes) skip codes already taken.",
                "Key", "Next")),

        // ---- replication's own records ----
        Of<OutboxEvent>(
            Event(EveryEvent,
                "Seq", "EventId", "Epoch", "StoreId", "InstallationId", "EntityType", "EntityId", "EntityVersion",
                "EventType", "PayloadJson", "CreatedAt"),
            Not(reason: "This computer's upload progress. A restored shop's changes are pending again (OnlineReplay).",
                "Status", "AckedAt", "Attempts", "LastError")),
    };

    /// <summary>
    /// The rows an increment carries whole, and how the online backup gets each set back from
    /// its increments: which rows to send (the increment's scope), and how to put them back.
    /// A patch set refreshes the columns it carries; an upsert set carries whole rows.
    /// </summary>
    public static readonly IReadOnlyList<RowSet> RowSets = new[]
    {
        RowSet.Patch<Product>(ItemCosts,
            (db, s) => db.Products.Where(p => s.Products.Contains(p.Id) || db.DocumentLines
                .Any(l => s.Documents.Contains(l.DocumentId) && l.ProductId == p.Id))),
        RowSet.Patch<Barcode>(BarcodeUnits,
            (db, s) => db.Barcodes.Where(b => s.Products.Contains(b.ProductId))),
        RowSet.Patch<Party>(PartyDetails,
            (db, s) => db.Parties.Where(p => s.Parties.Contains(p.Id) || db.Documents.Any(d =>
                s.Documents.Contains(d.Id) && d.PartyId == p.Id))),
        RowSet.Patch<LoyaltyEntry>(PointsExpired,
            (db, s) => db.LoyaltyEntries.Where(e => e.Expired != 0 && db.LoyaltyEntries.Any(x =>
                s.Documents.Contains(x.DocumentId) && x.PartyId == e.PartyId))),
        RowSet.Upsert<DayClose>(DayCloses,
            (db, s) => db.DayCloses.Where(c => db.AuditLogs.Any(a =>
                a.Id > s.AuditAfter && a.EntityId == c.Id))),
        RowSet.Upsert<ImportBatch>(Imports,
            (db, s) => db.ImportBatches.Where(b => db.AuditLogs.Any(a =>
                a.Id > s.AuditAfter && a.EntityId == b.Id))),
        RowSet.Upsert<BankStatementLine>(BankLines,
            (db, s) => db.BankStatementLines.Where(l => db.AuditLogs.Any(a =>
                a.Id > s.AuditAfter && (a.EntityId == l.Id || a.EntityId == l.ImportBatchId)))),
        RowSet.Patch<Document>(Prints,
            (db, s) => db.Documents.Where(d => s.Documents.Contains(d.Id) || db.AuditLogs.Any(a =>
                a.Id > s.AuditAfter && a.Action == "document.print" && a.EntityId == d.Id))),
        RowSet.Upsert<SupplierItemCode>(SupplierCodes,
            (db, s) => db.SupplierItemCodes.Where(c => db.Documents.Any(d =>
                s.Documents.Contains(d.Id) && d.PartyId == c.SupplierId))),
    };

    /// <summary>Every column, in declaration order: the one list the rest of this derives from.</summary>
    public static readonly IReadOnlyList<Coverage> Columns =
        Tables.SelectMany(t => t.Groups.SelectMany(g =>
            g.Columns.Select(c => new Coverage(t.Entity, c, g.Carry, g.Detail)))).ToArray();

    /// <summary>
    /// The settings the online backup does not carry: every one whose key starts with one of
    /// these prefixes (<see cref="CarriesSetting"/>).
    /// </summary>
    public static readonly IReadOnlyList<string> SettingsNotCarried = new[]
    {
        "sync.", "licence", "backup.online", "backup.reminded", "backup.last",
        "restore.", "recovery.through.", "installation.id", "migration.state"
    };

    /// <summary>
    /// These settings are carried by the online backup, since SettingsNotCarried does not cover
    /// them, but they are not part of the fingerprint. Nothing in this file reads the list.
    /// </summary>
    public static readonly IReadOnlyList<string> SettingsCloudRecoveryLacks = new[]
    {
        "freeze.upto", "gst.rates.", "gst.returns", "gst.sent-to-ca"
    };

    /// <summary>Whether the online backup carries the setting with this key.</summary>
    public static bool CarriesSetting(string key) =>
        !SettingsNotCarried.Any(p => key.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// The coverage fingerprint, derived from <see cref="Columns"/>, <see cref="RowSets"/> and
    /// <see cref="SettingsNotCarried"/>. Adding or reclassifying a carried column, or adding a
    /// row set, changes it.
    /// </summary>
    public static string Fingerprint => LazyFingerprint.Value;
    /// <summary>
    /// Lazy, so the SHA-256 over every column is computed once per process and only when first
    /// asked for. Columns, RowSets and SettingsNotCarried are static readonly and fixed after type
    /// initialisation, so the cached value cannot go stale.
    /// </summary>
    private static readonly Lazy<string> LazyFingerprint =
        new(() => FingerprintOf(Columns, RowSets, SettingsNotCarried));

    /// <summary>
    /// The fingerprint of these declarations: the carried columns, the row sets and the settings
    /// not carried, in ordinal order.
    /// </summary>
    public static string FingerprintOf(
        IEnumerable<Coverage> columns, IEnumerable<RowSet> rowSets, IEnumerable<string> settingsNotCarried)
    {
        // Not columns are left out so that their reasons can be reworded freely. Sorting makes the
        // result independent of declaration order, and joining with "\n" keeps each entry on its
        // own line.
        var fold = columns
            .Where(c => c.Carry != Carry.Not)
            .Select(c => $"column {c.Entity.Name}.{c.Column}: {c.Carry} {c.Detail}")
            .Concat(rowSets.Select(r =>
                $"rows {r.Name}: {r.Entity.Name} {r.Mode} {(r.Before ? "before" : "after")} the events"))
            .Concat(settingsNotCarried.Select(k => "setting not carried: " + k))
            .Order(StringComparer.Ordinal);
        // The hash covers only carried columns, row sets and settings not carried, sorted
        // ordinally, so reordering declarations or rewording a Not reason leaves it unchanged,
        // while reclassifying a carried column, renaming an event, table or set, or flipping a
        // set's Before changes it. The hex digest is cut to its first 32 characters, 128 of the
        // 256 bits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", fold))))[..32];
    }

    /// <summary>How the online backup carries one column.</summary>
    public static Coverage Of(Type entity, string column) =>
        Columns.FirstOrDefault(c => c.Entity == entity && c.Column == column);

    /// <summary>
    /// The natural key a row is known by in an increment: the table's
    /// <see cref="Declared.KnownBy"/> when it declares one, otherwise the primary key.
    /// </summary>
    public static IReadOnlyList<string> KeyOf(IEntityType entity)
    {
        // Tables are matched by CLR type. An entity with no declaration, or one declared with Of
        // rather than OfKnownBy, falls back to the primary key, which must then exist; the '!'
        // assumes every shop table has one.
        var by = Tables.FirstOrDefault(t => t.Entity == entity.ClrType);
        // An empty KnownBy counts the same as none; Of always passes an empty array.
        return by?.KnownBy is { Length: > 0 }
            ? by.KnownBy
            : entity.FindPrimaryKey()!.Properties.Select(p => p.Name).ToArray();
    }

    /// <summary>
    /// The columns a <see cref="RowSet"/> carries, in declaration order: those classified
    /// <c>Rows</c> under its name and entity.
    /// </summary>
    public static IReadOnlyList<string> ColumnsOf(RowSet set) =>
        Columns.Where(c => c.Carry == Carry.Rows && c.Detail == set.Name && c.Entity == set.Entity)
            .Select(c => c.Column).ToList();

    /// <summary>
    /// The rows of the <see cref="RowSets"/> carried by an increment scoped to <paramref name="scope"/>:
    /// for each row, its key and the set's columns, as JSON.
    /// </summary>
    public static async Task<IReadOnlyList<IncrementRows>> RowsAsync(
        PrilarexDb db, RowScope scope, CancellationToken ct = default)
    {
        // The list is returned as it stands, in RowSets order, with no entries for empty sets; it
        // is empty when no set has rows in scope.
        var sets = new List<IncrementRows>();
        foreach (var set in RowSets)
        {
            var rows = await set.RowsAsync(db, scope, ct);
            // A set with no rows in this scope is left out of the increment entirely rather than
            // sent empty.
            if (rows.Count == 0) continue;
            var entity = db.Model.FindEntityType(set.Entity)!;
            // Union keeps each name once, so a key column that is also one of the set's columns,
            // such as Barcode.Code, appears a single time, and Union would otherwise put the key
            // first. Both FindProperty and the later PropertyInfo use '!', so every name must be a
            // mapped CLR property, which Problems checks for the columns and KnownBy.
            var properties = KeyOf(entity).Union(ColumnsOf(set))
                .Select(c => entity.FindProperty(c)!).ToList();
            // Each value is serialised with its property's declared CLR type through Json.Options,
            // so nullable and enum columns keep their declared shape rather than the runtime type
            // of the value.
            sets.Add(new IncrementRows(set.Name, rows.Select(r => (IReadOnlyDictionary<string, JsonElement>)
                properties.ToDictionary(p => p.Name, p => JsonSerializer.SerializeToElement(
                    p.PropertyInfo!.GetValue(r), p.ClrType, Json.Options))).ToList()));
        }
        return sets;
    }

    /// <summary>
    /// Applies the <paramref name="sets"/> of the increments to a base: the sets marked
    /// <paramref name="before"/> before the event replay, the rest afterwards (<see cref="RowSet.Before"/>).
    /// A set or a column this build does not know means the increment comes from a newer program,
    /// and it is refused.
    /// </summary>
    public static async Task ApplyRowsAsync(
        PrilarexDb db, IReadOnlyList<IncrementRows> sets, bool before, CancellationToken ct = default)
    {
        // Every set name is checked before anything is written, so an increment from a newer
        // program is refused whole rather than half applied. This check runs on both the before
        // and the after call.
        if (sets.Any(s => RowSets.All(r => r.Name != s.Set)))
            throw new PrilarexException("This online backup was saved by a newer version of Melrotro Prilarex. Install that version or newer; nothing has been changed.");
        // Only the sets on this side of the event replay are applied. Sets are taken in RowSets
        // order, not in the order the increment lists them, and several entries with the same name
        // are all applied.
        foreach (var set in RowSets.Where(r => r.Before == before))
        {
            var key = KeyOf(db.Model.FindEntityType(set.Entity)!);
            var columns = ColumnsOf(set);
            // Rows with a set name this build knows but with no entries in the increment
            // contribute nothing here.
            foreach (var rows in sets.Where(s => s.Set == set.Name).SelectMany(s => s.Rows))
            {
                // A column that is neither a key nor one of the set's own columns is refused, for
                // the same reason. The check is made per row, just before that row is applied, so
                // rows already applied in this call have been written by then.
                if (rows.Keys.Any(c => !key.Contains(c) && !columns.Contains(c)))
                    throw new PrilarexException("This online backup was saved by a newer version of Melrotro Prilarex. Install that version or newer; nothing has been changed.");
                await set.ApplyAsync(db, rows, key, columns, ct);
            }
        }
    }

    /// <summary>Every table the shop file has, with its columns (for the build check).</summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> TablesOf(IModel model) =>
        model.GetEntityTypes().ToDictionary(
            e => e.ClrType, e => (IReadOnlyList<string>)e.GetProperties().Select(p => p.Name).ToList());

    /// <summary>
    /// The build failures in the declaration against this schema, as messages (empty when the
    /// two agree).
    /// </summary>
    public static IReadOnlyList<string> Problems(IModel model) => Problems(TablesOf(model));

    /// <summary>The build failures in the declaration against these tables, as messages.</summary>
    public static IReadOnlyList<string> Problems(
        IReadOnlyDictionary<Type, IReadOnlyList<string>> tables)
    {
        var problems = new List<string>();
        // Carry.Table groups name a property of IncrementTables, so the property names are the set
        // of valid table names.
        var incrementTables = typeof(IncrementTables).GetProperties().Select(x => x.Name).ToHashSet();
        // Tables are visited in ordinal order of their type name, so the messages come out in the
        // same order on every build.
        foreach (var (type, columns) in tables.OrderBy(t => t.Key.Name, StringComparer.Ordinal))
        {
            var declared = Tables.FirstOrDefault(t => t.Entity == type);
            if (declared == null)
            {
                problems.Add(type.Name + " is a table of the shop file that is not classified for the online backup. Add Of<" + type.Name + ">(…) to BackupCoverage.Tables, and say for each of its columns how a restore from a base and its increments gets it back: Event(…), Table(…), Rows(…), or Not(…) with the reason. See the how-to at the top of BackupCoverage.cs.");
                continue;
            }
            var declaredColumns = declared.Groups.SelectMany(g => g.Columns).ToList();
            foreach (var column in columns.Where(c => !declaredColumns.Contains(c)))
                problems.Add(
                    $"{type.Name}.{column} is a column of the shop file that is not classified for the online backup. Add it to Of<{type.Name}> in " +
                    $"BackupCoverage.Tables: Event(…), Table(…), Rows(…), or Not(…) with the reason a restore does without it. See the how-to at the top of BackupCoverage.cs.");
            // Distinct stops a column that is both declared twice and missing from the schema from
            // being reported twice here. The duplicate itself is reported just below.
            foreach (var column in declaredColumns.Where(c => !columns.Contains(c)).Distinct())
                problems.Add($"BackupCoverage classifies {type.Name}.{column}, which the shop file does not have. Remove it from Of<{type.Name}>.");
            // A column may sit in only one group, because Of(Type, string) takes the first match
            // and would quietly ignore a second classification.
            foreach (var column in declaredColumns.GroupBy(c => c).Where(g => g.Count() > 1))
                problems.Add($"{type.Name}.{column.Key} is classified more than once in BackupCoverage. Keep one.");
            foreach (var key in declared.KnownBy.Where(k => !columns.Contains(k)))
                problems.Add($"{type.Name} is known by {key}, which the shop file does not have. Correct OfKnownBy<{type.Name}>.");
            foreach (var g in declared.Groups)
            {
                // Each kind of group is checked against its own namespace. An Event group must
                // name a known event type or EveryEvent, a Table group an IncrementTables
                // property, and a Rows group a row set with the same name and the same entity. A
                // Not group needs a reason that is not blank.
                var stale = g.Carry switch
                {
                    Carry.Event when !EventTypes.All.Contains(g.Detail) && g.Detail != EveryEvent =>
                        $"names {g.Detail}, which is not an event type",
                    Carry.Table when !incrementTables.Contains(g.Detail) =>
                        $"names {g.Detail}, which is not one of the increment's tables (IncrementTables)",
                    Carry.Rows when RowSets.All(r => r.Name != g.Detail || r.Entity != type) =>
                        $"names {g.Detail}, which is not a row set of {type.Name} (BackupCoverage.RowSets)",
                    Carry.Not when string.IsNullOrWhiteSpace(g.Detail) =>
                        "says Not without a reason",
                    _ => null,
                };
                if (stale != null) problems.Add(
                    $"BackupCoverage for {type.Name}.{string.Join("/", g.Columns)} {stale}. Correct it.");
            }
        }
        // This reverse check catches a declaration whose entity was dropped from the model, which
        // the loop over the schema cannot see.
        foreach (var gone in Tables.Where(t => !tables.ContainsKey(t.Entity)))
            problems.Add($"BackupCoverage classifies {gone.Entity.Name}, which is not a table of the shop file. Remove Of<{gone.Entity.Name}>.");
        foreach (var set in RowSets)
        {
            var columns = ColumnsOf(set);
            // ApplyRowsAsync and ColumnsOf match sets by name alone, so two sets with the same
            // name would each take the other's rows. A duplicate is reported once for each of the
            // sets that share the name.
            if (RowSets.Count(r => r.Name == set.Name) > 1)
                problems.Add("BackupCoverage.RowSets has more than one row set named " + set.Name + ". Rename one.");
            if (columns.Count == 0)
                problems.Add($"Row set {set.Name} carries no column: classify its columns Rows({set.Name}, …) under Of<{set.Entity.Name}>, or remove it from BackupCoverage.RowSets.");
            // An Upsert inserts whole rows, so every column of the table must travel with it.
            // Columns the set does not carry would be left at their defaults on a new row. A Patch
            // only updates columns of a row that already exists, so it may carry fewer.
            if (set.Mode == RowMode.Upsert && tables.TryGetValue(set.Entity, out var all) &&
                all.Except(columns).ToList() is { Count: > 0 } left)
                problems.Add(
                    $"Row set {set.Name} adds whole {set.Entity.Name} rows, and does not carry {string.Join(", ", left)}. Classify them Rows({set.Name}, …), " +
                    "or make it a Patch.");
        }
        return problems;
    }

    /// <summary>Some columns of a table, and how the online backup carries them.</summary>
    private sealed record Group(Carry Carry, string Detail, string[] Columns);

    /// <summary>
    /// Of declares no natural key, so KeyOf uses the primary key for the table.
    /// </summary>
    private static Declared Of<T>(params Group[] groups) =>
        new(typeof(T), Array.Empty<string>(), groups);

    /// <summary>
    /// The names in knownBy must be columns of the table; Problems reports any that are not.
    /// </summary>
    private static Declared OfKnownBy<T>(string[] knownBy, params Group[] groups) =>
        new(typeof(T), knownBy, groups);

    private sealed record Declared(Type Entity, string[] KnownBy, Group[] Groups);

    /// <summary>
    /// For these four helpers, Detail holds the event type, the IncrementTables property name, the
    /// row set name or the reason, depending on the Carry.
    /// </summary>
    private static Group Event(string eventType, params string[] columns) => new(Carry.Event, eventType, columns);
    private static Group Table(string table, params string[] columns) => new(Carry.Table, table, columns);
    private static Group Rows(string set, params string[] columns) => new(Carry.Rows, set, columns);
    private static Group Not(string reason, params string[] columns) => new(Carry.Not, reason, columns);
}
