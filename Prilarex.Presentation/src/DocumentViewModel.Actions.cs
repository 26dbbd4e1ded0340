using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>Actions on the bill.</summary>
public sealed partial class DocumentViewModel
{
    private readonly AppServices app;
    // The session in charge of this sale.
    private readonly Session session;

    /// <summary>The actions this bill supports.</summary>
    public IReadOnlyList<DocAction> Actions
    {
        get
        {
            // Read once so every check below sees the same revision.
            var d = Doc;
            if (d is null) return [];
            var draft = d.Status == DocStatus.Posted;
            var list = new List<DocAction>();
            // Only drafts of bills and invoices can be modified; other types and cancelled bills
            // never offer it.
            if (draft && d.Type is DocType.Sale) list.Add(DocAction.Modify);
            list.Add(DocAction.Print);
            // Cancel only where nothing refuses it.
            if (CancelRefusal() is null) list.Add(DocAction.Cancel);
            // A changed bill is never offered for return.
            if (draft && d.Type == DocType.Sale && ReplacedBy is null) list.Add(DocAction.Return);
            // Print and Exit are always offered once a bill is loaded.
            list.Add(DocAction.Exit);
            return list;
        }
    }

    /// <summary>The action bar's keys - one source with DocumentScreen.OnKey.</summary>
    private static readonly IReadOnlyDictionary<DocAction, string> IdOf =
        new Dictionary<DocAction, string>
        {
            [DocAction.Next] = "next",
            [DocAction.Modify] = "modify",
            [DocAction.Print] = "print",
            [DocAction.Cancel] = "cancel",
            [DocAction.Detail] = "detail",
            [DocAction.Return] = "return-bill",
            [DocAction.Exit] = "back",
            [DocAction.Previous] = "previous"
        };

    /// <summary>The keystroke each action is read by - the same table that labels it.</summary>
    public static readonly IReadOnlyDictionary<DocAction, KeyInput> KeyOf =
        IdOf.Keys.ToDictionary(a => a, a =>
        {
            // Only the first chord is used, so a second chord for the same id works as a key but
            // is never shown.
            var c = ChordOf(a);
            return new KeyInput(c.Key, c.Mods, c.Ch);
        });

    /// <summary>
    /// Throws if an action in IdOf has no entry in ScreenKeys.Document, since First finds no match.
    /// </summary>
    private static Chord ChordOf(DocAction a) =>
        ScreenKeys.Document.Keys.First(k => k.Id == IdOf[a]).Chords[0];

    /// <summary>The action bar's keys - one source with DocumentScreen's KeyHints.</summary>
    public static IReadOnlyList<KeyHint> Hints => ScreenKeys.Document.Hints;

    /// <summary>The action a keystroke presses - one table, so a key does the same wherever the table
    /// reaches.</summary>
    public static DocAction? ActionOf(KeyInput k)
    {
        // The screen's key table maps a keystroke to an id; a key with no id, or an id not in
        // IdOf, gives null.
        var id = ScreenKeys.Document.Find(k);
        return id is null ? null : IdOf.Where(e => e.Value == id).Select(e => (DocAction?)e.Key)
            .FirstOrDefault();
    }

    /// <summary>What the action bar shows for an action, with its key.</summary>
    public static string Label(DocAction a) =>
        (a == DocAction.Cancel ? "Cancel bill" : a.ToString()) + $" ({KeyText(a)})";

    private static string KeyText(DocAction a) => ChordOf(a).ToString();

    /// <summary>The action bar: Next, the bill's actions with Detail beside them, then Previous.</summary>
    public IReadOnlyList<DocAction> Bar
    {
        get
        {
            if (Doc is null) return [];
            // Next always comes first, even when Actions is empty.
            var bar = new List<DocAction> { DocAction.Next };
            var acts = Actions;
            foreach (var a in acts)
            {
                // Detail is slotted in just before Cancel, or before the first action when Cancel
                // is missing, so Detail always sits beside the bill's actions. For Modify, Print,
                // Cancel, Exit the bar is Next, Modify, Print, Detail, Cancel, Exit, Previous.
                if ((a is DocAction.Cancel or DocAction.Detail || !acts.Contains(DocAction.Cancel))
                    && !bar.Contains(DocAction.Detail))
                    bar.Add(DocAction.Detail);
                bar.Add(a);
            }
            bar.Add(DocAction.Previous);
            return bar;
        }
    }

    /// <summary>Next / Previous bill on one screen.</summary>
    public async Task NextAsync(bool forward)
    {
        var d = Doc;
        if (d is null) return;
        var near = await app.Queries.NeighbourBillAsync(d.Id, forward);
        // At the first or last bill the current one stays shown and only the status changes.
        if (!near.HasValue)
        {
            Status = forward ? $"No bill after {d.DocNo}."
                             : $"No bill before {d.DocNo}.";
            return;
        }
        // Typed cancel and share fields belong to the old bill, so they are cleared before the
        // next one loads.
        Status = "";
        SharePhone = "";
        CancelReason = "";
        ApproverUser = "";
        ApproverPin = "";
        await LoadAsync(near.Value);
    }

    /// <summary>Shows or hides the bill detail panel.</summary>
    public async Task DetailAsync()
    {
        // Toggling reloads so the panel always matches the bill now shown.
        ShowDetail = !ShowDetail;
        await LoadDetailAsync();
    }

    /// <summary>Loads the picked bill's detail.</summary>
    private async Task LoadDetailAsync()
    {
        // A hidden panel or no bill leaves the list empty rather than stale.
        if (!ShowDetail || Doc is not { } d)
        {
            DetailLines = [];
            return;
        }
        var h = await app.Queries.BillHistoryAsync(d.Id);
        var tz = await app.TimeZoneAsync();
        var panel = BillHistoryWords.Panel(h, tz);
        var rows = BillHistoryWords.Detail(d);
        DetailLines = [.. panel, .. rows];
    }

    /// <summary>Reloads a bill after it was modified and says what was saved.</summary>
    public async Task AfterChangeAsync(Guid id)
    {
        // Kept only when the reload is for the bill already shown, so the message can compare old
        // and new totals.
        var before = Doc?.Id == id ? Doc : null;
        await LoadAsync(id);
        var saved = Doc;
        if (saved is null) return;
        // The saved bill was replaced under the GST rule, so the replacement is loaded and shown
        // instead.
        if (ReplacedBy is { } change)
        {
            await LoadAsync(change.NewBillId);
            if (Doc is { } now)
                Status = $"{ChangeWords.Saved(saved.DocNo, saved.Total, now.DocNo, now.Total, change.CreditNoteNo)}. " +
                         $"{saved.DocNo} stays as it was saved. Showing {now.DocNo}.";
        }
        else if (before is not null && saved.Id != before.Id)
        {
            Status = ChangeWords.Saved(before.DocNo, before.Total, saved.DocNo, saved.Total, null) + ".";
        }
    }
}
