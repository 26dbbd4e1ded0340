using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>Server draft persistence: one autosave per (kind, user), and named held
/// drafts. Payload is opaque JSON.</summary>
public class DraftService(DbFactory dbs, IClock clock)
{
    /// <summary>The autosave kind for the retail cart. One server slot per (kind, user).</summary>
    public const string AutosaveKind = "sale-autosave";

    /// <summary>Insert/update a draft; returns its id. An autosave (<paramref name="held"/>
    /// false) reuses the existing row for that kind+user; a held draft gets a fresh id
    /// (unless one is supplied).</summary>
    public virtual async Task<Guid> SaveAsync(Session s, string kind, string label, object payload, bool held, Guid? id = null)
    {
        await using var db = dbs.Create();
        // An id that is given but not found falls through to a new row, and that row gets a fresh
        // id, not the one supplied.
        var row = id is { } g ? await db.Drafts.FindAsync(g) : null;
        if (id is null)
        {
            // A held draft never reuses a row; an autosave looks up this user's non-held row of
            // the same kind, which keeps one slot per kind and user.
            row = held
                ? null
                : await db.Drafts.FirstOrDefaultAsync(r => r.Kind == kind && r.UserId == s.UserId && !r.Held);
        }
        if (row is null)
        {
            // A version 7 Guid sorts by creation time.
            row = new Draft { Id = Guid.CreateVersion7(), Kind = kind, UserId = s.UserId };
            db.Drafts.Add(row);
        }
        // The label is cut to 80 characters; a longer one is truncated without any error.
        row.Label = label.Length > 80 ? label[..80] : label;
        // Saving with held true over an autosave row turns that row into a held draft, which
        // leaves the autosave slot empty for the next save.
        row.Held = held;
        row.PayloadJson = JsonSerializer.Serialize(payload, Json.Options);
        row.UpdatedAt = clock.UtcNow;
        await db.SaveChangesAsync();
        return row.Id;
    }

    public async Task<T?> LoadAsync<T>(Guid id)
    {
        var json = await LoadJsonAsync(id);
        return json is null ? default : JsonSerializer.Deserialize<T>(json, Json.Options);
    }

    public async Task<(Guid Id, T Payload)?> AutosaveAsync<T>(Session s, string kind)
    {
        var d = await AutosaveJsonAsync(s, kind);
        // The null-forgiving operator assumes the stored payload is never the JSON literal null.
        return d is null ? null : (d.Id, JsonSerializer.Deserialize<T>(d.Json, Json.Options)!);
    }

    /// <summary>The raw payload of a draft as JSON text. For the web client: the page reads
    /// its own fields, so no .NET type crosses the JS boundary.</summary>
    public virtual async Task<string?> LoadJsonAsync(Guid id)
    {
        await using var db = dbs.Create();
        var row = await db.Drafts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        return row?.PayloadJson;
    }

    /// <summary>The raw autosave payload and its id, for the web client.</summary>
    public sealed record DraftJson(Guid Id, string Json);

    /// <summary>The caller's autosaved draft, payload raw for the browser to read.</summary>
    public virtual async Task<DraftJson?> AutosaveJsonAsync(Session s, string kind)
    {
        await using var db = dbs.Create();
        var row = await db.Drafts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Kind == kind && x.UserId == s.UserId && !x.Held);
        return row is null ? null : new DraftJson(row.Id, row.PayloadJson);
    }

    /// <summary>
    /// Held drafts from every user are returned, oldest update first.
    /// </summary>
    public virtual async Task<IReadOnlyList<Draft>> HeldAsync(string kind)
    {
        await using var db = dbs.Create();
        return await db.Drafts.AsNoTracking().Where(d => d.Kind == kind && d.Held)
            .OrderBy(d => d.UpdatedAt).ToListAsync();
    }

    public virtual async Task DeleteAsync(Guid id)
    {
        await using var db = dbs.Create();
        // The rows are deleted directly in the database without being loaded; an unknown id
        // deletes nothing and raises no error.
        await db.Drafts.Where(d => d.Id == id).ExecuteDeleteAsync();
    }

    /// <summary>Clear the caller's autosave, e.g. after Save & Print.</summary>
    public virtual async Task ClearAutosaveAsync(Session s, string kind)
    {
        await using var db = dbs.Create();
        await db.Drafts.Where(d => d.Kind == kind && d.UserId == s.UserId && !d.Held).ExecuteDeleteAsync();
    }
}
