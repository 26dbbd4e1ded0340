#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata;

#nullable disable

namespace Prilarex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PrilarexDb))]
    [Migration("20261021065127_Initial")]
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Tables are created principal-first, so every table a foreign key points at already
            // exists before the table holding that key. For example, AccountGroups comes before
            // Accounts, Categories before Products, Parties before Documents, and Documents before
            // DocumentLines. The columns are plain TEXT with no length in the DDL, and SQLite does
            // not enforce maxLength here, so the limits hold only where the model validates them.
            migrationBuilder.CreateTable(
                name: "AccountGroups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    ParentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Nature = table.Column<int>(type: "INTEGER", nullable: false),
                    Direct = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    Sort = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AccountGroups", x => x.Id);
                    // A top-level group has a null ParentId. Restrict keeps a group from being
                    // deleted while any child group still points at it, so children must be moved
                    // or removed first.
                    table.ForeignKey(
                        name: "FK_AccountGroups_AccountGroups_ParentId",
                        column: x => x.ParentId,
                        principalTable: "AccountGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // AuditLogs has no foreign keys, so its rows outlive the users and entities they name.
            // AUTOINCREMENT keeps Id values from ever being reused.
            migrationBuilder.CreateTable(
                name: "AuditLogs",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    At = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Action = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    EntityId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Details = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLogs", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "BankStatementLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ImportBatchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Amount = table.Column<long>(type: "INTEGER", nullable: false),
                    MatchedTenderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    MatchedDocumentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ReconciledAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RowHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BankStatementLines", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Categories", x => x.Id);
                });

            // Next is a 32-bit int, so a counter cannot pass 2,147,483,647 under this mapping.
            // There is one row per Key.
            migrationBuilder.CreateTable(
                name: "Counters",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Next = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Counters", x => x.Key);
                });

            // Difference is a stored column. The database does not recompute it or check it
            // against ExpectedCash and CountedCash.
            migrationBuilder.CreateTable(
                name: "DayCloses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BusinessDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    OpeningCash = table.Column<long>(type: "INTEGER", nullable: false),
                    ExpectedCash = table.Column<long>(type: "INTEGER", nullable: false),
                    CountedCash = table.Column<long>(type: "INTEGER", nullable: false),
                    Difference = table.Column<long>(type: "INTEGER", nullable: false),
                    TenderTotalsJson = table.Column<string>(type: "TEXT", nullable: false),
                    ClosedBy = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Reopened = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DayCloses", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Drafts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Held = table.Column<bool>(type: "INTEGER", nullable: false),
                    Label = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Drafts", x => x.Id);
                });

            // DrawerEvents has no foreign keys and uses an AUTOINCREMENT Id, so events stay in
            // write order even after deletions.
            migrationBuilder.CreateTable(
                name: "DrawerEvents",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    At = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Succeeded = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DrawerEvents", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ImportBatches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    FileName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    FileHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    RowsTotal = table.Column<int>(type: "INTEGER", nullable: false),
                    RowsImported = table.Column<int>(type: "INTEGER", nullable: false),
                    RowsSkipped = table.Column<int>(type: "INTEGER", nullable: false),
                    At = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImportBatches", x => x.Id);
                });

            // Seq is AUTOINCREMENT, so values are never reused and rows sort by Seq in the order
            // they were written. EventId is kept unique separately by its own index.
            migrationBuilder.CreateTable(
                name: "Outbox",
                columns: table => new
                {
                    Seq = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EventId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    EntityId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EventType = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    Epoch = table.Column<int>(type: "INTEGER", nullable: false),
                    EntityVersion = table.Column<long>(type: "INTEGER", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InstallationId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    AckedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Outbox", x => x.Seq);
                });

            // Balance and LoyaltyPoints are stored on the party row. The schema neither derives
            // nor checks them against JournalLines or LoyaltyEntries.
            migrationBuilder.CreateTable(
                name: "Parties",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    Gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: false),
                    StateCode = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    Area = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Route = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Phone2 = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Email = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    RegType = table.Column<int>(type: "INTEGER", nullable: false),
                    CreditLimit = table.Column<long>(type: "INTEGER", nullable: false),
                    CreditDays = table.Column<int>(type: "INTEGER", nullable: false),
                    RateLevel = table.Column<int>(type: "INTEGER", nullable: false),
                    Balance = table.Column<long>(type: "INTEGER", nullable: false),
                    LoyaltyPoints = table.Column<long>(type: "INTEGER", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Parties", x => x.Id);
                });

            // There is one row per Key. Value has no length limit.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Key);
                });

            migrationBuilder.CreateTable(
                name: "Stores",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Gstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: false),
                    StateCode = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    TimeZone = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    FyStartMonth = table.Column<int>(type: "INTEGER", nullable: false),
                    Regime = table.Column<int>(type: "INTEGER", nullable: false),
                    PriceMode = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDemo = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Stores", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Accounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Alias = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    GroupId = table.Column<Guid>(type: "TEXT", nullable: true),
                    BankAccountNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Ifsc = table.Column<string>(type: "TEXT", maxLength: 11, nullable: false),
                    BankBranch = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Accounts", x => x.Id);
                    // GroupId is optional. Restrict stops a group from being deleted while any
                    // account still belongs to it.
                    table.ForeignKey(
                        name: "FK_Accounts_AccountGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "AccountGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // OnHand, StockValue and AvgCost are stored on the product row. The schema neither
            // derives nor checks them against StockMovements.
            migrationBuilder.CreateTable(
                name: "Products",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sku = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    NameLower = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    CategoryId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Brand = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Hsn = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    Rack = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    BaseUnit = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    IsLoose = table.Column<bool>(type: "INTEGER", nullable: false),
                    SalePrice = table.Column<long>(type: "INTEGER", nullable: false),
                    Mrp = table.Column<long>(type: "INTEGER", nullable: false),
                    LastPurchaseCost = table.Column<long>(type: "INTEGER", nullable: false),
                    TaxRate = table.Column<long>(type: "INTEGER", nullable: false),
                    CessRate = table.Column<long>(type: "INTEGER", nullable: false),
                    DiscountPercent = table.Column<long>(type: "INTEGER", nullable: false),
                    ReorderLevel = table.Column<long>(type: "INTEGER", nullable: false),
                    TrackBatches = table.Column<bool>(type: "INTEGER", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    Discontinued = table.Column<bool>(type: "INTEGER", nullable: false),
                    Hidden = table.Column<bool>(type: "INTEGER", nullable: false),
                    FastCode = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    GstSupply = table.Column<int>(type: "INTEGER", nullable: false),
                    RateA = table.Column<long>(type: "INTEGER", nullable: false),
                    RateB = table.Column<long>(type: "INTEGER", nullable: false),
                    RateC = table.Column<long>(type: "INTEGER", nullable: false),
                    BuyInPack = table.Column<bool>(type: "INTEGER", nullable: false),
                    DefaultSaleQty = table.Column<long>(type: "INTEGER", nullable: false),
                    NegativeStock = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxQty = table.Column<long>(type: "INTEGER", nullable: false),
                    MaxDiscountPercent = table.Column<long>(type: "INTEGER", nullable: false),
                    MinMarginPercent = table.Column<long>(type: "INTEGER", nullable: false),
                    PurchaseDiscountPercent = table.Column<long>(type: "INTEGER", nullable: false),
                    ReorderQty = table.Column<long>(type: "INTEGER", nullable: false),
                    ReorderDays = table.Column<int>(type: "INTEGER", nullable: false),
                    OnHand = table.Column<long>(type: "INTEGER", nullable: false),
                    StockValue = table.Column<long>(type: "INTEGER", nullable: false),
                    AvgCost = table.Column<long>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Products", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Products_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Every amount, rate and quantity on a document is a whole-number INTEGER mapped to
            // long, so sums are exact and carry no floating-point rounding. The totals are stored,
            // not computed, so the schema does not check them against the sum of DocumentLines.
            migrationBuilder.CreateTable(
                name: "Documents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Series = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    Fy = table.Column<string>(type: "TEXT", maxLength: 9, nullable: false),
                    Number = table.Column<int>(type: "INTEGER", nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    DocNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    BusinessDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PostedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PartyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PartyName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    PartyGstin = table.Column<string>(type: "TEXT", maxLength: 15, nullable: false),
                    RefNo = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    RefDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    WalkInAddress = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    WalkInStateCode = table.Column<string>(type: "TEXT", maxLength: 2, nullable: false),
                    ExpenseHead = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Narration = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginalDocId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CancelledByDocId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ExchangeLinkId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Regime = table.Column<int>(type: "INTEGER", nullable: false),
                    PriceMode = table.Column<int>(type: "INTEGER", nullable: false),
                    Supply = table.Column<int>(type: "INTEGER", nullable: false),
                    Gross = table.Column<long>(type: "INTEGER", nullable: false),
                    ItemDiscount = table.Column<long>(type: "INTEGER", nullable: false),
                    SchemeDiscount = table.Column<long>(type: "INTEGER", nullable: false),
                    BillDiscount = table.Column<long>(type: "INTEGER", nullable: false),
                    Taxable = table.Column<long>(type: "INTEGER", nullable: false),
                    Cgst = table.Column<long>(type: "INTEGER", nullable: false),
                    Sgst = table.Column<long>(type: "INTEGER", nullable: false),
                    Igst = table.Column<long>(type: "INTEGER", nullable: false),
                    Cess = table.Column<long>(type: "INTEGER", nullable: false),
                    OtherCharges = table.Column<long>(type: "INTEGER", nullable: false),
                    RoundOff = table.Column<long>(type: "INTEGER", nullable: false),
                    Total = table.Column<long>(type: "INTEGER", nullable: false),
                    CostTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    LoyaltyEarned = table.Column<long>(type: "INTEGER", nullable: false),
                    LoyaltyRedeemed = table.Column<long>(type: "INTEGER", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    RequestHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    PrintCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Version = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Documents", x => x.Id);
                    // Of the links between documents, only OriginalDocId is a foreign key.
                    // CancelledByDocId and ExchangeLinkId are plain columns the database does not
                    // check. Restrict keeps a document from being deleted while another document
                    // names it as its original.
                    table.ForeignKey(
                        name: "FK_Documents_Documents_OriginalDocId",
                        column: x => x.OriginalDocId,
                        principalTable: "Documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // PartyId may be null. PartyName and PartyGstin are stored on the document
                    // with the same lengths as Parties.Name and Parties.Gstin (120 and 15), so the
                    // copied text always fits and does not depend on the party row later.
                    table.ForeignKey(
                        name: "FK_Documents_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Installations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceName = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Epoch = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Installations", x => x.Id);
                    // Deleting a store deletes its installations, and through the next table its
                    // users. Other tables that carry a StoreId have no foreign key to Stores, so
                    // their rows stay.
                    table.ForeignKey(
                        name: "FK_Installations_Stores_StoreId",
                        column: x => x.StoreId,
                        principalTable: "Stores",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    SecretHash = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Role = table.Column<int>(type: "INTEGER", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false),
                    FailedAttempts = table.Column<int>(type: "INTEGER", nullable: false),
                    LockedUntil = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Users_Stores_StoreId",
                        column: x => x.StoreId,
                        principalTable: "Stores",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Barcodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Unit = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Barcodes", x => x.Id);
                    // Barcodes, Batches, ProductUnits and Schemes cascade from Products, while
                    // DocumentLines, StockMovements and SupplierItemCodes restrict. A product
                    // named by any of those three cannot be deleted, so the cascade only runs for
                    // a product with no lines, movements or supplier codes.
                    table.ForeignKey(
                        name: "FK_Barcodes_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Batches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BatchNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Expiry = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    MfgDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Mrp = table.Column<long>(type: "INTEGER", nullable: false),
                    SalePrice = table.Column<long>(type: "INTEGER", nullable: false),
                    OnHand = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Batches", x => x.Id);
                    // Batches cascade from their product, but DocumentLines.BatchId restricts. A
                    // batch used on any document line blocks the cascade, and with it the delete
                    // of the product.
                    table.ForeignKey(
                        name: "FK_Batches_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ProductUnits",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Unit = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    Factor = table.Column<long>(type: "INTEGER", nullable: false),
                    SalePrice = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductUnits", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProductUnits_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "Schemes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BuyQty = table.Column<long>(type: "INTEGER", nullable: false),
                    FreeQty = table.Column<long>(type: "INTEGER", nullable: false),
                    From = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    To = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Active = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Schemes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Schemes_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "SupplierItemCodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    SupplierId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SupplierItemCodes", x => x.Id);
                    // SupplierId points at Parties. The database does not check that the party is
                    // of a supplier Kind. Both foreign keys restrict, so neither the party nor the
                    // product can be deleted while a code maps them.
                    table.ForeignKey(
                        name: "FK_SupplierItemCodes_Parties_SupplierId",
                        column: x => x.SupplierId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_SupplierItemCodes_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Allocations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceDocId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TargetDocId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Amount = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Allocations", x => x.Id);
                    // Both ends of an allocation restrict, so neither document can be deleted
                    // while an allocation links them.
                    table.ForeignKey(
                        name: "FK_Allocations_Documents_SourceDocId",
                        column: x => x.SourceDocId,
                        principalTable: "Documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Allocations_Documents_TargetDocId",
                        column: x => x.TargetDocId,
                        principalTable: "Documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "DeliveryOrders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Address = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    Phone = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    AssignedTo = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeliveryOrders", x => x.Id);
                    // This cascade is the only one hanging off Documents. Every other foreign key
                    // into Documents is Restrict, so a document that has lines, tenders, journal
                    // entries, stock movements, loyalty entries or allocations cannot be deleted.
                    // Deleting a document with none of those also removes its delivery order.
                    table.ForeignKey(
                        name: "FK_DeliveryOrders_Documents_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "Documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "JournalEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BusinessDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PostedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReversalOfId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Narration = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JournalEntries", x => x.Id);
                    // DocumentId is required, so every journal entry belongs to a document.
                    // ReversalOfId is a plain column with no foreign key.
                    table.ForeignKey(
                        name: "FK_JournalEntries_Documents_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "Documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "LoyaltyEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    PartyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Points = table.Column<long>(type: "INTEGER", nullable: false),
                    Value = table.Column<long>(type: "INTEGER", nullable: false),
                    BusinessDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ExpiresOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Remaining = table.Column<long>(type: "INTEGER", nullable: false),
                    Expired = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LoyaltyEntries", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LoyaltyEntries_Documents_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "Documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_LoyaltyEntries_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SQLite AUTOINCREMENT never hands out a value twice, even after the highest row is
            // deleted, so Seq only grows and follows insertion order.
            migrationBuilder.CreateTable(
                name: "StockMovements",
                columns: table => new
                {
                    Seq = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    StoreId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BatchId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentLineId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Location = table.Column<int>(type: "INTEGER", nullable: false),
                    Qty = table.Column<long>(type: "INTEGER", nullable: false),
                    UnitCost = table.Column<long>(type: "INTEGER", nullable: false),
                    Value = table.Column<long>(type: "INTEGER", nullable: false),
                    BusinessDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PostedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReversalOfId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StockMovements", x => x.Seq);
                    // DocumentId and ProductId are enforced by foreign keys. BatchId,
                    // DocumentLineId and ReversalOfId are plain columns the database does not
                    // check.
                    table.ForeignKey(
                        name: "FK_StockMovements_Documents_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "Documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_StockMovements_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "Tenders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Mode = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<long>(type: "INTEGER", nullable: false),
                    Tendered = table.Column<long>(type: "INTEGER", nullable: false),
                    Change = table.Column<long>(type: "INTEGER", nullable: false),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Verification = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tenders", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Tenders_Documents_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "Documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // ProductName, Hsn and BatchNo are copied onto the line with the same lengths as
            // Products.Name (120), Products.Hsn (10) and Batches.BatchNo (30). The database does
            // not check that these copies match the current product or batch rows.
            migrationBuilder.CreateTable(
                name: "DocumentLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LineNo = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProductName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    Hsn = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    BatchId = table.Column<Guid>(type: "TEXT", nullable: true),
                    BatchNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Expiry = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    MfgDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Qty = table.Column<long>(type: "INTEGER", nullable: false),
                    FreeQty = table.Column<long>(type: "INTEGER", nullable: false),
                    TypedFreeQty = table.Column<long>(type: "INTEGER", nullable: false),
                    BaseQty = table.Column<long>(type: "INTEGER", nullable: false),
                    UnitPrice = table.Column<long>(type: "INTEGER", nullable: false),
                    Mrp = table.Column<long>(type: "INTEGER", nullable: false),
                    DiscountPercent = table.Column<long>(type: "INTEGER", nullable: false),
                    Discount2Percent = table.Column<long>(type: "INTEGER", nullable: false),
                    ItemDiscount = table.Column<long>(type: "INTEGER", nullable: false),
                    SchemeDiscount = table.Column<long>(type: "INTEGER", nullable: false),
                    BillDiscount = table.Column<long>(type: "INTEGER", nullable: false),
                    Gross = table.Column<long>(type: "INTEGER", nullable: false),
                    Taxable = table.Column<long>(type: "INTEGER", nullable: false),
                    TaxRate = table.Column<long>(type: "INTEGER", nullable: false),
                    CessRate = table.Column<long>(type: "INTEGER", nullable: false),
                    Cgst = table.Column<long>(type: "INTEGER", nullable: false),
                    Sgst = table.Column<long>(type: "INTEGER", nullable: false),
                    Igst = table.Column<long>(type: "INTEGER", nullable: false),
                    Cess = table.Column<long>(type: "INTEGER", nullable: false),
                    LineTotal = table.Column<long>(type: "INTEGER", nullable: false),
                    UnitCost = table.Column<long>(type: "INTEGER", nullable: false),
                    CostAmount = table.Column<long>(type: "INTEGER", nullable: false),
                    OriginalLineId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Disposition = table.Column<int>(type: "INTEGER", nullable: false),
                    PriceOverridden = table.Column<bool>(type: "INTEGER", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    UnitFactor = table.Column<long>(type: "INTEGER", nullable: false),
                    Unit = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentLines", x => x.Id);
                    table.ForeignKey(
                        name: "FK_DocumentLines_Batches_BatchId",
                        column: x => x.BatchId,
                        principalTable: "Batches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // OriginalLineId points back into this same table. Restrict keeps a line from
                    // being deleted while another line names it as its original.
                    table.ForeignKey(
                        name: "FK_DocumentLines_DocumentLines_OriginalLineId",
                        column: x => x.OriginalLineId,
                        principalTable: "DocumentLines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_DocumentLines_Documents_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "Documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_DocumentLines_Products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // JournalLines is created last because it references Accounts, JournalEntries and
            // Parties, which must all exist first.
            migrationBuilder.CreateTable(
                name: "JournalLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    EntryId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AccountId = table.Column<Guid>(type: "TEXT", nullable: false),
                    PartyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Debit = table.Column<long>(type: "INTEGER", nullable: false),
                    Credit = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JournalLines", x => x.Id);
                    // Each journal line is one-sided. Both amounts must be zero or positive, and
                    // at least one of them must be zero. Debit 500 with Credit 0 passes. Debit 500
                    // with Credit 200 fails, and so does Debit -500, so reversing an amount means
                    // moving it to the other side rather than negating it. A line with both
                    // amounts at zero still passes. The check runs on a single row only, so
                    // nothing here makes the debits and credits of one entry come to the same
                    // total.
                    table.CheckConstraint("CK_JournalLine_OneSided", "(Debit >= 0 AND Credit >= 0) AND (Debit = 0 OR Credit = 0)");
                    table.ForeignKey(
                        name: "FK_JournalLines_Accounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "Accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_JournalLines_JournalEntries_EntryId",
                        column: x => x.EntryId,
                        principalTable: "JournalEntries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_JournalLines_Parties_PartyId",
                        column: x => x.PartyId,
                        principalTable: "Parties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Code and Name are each unique across the whole table. AccountGroups has no StoreId,
            // so two groups cannot share a Name even under different parents.
            migrationBuilder.CreateIndex(
                name: "IX_AccountGroups_Code",
                table: "AccountGroups",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AccountGroups_Name",
                table: "AccountGroups",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AccountGroups_ParentId",
                table: "AccountGroups",
                column: "ParentId");

            // Account codes are unique across the whole table, since Accounts has no StoreId
            // column.
            migrationBuilder.CreateIndex(
                name: "IX_Accounts_Code",
                table: "Accounts",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Accounts_GroupId",
                table: "Accounts",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_Allocations_SourceDocId",
                table: "Allocations",
                column: "SourceDocId");

            migrationBuilder.CreateIndex(
                name: "IX_Allocations_TargetDocId",
                table: "Allocations",
                column: "TargetDocId");

            // RowHash is unique across all imports. A statement line whose hash already exists is
            // rejected even when it arrives in a different import batch.
            migrationBuilder.CreateIndex(
                name: "IX_BankStatementLines_RowHash",
                table: "BankStatementLines",
                column: "RowHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Barcodes_ProductId",
                table: "Barcodes",
                column: "ProductId");

            // A barcode Code is unique per store, not per product. One code cannot lead to two
            // products in the same store, but a product may carry many codes.
            migrationBuilder.CreateIndex(
                name: "IX_Barcodes_StoreId_Code",
                table: "Barcodes",
                columns: new[] { "StoreId", "Code" },
                unique: true);

            // A batch row is identified by ProductId, BatchNo and Mrp together. The same BatchNo
            // arriving with a different Mrp becomes a second row, while a repeat with an equal Mrp
            // collides with the existing one.
            migrationBuilder.CreateIndex(
                name: "IX_Batches_ProductId_BatchNo_Mrp",
                table: "Batches",
                columns: new[] { "ProductId", "BatchNo", "Mrp" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Categories_StoreId_Name",
                table: "Categories",
                columns: new[] { "StoreId", "Name" },
                unique: true);

            // There is one close per store and BusinessDate. Reopened is a flag on that same row,
            // so closing a reopened day again has to update the row, because a second insert for
            // the date fails.
            migrationBuilder.CreateIndex(
                name: "IX_DayCloses_StoreId_BusinessDate",
                table: "DayCloses",
                columns: new[] { "StoreId", "BusinessDate" },
                unique: true);

            // The unique index allows at most one delivery order per document.
            migrationBuilder.CreateIndex(
                name: "IX_DeliveryOrders_DocumentId",
                table: "DeliveryOrders",
                column: "DocumentId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DocumentLines_BatchId",
                table: "DocumentLines",
                column: "BatchId");

            // LineNo is unique within a document. Swapping two line numbers row by row collides
            // part-way, so the swap needs an intermediate value, for example 1→0, 2→1, 0→2.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentLines_DocumentId_LineNo",
                table: "DocumentLines",
                columns: new[] { "DocumentId", "LineNo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DocumentLines_OriginalLineId",
                table: "DocumentLines",
                column: "OriginalLineId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentLines_ProductId",
                table: "DocumentLines",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_Documents_ExchangeLinkId",
                table: "Documents",
                column: "ExchangeLinkId");

            // Uniqueness covers only rows whose IdempotencyKey is not the empty string. Any number
            // of documents may be saved without a key, but each non-empty key can be stored once,
            // and a second insert with it fails. The filter text has to match the predicate
            // declared in the model, or the next generated migration will try to rebuild this
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_Documents_IdempotencyKey",
                table: "Documents",
                column: "IdempotencyKey",
                unique: true,
                filter: "IdempotencyKey <> ''");

            migrationBuilder.CreateIndex(
                name: "IX_Documents_OriginalDocId",
                table: "Documents",
                column: "OriginalDocId");

            migrationBuilder.CreateIndex(
                name: "IX_Documents_PartyId_Type_Status",
                table: "Documents",
                columns: new[] { "PartyId", "Type", "Status" });

            // DocNo is indexed for lookup but is not unique, so two rows in one store may carry
            // the same DocNo text. Uniqueness of a document comes only from the Series, Fy, Number
            // and Revision index.
            migrationBuilder.CreateIndex(
                name: "IX_Documents_StoreId_DocNo",
                table: "Documents",
                columns: new[] { "StoreId", "DocNo" });

            // A document number is unique only together with its Revision inside one StoreId,
            // Series and Fy. Number 42 with Revision 0 and Number 42 with Revision 1 can both
            // exist, but a second 42 with Revision 0 is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_Documents_StoreId_Series_Fy_Number_Revision",
                table: "Documents",
                columns: new[] { "StoreId", "Series", "Fy", "Number", "Revision" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Documents_Type_BusinessDate",
                table: "Documents",
                columns: new[] { "Type", "BusinessDate" });

            // A file hash can be recorded once per Kind. The identical file imported under a
            // different Kind is still accepted.
            migrationBuilder.CreateIndex(
                name: "IX_ImportBatches_Kind_FileHash",
                table: "ImportBatches",
                columns: new[] { "Kind", "FileHash" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Installations_StoreId",
                table: "Installations",
                column: "StoreId");

            migrationBuilder.CreateIndex(
                name: "IX_JournalEntries_BusinessDate",
                table: "JournalEntries",
                column: "BusinessDate");

            migrationBuilder.CreateIndex(
                name: "IX_JournalEntries_DocumentId",
                table: "JournalEntries",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_JournalLines_AccountId",
                table: "JournalLines",
                column: "AccountId");

            migrationBuilder.CreateIndex(
                name: "IX_JournalLines_EntryId",
                table: "JournalLines",
                column: "EntryId");

            migrationBuilder.CreateIndex(
                name: "IX_JournalLines_PartyId",
                table: "JournalLines",
                column: "PartyId");

            migrationBuilder.CreateIndex(
                name: "IX_LoyaltyEntries_DocumentId",
                table: "LoyaltyEntries",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_LoyaltyEntries_PartyId",
                table: "LoyaltyEntries",
                column: "PartyId");

            // EventId is unique, so writing the same event twice fails on insert instead of
            // creating a second row under a new Seq.
            migrationBuilder.CreateIndex(
                name: "IX_Outbox_EventId",
                table: "Outbox",
                column: "EventId",
                unique: true);

            // With Status first and Seq second, a query for one Status reads its rows in Seq order
            // straight off the index, with no separate sort.
            migrationBuilder.CreateIndex(
                name: "IX_Outbox_Status_Seq",
                table: "Outbox",
                columns: new[] { "Status", "Seq" });

            // Phone is indexed for lookup but not unique, so several parties may share a number.
            migrationBuilder.CreateIndex(
                name: "IX_Parties_Phone",
                table: "Parties",
                column: "Phone");

            // The column order serves lookups by store and kind, with rows already sorted by Name.
            migrationBuilder.CreateIndex(
                name: "IX_Parties_StoreId_Kind_Name",
                table: "Parties",
                columns: new[] { "StoreId", "Kind", "Name" });

            migrationBuilder.CreateIndex(
                name: "IX_Products_CategoryId",
                table: "Products",
                column: "CategoryId");

            // SQLite compares TEXT with case-sensitive BINARY collation by default, so an index on
            // Name would not serve case-insensitive search. NameLower is a separate column and has
            // to be rewritten whenever Name changes, or lookups through this index return stale
            // matches.
            migrationBuilder.CreateIndex(
                name: "IX_Products_NameLower",
                table: "Products",
                column: "NameLower");

            migrationBuilder.CreateIndex(
                name: "IX_Products_Rack",
                table: "Products",
                column: "Rack");

            migrationBuilder.CreateIndex(
                name: "IX_Products_StoreId_Sku",
                table: "Products",
                columns: new[] { "StoreId", "Sku" },
                unique: true);

            // There is at most one row per unit per product.
            migrationBuilder.CreateIndex(
                name: "IX_ProductUnits_ProductId_Unit",
                table: "ProductUnits",
                columns: new[] { "ProductId", "Unit" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Schemes_ProductId",
                table: "Schemes",
                column: "ProductId");

            // DateOnly columns are stored as TEXT, so range filters on this index depend on the
            // stored text sorting in date order.
            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_BusinessDate",
                table: "StockMovements",
                column: "BusinessDate");

            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_DocumentId",
                table: "StockMovements",
                column: "DocumentId");

            // Seq is the primary key and carries insertion order, so the Guid Id needs its own
            // unique index to stay one per movement.
            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_Id",
                table: "StockMovements",
                column: "Id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_StockMovements_ProductId_Location",
                table: "StockMovements",
                columns: new[] { "ProductId", "Location" });

            migrationBuilder.CreateIndex(
                name: "IX_Stores_Code",
                table: "Stores",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SupplierItemCodes_ProductId",
                table: "SupplierItemCodes",
                column: "ProductId");

            // A supplier cannot use one Code for two products, while different suppliers may share
            // the same code.
            migrationBuilder.CreateIndex(
                name: "IX_SupplierItemCodes_SupplierId_Code",
                table: "SupplierItemCodes",
                columns: new[] { "SupplierId", "Code" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Tenders_DocumentId",
                table: "Tenders",
                column: "DocumentId");

            // Username is unique per store under SQLite's default case-sensitive comparison.
            // "Admin" and "admin" can both exist in one store unless the writer normalises case
            // first. The same username may appear in two different stores.
            migrationBuilder.CreateIndex(
                name: "IX_Users_StoreId_Username",
                table: "Users",
                columns: new[] { "StoreId", "Username" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped dependents-first, so no table is dropped while another still
            // holds a foreign key to it.
            migrationBuilder.DropTable(
                name: "Allocations");

            migrationBuilder.DropTable(
                name: "AuditLogs");

            migrationBuilder.DropTable(
                name: "BankStatementLines");

            migrationBuilder.DropTable(
                name: "Barcodes");

            migrationBuilder.DropTable(
                name: "Counters");

            migrationBuilder.DropTable(
                name: "DayCloses");

            migrationBuilder.DropTable(
                name: "DeliveryOrders");

            // DocumentLines goes before Batches, Products and Documents, and its self-reference
            // goes with it.
            migrationBuilder.DropTable(
                name: "DocumentLines");

            migrationBuilder.DropTable(
                name: "Drafts");

            migrationBuilder.DropTable(
                name: "DrawerEvents");

            migrationBuilder.DropTable(
                name: "ImportBatches");

            migrationBuilder.DropTable(
                name: "Installations");

            migrationBuilder.DropTable(
                name: "JournalLines");

            migrationBuilder.DropTable(
                name: "LoyaltyEntries");

            migrationBuilder.DropTable(
                name: "Outbox");

            migrationBuilder.DropTable(
                name: "ProductUnits");

            migrationBuilder.DropTable(
                name: "Schemes");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "StockMovements");

            migrationBuilder.DropTable(
                name: "SupplierItemCodes");

            migrationBuilder.DropTable(
                name: "Tenders");

            migrationBuilder.DropTable(
                name: "Users");

            // Batches is dropped only after DocumentLines, which references it.
            migrationBuilder.DropTable(
                name: "Batches");

            migrationBuilder.DropTable(
                name: "Accounts");

            migrationBuilder.DropTable(
                name: "JournalEntries");

            migrationBuilder.DropTable(
                name: "Stores");

            migrationBuilder.DropTable(
                name: "Products");

            // AccountGroups is dropped after Accounts, its only other referencing table.
            migrationBuilder.DropTable(
                name: "AccountGroups");

            // Documents is dropped after every table that references it.
            migrationBuilder.DropTable(
                name: "Documents");

            migrationBuilder.DropTable(
                name: "Categories");

            // Parties goes last, because Documents, JournalLines, LoyaltyEntries and
            // SupplierItemCodes all point at it.
            migrationBuilder.DropTable(
                name: "Parties");
        }
    }
}
