/*
 * Turns journal entries into plain English for display. Action maps an action code to a heading.
 * Details builds a sentence from an AuditLog entry and uses the users map to name the person the
 * entry is about. PolicyChanges compares two StorePolicy objects property by property through
 * reflection and lists each differing setting with its old and new value. SettingName and Value
 * format each name and value, and SettingName relies on the Words regex to split camel-case names.
 * The class is static and its only state is read-only, so its calls can be made in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Prilarex.Data.Services;

/// <summary>
/// The Activity log in plain words.
///
/// <para>The journal itself keeps its original terms: an action code like
/// "user.reset-by-admin" and a details text. This only turns them into plain words
/// where the Activity log and its CSV are shown.</para>
/// </summary>
public static partial class AuditWords
{
    /// <summary>
    /// Keys compare ordinally, so a code must match exactly, including case. An unknown code such
    /// as "foo.bar" comes back from Action unchanged, so a missing entry shows the raw code rather
    /// than failing.
    /// </summary>
    private static readonly Dictionary<string, string> Actions = new(StringComparer.Ordinal)
    {
        ["signin"] = "Signed in", ["signin.failed"] = "Wrong PIN at sign-in",
        ["signin.approval"] = "PIN given for an approval",
        ["signin.approval.failed"] = "Wrong PIN for an approval",
        ["signout"] = "Signed out",
        ["voucher.checked"] = "Voucher ticked as checked", ["voucher.unchecked"] = "Voucher's tick taken off",
        ["shop.licences"] = "Licences changed", ["freeze.data"] = "Freeze Data changed",
        ["owner.verify"] = "Owner confirmed with passphrase",
        ["approval"] = "Approved by a manager", ["approval.failed"] = "Wrong approval PIN",
        ["user.add"] = "User added", ["user.pin"] = "PIN changed by the owner",
        ["user.pin.self"] = "Own PIN changed", ["user.reset-by-admin"] = "PIN reset by the Windows administrator",
        ["user.remove"] = "User removed",
        ["store.setup"] = "Shop set up", ["store.update"] = "Shop details changed", ["settings.change"] = "Settings changed",
        ["document.modify"] = "Bill changed (Modify)", ["document.cancel"] = "Bill cancelled",
        ["sale.return"] = "Sale return", ["sale.creditnote"] = "Credit note for a changed bill",
        ["purchase.return"] = "Purchase return",
        ["price.override"] = "Rate changed on a bill", ["price.change"] = "Sale price changed",
        ["price.keep"] = "Sale price kept", ["price.abovemrp"] = "Price kept above MRP",
        ["discount.change"] = "Item discount changed",
        ["barcode.add"] = "Barcode added", ["barcode.change"] = "Barcodes changed", ["barcode.assign"] = "In-store barcode made",
        ["labels.print"] = "Labels printed", ["scheme.save"] = "Scheme saved",
        ["stock.adjust"] = "Stock adjusted", ["adjustment.approved"] = "Stock adjustment approved",
        ["newitem.stock.approved"] = "New item's stock approved",
        ["opening.stock"] = "Opening stock", ["opening.balance"] = "Party opening balance", ["opening.account"] = "Account opening balance",
        ["voucher.receipt"] = "Receipt", ["voucher.payment"] = "Payment", ["voucher.expense"] = "Expense", ["voucher.contra"] = "Contra",
        ["day.close"] = "Day closed", ["day.reopen"] = "Day reopened",
        ["import"] = "Import", ["delivery.status"] = "Delivery status",
        ["bank.reconcile"] = "Bank line matched",
        ["backup.restore"] = "Backup restored", ["backup.key"] = "Backup recovery key", ["backup.online"] = "Online backup",
        ["sync.pair"] = "Connected online", ["sync.unpair"] = "Disconnected from Melrotro",
        ["sync.melrotro-connect"] = "Connected to Melrotro", ["sync.melrotro-whatsapp-linked"] = "WhatsApp linked to Melrotro",
        ["sync.clock"] = "Computer clock", ["sync.recovery"] = "Online copy checked", ["sync.restore-claim"] = "Restore my shop",
        ["server.takeover"] = "This server took over the shop's books",
        ["sync.epoch-conflict"] = "Bills continue in a new series",
        ["sync.rotate-after-migration"] = "Device key changed after the move",
        ["modify.review"] = "For the owner's review: bill change", ["refund.review"] = "For the owner's review: refund",
        ["expense.review"] = "For the owner's review: expense", ["credit.review"] = "For the owner's review: credit bill",
        ["adjustment.review"] = "For the owner's review: stock adjustment",
        ["cash.shift"] = "Shift in shortage", ["narration.standard"] = "Standard narrations set",
        ["product.create"] = "Item added", ["product.update"] = "Item changed", ["product.remove"] = "Item removed from the list",
        ["product.restore"] = "Item brought back to the list", ["product.discontinue"] = "Item discontinued",
        ["product.continue"] = "Item no longer discontinued",
        ["maxdiscount.change"] = "Item's maximum discount changed", ["rate.levels"] = "Item's Rate A, B, C changed",
        ["mrp.change"] = "Item's MRP changed",
        ["party.create"] = "Customer or supplier added", ["party.update"] = "Customer or supplier changed",
        ["party.remove"] = "Customer or supplier removed from the list", ["party.restore"] = "Customer or supplier brought back to the list",
        ["group.create"] = "Account group added", ["group.update"] = "Account group changed", ["group.delete"] = "Account group deleted",
        ["ledger.create"] = "Ledger added", ["ledger.update"] = "Ledger changed", ["ledger.delete"] = "Ledger deleted",
        ["voucher.journal"] = "Journal voucher", ["voucher.debitnote"] = "Debit note", ["voucher.creditnote"] = "Credit note",
        ["voucher.gstpayment"] = "GST payment", ["voucher.gstrefund"] = "GST refund",
        ["challan.post"] = "Challan saved", ["challan.bill"] = "Challans billed",
        ["challan.review"] = "For the owner's review: cancelled challan",
        ["gst.bulk.apply"] = "GST rates changed for many items", ["gst.bulk.schedule"] = "GST rate change set for a later date",
        ["gst.schedule.applied"] = "Planned GST rate change made", ["gst.schedule.cancel"] = "Planned GST rate change cancelled",
        ["gst.rate.change"] = "Item's GST rate changed", ["gst.rate.kept"] = "Item's GST rate left as it was",
        ["gst.settings"] = "GST return settings changed",
        ["gst.sent-to-ca"] = "GST return sent to the CA",
        ["party.gst"] = "Customer's or supplier's GSTIN changed",
        ["export.tally.names"] = "Names for the Tally export changed",
    };

    /// <summary>The heading of one entry: the kind of thing that was done.</summary>
    public static string Action(string code) =>
        Actions.GetValueOrDefault(code, code);

    /// <summary>
    /// One entry's details in a sentence. Sign-in entries name the user they are
    /// about; other entries show their recorded details, or a stock sentence when
    /// none were kept.
    /// </summary>
    public static string Details(AuditLog a, IReadOnlyDictionary<Guid, string> users)
    {
        // Sign-in entries name the user the entry is about (its entity), not the
        // user the entry is kept under.
        var who = a.EntityId is { } id && users.TryGetValue(id, out var name) ? name : "a user";
        // This suffix is used only by the sign-in sentences. For example, details "till 2" on a
        // "signin" entry whose EntityId is not in users gives "a user signed in on till 2".
        var extra = string.IsNullOrEmpty(a.Details) ? "" : " on " + a.Details;
        // The five sign-in actions always build a sentence around the user. Any other action
        // returns its details exactly as stored whenever they are non-empty. Only when the details
        // are null or empty does it fall to the inner stock sentences, so "approval.failed" with
        // details shows those details and not the user's name.
        return a.Action switch
        {
            "signin" => who + " signed in" + extra,
            "signin.failed" => "wrong PIN typed for " + who + extra,
            "signout" => who + " signed out" + extra,
            "signin.approval" => who + " gave their PIN for an approval" + extra,
            "signin.approval.failed" => "wrong approval PIN typed for " + who + extra,
            _ => !string.IsNullOrEmpty(a.Details) ? a.Details! : a.Action switch
            {
                "approval.failed" => "wrong approval PIN typed for " + who,
                "user.pin" => "PIN of " + who + " changed",
                "user.pin.self" => who + " changed their own PIN",
                "sync.unpair" => "this shop was disconnected from Melrotro",
                "sync.rotate-after-migration" => "this computer's device key was changed after the move",
                "bank.reconcile" => "a bank statement line was matched",
                "settings.change" => "settings saved (which ones was not recorded then)",
                _ => "(no details recorded)",
            },
        };
    }

    /// <summary>
    /// This is the cap on PolicyChanges output, counting the trailing ellipsis.
    /// </summary>
    private const int MaxDetails = 2000;

    /// <summary>
    /// A store policy change, told as each setting that differs, with its old and
    /// new value.
    /// </summary>
    public static string PolicyChanges(StorePolicy before, StorePolicy after)
    {
        var changed = new List<string>();
        // Every public property that can be both read and written is compared, so a new settable
        // property on StorePolicy is reported here with no further change.
        foreach (var p in typeof(StorePolicy).GetProperties())
        {
            // PolicyVersion is skipped so that a version bump alone never counts as a changed
            // setting.
            if (!p.CanRead || !p.CanWrite || p.Name == "PolicyVersion") continue;
            var wasValue = p.GetValue(before);
            var newValue = p.GetValue(after);
            // object.Equals compares boxed values by value, so a decimal 10 against 10 is no
            // change, and two nulls are treated as equal.
            if (!Equals(wasValue, newValue))
                changed.Add($"{SettingName(p.Name)}: {Value(wasValue)} → {Value(newValue)}");
        }
        // When nothing differs the text is "saved, nothing changed". Otherwise the parts are
        // joined with "; ". For example, an AllowCredit that went from false to true and a
        // MaxDiscount that went from 10 to 15 give "Allow credit: off → on; Max discount: 10 →
        // 15".
        var text = changed.Count == 0 ? "saved, nothing changed" : string.Join("; ", changed);
        // Text longer than 2000 characters keeps its first 1999 and gains "…", so the result is
        // never longer than MaxDetails.
        return text.Length <= MaxDetails ? text : text[..(MaxDetails - 1)] + "…";
    }

    /// <summary>
    /// Words inserts a space before each capital that follows a lowercase letter or digit. The
    /// whole name is then lowercased and its first character raised, so "MaxDiscountPercent"
    /// becomes "Max discount percent". A run of capitals is not split, so "GSTRate" becomes
    /// "Gstrate".
    /// </summary>
    private static string SettingName(string property) =>
        char.ToUpperInvariant(Words().Replace(property, " ").ToLowerInvariant()[0])
        + Words().Replace(property, " ").ToLowerInvariant()[1..];

    /// <summary>
    /// Null and the empty string both read "(blank)", while other strings are shown in quotes. A
    /// CashierBalanceView is worded by BalanceRule.Words before the general IFormattable case can
    /// claim it. Numbers, dates and enums are formatted with the invariant culture, so 12.5 prints
    /// as "12.5" whatever the computer's regional settings are.
    /// </summary>
    private static string Value(object? v) => v switch
    {
        null => "(blank)",
        bool b => b ? "on" : "off",
        string s when s.Length == 0 => "(blank)",
        string s => $"\"{s}\"",
        CashierBalanceView w => BalanceRule.Words(w),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// The pattern is zero-width: a lookbehind for a lowercase letter or digit and a lookahead for
    /// a capital. Replace therefore inserts a space between the two characters and removes nothing,
    /// so "PrintOnSave" becomes "Print On Save".
    /// </summary>
    [GeneratedRegex("(?<=[a-z0-9])(?=[A-Z])")]
    private static partial Regex Words();
}
