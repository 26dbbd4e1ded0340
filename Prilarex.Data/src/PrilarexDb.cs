using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Prilarex.Core;

namespace Prilarex.Data;

/// <summary>Entity relationships are explicit--read the model top-to-bottom to see the schema. Provider: SQLite everywhere today (one file per store, pragmaed in SqlitePragmaInterceptor); Postgres port is <see cref="PgOptions"/> + a second migrations assembly. PrilarexDb stays provider-tolerant--DateTime-as-UTC value converters key off IsPostgres.</summary>
public class PrilarexDb(DbContextOptions<PrilarexDb> options) : DbContext(options)
{
    /// <summary>The migrations assembly Postgres deploys use (Prilarex.Data is where the model lives).</summary>
    public const string PgMigrationsAssembly = "Prilarex.Data.Postgres";

    public DbSet<Store> Stores => Set<Store>();
    public DbSet<Installation> Installations => Set<Installation>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<User> Users => Set<User>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductUnit> ProductUnits => Set<ProductUnit>();
    public DbSet<Barcode> Barcodes => Set<Barcode>();
    public DbSet<Batch> Batches => Set<Batch>();
    public DbSet<Scheme> Schemes => Set<Scheme>();
    public DbSet<SupplierItemCode> SupplierItemCodes => Set<SupplierItemCode>();
    public DbSet<Party> Parties => Set<Party>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<AccountGroup> AccountGroups => Set<AccountGroup>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<DocumentLine> DocumentLines => Set<DocumentLine>();
    public DbSet<Tender> Tenders => Set<Tender>();
    public DbSet<Allocation> Allocations => Set<Allocation>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalLine> JournalLines => Set<JournalLine>();
    public DbSet<LoyaltyEntry> LoyaltyEntries => Set<LoyaltyEntry>();
    public DbSet<DeliveryOrder> DeliveryOrders => Set<DeliveryOrder>();
    public DbSet<Draft> Drafts => Set<Draft>();
    public DbSet<DayClose> DayCloses => Set<DayClose>();
    public DbSet<DrawerEvent> DrawerEvents => Set<DrawerEvent>();
    public DbSet<ImportBatch> ImportBatches => Set<ImportBatch>();
    public DbSet<BankStatementLine> BankStatementLines => Set<BankStatementLine>();
    public DbSet<Counter> Counters => Set<Counter>();
    public DbSet<OutboxEvent> Outbox => Set<OutboxEvent>();

    /// <summary>Options for a Postgres store DB: the migrations assembly and a command timeout (Npgsql's 30s default is too tight for a big bootstrap transaction).</summary>
    public static DbContextOptions<PrilarexDb> PgOptions(string connectionString) =>
        new DbContextOptionsBuilder<PrilarexDb>().UseNpgsql(connectionString, o =>
        {
            o.MigrationsAssembly(PgMigrationsAssembly);
            // The timeout is in seconds.
            o.CommandTimeout(60);
        }).Options;

    /// <summary>True when this context is configured for Postgres (its provider name is Npgsql's).</summary>
    public bool IsPostgres => Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL";

    // --- DB-level invariants, shared by every writing path (cashier, sync, admin) ---
    public const string AuditKept = "An entry in the audit log cannot be changed or removed. Nothing was saved.";

    // A quantity or amount too big for its scaled integer column makes the save fail with an overflow inside it;
    // both save paths report that as TooLarge.
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Both checks run before the base save so a refused change never opens a transaction; the
        // order matters because the length pass may rewrite text on tracked rows, which must not
        // happen once the audit check has already failed.
        KeepAuditLog();
        CheckLengths();
        try { return base.SaveChanges(acceptAllChangesOnSuccess); }
        catch (DbUpdateException e) when (e.InnerException is OverflowException) { throw TooLarge(); }
    }

    /// <summary>
    /// Same checks and overflow translation as the synchronous path, so both ways of saving behave
    /// alike.
    /// </summary>
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        KeepAuditLog();
        CheckLengths();
        try { return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken); }
        catch (DbUpdateException e) when (e.InnerException is OverflowException) { throw TooLarge(); }
    }

    /// <summary>The one place this wording lives.</summary>
    public static PrilarexException TooLarge() => new("An amount or quantity is too large. Check the figures and save again.");

    // The append-only audit trail: any tracked change to or removal of an AuditLog row is refused here for every path
    // (cashier, admin, wizard, sync).
    void KeepAuditLog()
    {
        // Adding audit rows stays allowed; only Modified or Deleted states are refused, so the
        // whole save fails even if every other change in it was fine.
        if (ChangeTracker.Entries<AuditLog>().Any(e => e.State is EntityState.Modified or EntityState.Deleted))
            throw new PrilarexException(AuditKept);
    }

    /// <summary>DB-ENFORCED CONVENTION: every sized text column is checked at save time, for every path (cashier, admin, sync),
    /// and writing more than fits is REFUSED with the owner's words for it.
    /// The exception is the two append-only tables below: the append-only rule forbids changing their rows, so refusing a too-long text there
    /// would make a transaction that could never be corrected. THERE the text is cut to the column instead, so the append-only rule stays whole.</summary>
    void CheckLengths()
    {
        // Added rows check every string property, while modified rows check only the properties
        // actually changed, so an old over-long value left untouched does not block an unrelated
        // edit.
        foreach (var e in ChangeTracker.Entries().Where(e => e.State is EntityState.Added or EntityState.Modified))
        foreach (var p in e.Properties.Where(p => p.Metadata.ClrType == typeof(string)
            && (e.State == EntityState.Added || p.IsModified)))
        {
            // Only text columns with a configured maximum are checked; a null value or an unsized
            // column is skipped, and a value exactly at the maximum fits.
            if (p.Metadata.GetMaxLength() is not { } max || p.CurrentValue is not string s || s.Length <= max) continue;

            // Cutting is limited to these two append-only types; every other entity gets the
            // owner's sentence and the whole save is refused before anything reaches the database.
            if (e.Entity is AuditLog or JournalEntry)
            {
                // Append-only rows: a refused save here could never be corrected, so the text is cut to fit instead.
                p.CurrentValue = s[..max];
                continue;
            }

            throw new PrilarexException(TooLongWords(p.Metadata.Name, max), p.Metadata.Name);
        }
    }

    /// <summary>The sentence the owner reads--the property name split into words ("ProductName" reads "Product name is too long: at most 200 characters").</summary>
    static string TooLongWords(string property, int max) =>
        $"{string.Concat(property.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + char.ToLowerInvariant(c) : c.ToString()))} is too long: at most {max} characters. Shorten it and save again.";

    /// <summary>
    /// Null when the entity type or property is not in the model, or the column has no size;
    /// TooLong and Fit then leave the text alone.
    /// </summary>
    int? ColumnLength<TEntity>(string property) => Model.FindEntityType(typeof(TEntity))?.FindProperty(property)?.GetMaxLength();

    /// <summary>The owner's sentence when the text is longer than the entity's column for this property, otherwise null
    /// (also when the column has no size).</summary>
    public string TooLong<TEntity>(string property, string text) =>
        ColumnLength<TEntity>(property) is { } max && text.Length > max ? TooLongWords(property, max) : null;

    /// <summary>The text cut to the entity's column length for this property; unchanged when it fits or the column has no size.</summary>
    public string Fit<TEntity>(string property, string text) =>
        ColumnLength<TEntity>(property) is { } max && text.Length > max ? text[..max] : text;

    /// <summary>
    /// Only Postgres needs the quotes: the raw SQL in the idempotency filter and the one-sided
    /// check constraint must name the mixed-case column exactly as EF created it, or Postgres would
    /// look for a lowercase column.
    /// </summary>
    string Col(string name) => IsPostgres ? $"\"{name}\"" : name;   // Postgres folds unquoted names to lowercase; sqlite is case-insensitive

    /// <summary>Options for a per-store SQLite DB file, with the pragma interceptor.</summary>
    public static DbContextOptions<PrilarexDb> Options(string dbPath) =>
        new DbContextOptionsBuilder<PrilarexDb>().UseSqlite(ConnectionString(dbPath))
            .AddInterceptors(new SqlitePragmaInterceptor()).Options;

    /// <summary>The file is opened read-write-create, with foreign keys on, NO POOLING and a 30s busy timeout:
    /// every connection opens the file per operation and is discarded.</summary>
    public static string ConnectionString(string dbPath) => new SqliteConnectionStringBuilder
        { DataSource = dbPath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 30, ForeignKeys = true }.ToString();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // Unique constraints: most are the natural-key UPSERT targets; ProductUnit.(ProductId,Unit) and
        // Party.(Kind,PartySku) are made unique too.
        b.Entity<Store>().HasIndex(x => x.Code).IsUnique();
        b.Entity<User>().HasIndex(x => new { x.StoreId, x.Username }).IsUnique();
        b.Entity<User>().HasOne<Store>().WithMany().HasForeignKey(x => x.StoreId);
        b.Entity<Installation>().HasOne<Store>().WithMany().HasForeignKey(x => x.StoreId);
        b.Entity<Category>().HasIndex(x => new { x.StoreId, x.Name }).IsUnique();
        b.Entity<Product>(e => {
            e.HasIndex(x => new { x.StoreId, x.Sku }).IsUnique();
            e.HasIndex(x => x.NameLower);   // search
            e.HasIndex(x => x.Rack);        // the rack panel and the rack report list by it -- without this each was a SCAN of the catalogue
            // OnDelete Restrict is DELIBERATE, and not the EF default: a category still named by a product refuses to delete.
            e.HasOne(x => x.Category).WithMany().HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(x => x.Units).WithOne().HasForeignKey(x => x.ProductId);
            e.HasMany(x => x.Barcodes).WithOne().HasForeignKey(x => x.ProductId);
            e.Property(x => x.Version).IsConcurrencyToken();
        });
        b.Entity<ProductUnit>().HasIndex(x => new { x.ProductId, x.Unit }).IsUnique();
        b.Entity<Barcode>().HasIndex(x => new { x.StoreId, x.Code }).IsUnique();
        b.Entity<Batch>(e => {
            // The same batch number may appear twice for a product only with a different MRP,
            // since the three columns together are unique.
            e.HasIndex(x => new { x.ProductId, x.BatchNo, x.Mrp }).IsUnique();
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId);
        });
        b.Entity<Scheme>().HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId);
        b.Entity<SupplierItemCode>(e => {
            e.HasIndex(x => new { x.SupplierId, x.Code }).IsUnique();
            e.HasOne<Party>().WithMany().HasForeignKey(x => x.SupplierId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);   // a CODE is MEMORY, not stock: deleting a product refuses while a code still names it
        });
        b.Entity<Party>(e => {
            e.HasIndex(x => new { x.StoreId, x.Kind, x.Name });
            e.HasIndex(x => x.Phone);          // the name/phone search runs from the first keystroke -- without this each keystroke SCANNED the directory
            e.Property(x => x.Version).IsConcurrencyToken();
        });

        // The chart: an account's code is unique.
        b.Entity<Account>(e => { e.HasIndex(x => x.Code).IsUnique(); e.HasOne<AccountGroup>().WithMany().HasForeignKey(x => x.GroupId).OnDelete(DeleteBehavior.Restrict); });   // a group holding accounts refuses to delete
        b.Entity<AccountGroup>(e => {
            e.HasIndex(x => x.Code).IsUnique();
            e.HasIndex(x => x.Name).IsUnique();   // the name is what lookups match on, not the code
            e.HasOne<AccountGroup>().WithMany().HasForeignKey(x => x.ParentId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Document>(e => {
            // Revision is part of the key, so a document number may repeat within a series and
            // financial year only as a new revision.
            e.HasIndex(x => new { x.StoreId, x.Series, x.Fy, x.Number, x.Revision }).IsUnique();
            e.HasIndex(x => new { x.StoreId, x.DocNo });   // the doc-number lookup ran a scan without this
            // The filter leaves documents with an empty key out of the unique index, so any number
            // of documents without a key can coexist while a repeated real key is refused.
            e.HasIndex(x => x.IdempotencyKey).IsUnique().HasFilter($"{Col("IdempotencyKey")} <> ''");
            e.HasIndex(x => new { x.Type, x.BusinessDate });
            e.HasIndex(x => new { x.PartyId, x.Type, x.Status });   // past bills / purchases for a customer or supplier
            e.HasIndex(x => x.ExchangeLinkId);   // exchange doctor: the link lookup is by this id
            e.HasOne<Party>().WithMany().HasForeignKey(x => x.PartyId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Document>().WithMany().HasForeignKey(x => x.OriginalDocId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(x => x.Tenders).WithOne().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<DocumentLine>(e => {
            e.HasIndex(x => new { x.DocumentId, x.LineNo }).IsUnique();
            e.HasIndex(x => x.OriginalLineId);   // exchange doctor: the already-returned check scans every return up the chain
            e.HasIndex(x => x.ProductId);        // the product-history search ran a scan without it
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Batch>().WithMany().HasForeignKey(x => x.BatchId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<DocumentLine>().WithMany().HasForeignKey(x => x.OriginalLineId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Allocation>(e => {
            e.HasOne<Document>().WithMany().HasForeignKey(x => x.SourceDocId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Document>().WithMany().HasForeignKey(x => x.TargetDocId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => x.TargetDocId);
        });
        b.Entity<StockMovement>(e => {
            // Seq is the primary key, giving movements an ascending order, while the Id stays
            // unique for lookups by identifier.
            e.HasKey(x => x.Seq);
            e.HasIndex(x => x.Id).IsUnique();
            e.HasIndex(x => new { x.ProductId, x.Location });
            e.HasIndex(x => x.BusinessDate);
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Document>().WithMany().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<JournalEntry>(e => {
            e.HasOne<Document>().WithMany().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.EntryId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => x.BusinessDate);   // the day-close, the shift summary and the day-book all filter on the business date
        });
        b.Entity<JournalLine>(e => {
            e.HasOne<Account>().WithMany().HasForeignKey(x => x.AccountId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Party>().WithMany().HasForeignKey(x => x.PartyId).OnDelete(DeleteBehavior.Restrict);   // no cascade either -- deleting the person must not take the rows that remain with a ledger for its past
            e.HasIndex(x => x.PartyId);   // a party statement is "this party's lines", and without an index it was a scan of every line ever posted
            // A journal line is one-sided: both amounts are never negative and at least one of
            // them is zero, so a line is a debit, a credit, or zero on both sides.
            e.ToTable(t => t.HasCheckConstraint("CK_JournalLine_OneSided",
                $"({Col("Debit")} >= 0 AND {Col("Credit")} >= 0) AND ({Col("Debit")} = 0 OR {Col("Credit")} = 0)"));
        });
        b.Entity<LoyaltyEntry>(e => {
            // NO CASCADE and no set-null: points are sealed, so deleting a customer or a bill that points still name refuses.
            e.HasOne<Party>().WithMany().HasForeignKey(x => x.PartyId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Document>().WithMany().HasForeignKey(x => x.DocumentId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<DeliveryOrder>().HasOne<Document>().WithMany().HasForeignKey(x => x.DocumentId);
        // The unique index makes this one-to-one in the data: a document has at most one delivery
        // order.
        b.Entity<DeliveryOrder>().HasIndex(x => x.DocumentId).IsUnique();
        // One day close per store and business date.
        b.Entity<DayClose>().HasIndex(x => new { x.StoreId, x.BusinessDate }).IsUnique();
        // Importing the same file twice for the same kind is refused by the hash, while the same
        // file may still be imported under a different kind.
        b.Entity<ImportBatch>().HasIndex(x => new { x.Kind, x.FileHash }).IsUnique();
        // A bank statement row whose hash already exists is refused, so reimporting an overlapping
        // statement does not double-count lines.
        b.Entity<BankStatementLine>().HasIndex(x => x.RowHash).IsUnique();

        b.Entity<OutboxEvent>(e => {
            // Seq is the primary key so publishing in key order replays events in the order they
            // were written; EventId keeps a resent event from being stored twice.
            e.HasKey(x => x.Seq);                        // ascending = replay/publish order
            e.HasIndex(x => x.EventId).IsUnique();
            e.HasIndex(x => new { x.Status, x.Seq });    // "oldest pending/retry" + "is anything older held?" — hot path
        });

        ApplyScaledConverters(b);
        // The scaled converters run on both providers; UTC stamping is applied only for Postgres,
        // since SQLite already returns what was written.
        if (IsPostgres) ApplyUtcConverters(b);   // Postgres only
    }

    /// <summary>DateTime is UTC everywhere: every timestamp the app writes is DateTime.UtcNow.
    /// SQLite stores it that way; a naked TIMESTAMP COLUMN on Postgres would come back Kind=Unspecified and the relay's
    /// 24-h apply clock (which uses UtcNow - CreatedAtUtc) would be skewed by the server's UTC offset. Provider
    /// tolerance: Kind=UTC is stamped on every materialisation here, so the store code needs no change.</summary>
    static void ApplyUtcConverters(ModelBuilder b)
    {
        // The write side stamps UTC as well, so a DateTime built with Kind=Unspecified is sent as
        // UTC rather than rejected or shifted by the provider.
        var toUtc = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>(
            v => DateTime.SpecifyKind(v, DateTimeKind.Utc), v => DateTime.SpecifyKind(v, DateTimeKind.Utc));
        var toUtcN = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime?, DateTime?>(
            v => v.HasValue ? DateTime.SpecifyKind(v.Value, DateTimeKind.Utc) : v, v => v.HasValue ? DateTime.SpecifyKind(v.Value, DateTimeKind.Utc) : v);
        // This runs after every entity is configured, so it covers every DateTime and DateTime?
        // property in the model, including ones added later.
        foreach (var et in b.Model.GetEntityTypes())
            foreach (var p in et.GetProperties())
                if (p.ClrType == typeof(DateTime)) p.SetValueConverter(toUtc);
                else if (p.ClrType == typeof(DateTime?)) p.SetValueConverter(toUtcN);
    }

    /// <summary>Decimal<->scaled-integer mapping, the single point of truth.
    /// Money, rate and points = long @ scale 2; unit price = long @ scale 4; quantity = long @ scale 3.</summary>
    static void ApplyScaledConverters(ModelBuilder b)
    {
        foreach (var et in b.Model.GetEntityTypes())
        foreach (var p in et.ClrType.GetProperties())
        {
            // Nullable decimals count too; any decimal property reached here must carry a scale
            // attribute, and a missing one stops model building instead of silently storing a
            // floating value.
            if (((System.Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType) != typeof(decimal))) continue;
            // Attributes are tried in this order, so a property carrying more than one gets the
            // first match: Money wins over UnitPrice, then Qty, Rate and Points.
            int? scale = p.GetCustomAttribute<MoneyAttribute>() != null ? 2
                : p.GetCustomAttribute<UnitPriceAttribute>() != null ? 4
                : p.GetCustomAttribute<QtyAttribute>() != null ? 3
                : p.GetCustomAttribute<RateAttribute>() != null ? 2
                : p.GetCustomAttribute<PointsAttribute>() != null ? 2 : null;   // scale 2, the same as every money value
            if (scale is null) throw new InvalidOperationException($"{et.ClrType.Name}.{p.Name} has no scale attribute.");
            int s = scale.Value;
            // A nullable property needs its own converter so null passes straight through in both
            // directions instead of becoming zero.
            var conv = p.PropertyType == typeof(decimal)
                ? new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<decimal, long>(v => Scaled.ToLong(v, s), v => Scaled.FromLong(v, s))
                : (Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter)new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<decimal?, long?>(
                    v => v.HasValue ? Scaled.ToLong(v.Value, s) : null, v => v.HasValue ? Scaled.FromLong(v.Value, s) : null);
            // The scale is also kept as a model annotation so other code can read a column's scale
            // from the model without repeating the attribute lookup.
            b.Entity(et.ClrType).Property(p.Name).HasConversion(conv).HasAnnotation("Prilarex:Scale", s);
        }
    }
}
