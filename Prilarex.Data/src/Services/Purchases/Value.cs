using System;
using System.Collections.Generic;
using Prilarex.Core;

namespace Prilarex.Data.Services.Purchases;

/// <summary>A supplier-bill scan, read into what was found: the supplier on the bill and its lines as the shop's
/// items. Nothing of it is saved here.</summary>
/// <param name="Items">The bill's lines, each with the product it matched or why it didn't.</param>
public sealed record SupplierBillMatch(Party Supplier, SupplierFoundBy By,
    bool PartyIsThisShop, bool AlreadyEntered, SupplyType Supply,
    IReadOnlyList<SupplierBillItemMatch> Items, BuyerFound Buyer = BuyerFound.NotGiven);

/// <summary>What the scan gave: a supplier, the bill's number and the lines of the bill, with the buyer as printed.</summary>
public sealed record SupplierBillQuery(Guid? SupplierId, string Gstin, string Phone, string Name, string StateCode,
    string BillNo, IReadOnlyList<SupplierBillItem> Items, string BuyerName = "", string BuyerGstin = "");

/// <summary>A supplier-bill item as read from the bill: its barcode, the code on the line and its name.</summary>
public sealed record SupplierBillItem(string Barcode, string Code, string Name);

/// <summary>What the scan found of one bill line: the shop's product, or which part of it didn't match.</summary>
public sealed record SupplierBillItemMatch(Guid? ProductId, ItemFoundBy By, string Problem = "");
