using System.Text.Json;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The one deliberate exception to "writes go to the server": the sale autosave goes to a local
/// file when a company is selected. Held bills and all other drafts stay on the server.
/// </summary>
public sealed class CounterDrafts : DraftService
{
    /// <summary>
    /// Every call that is not a local sale autosave is passed through to this service unchanged.
    /// </summary>
    readonly DraftService inner;
    readonly string folder;
    readonly Func<Guid?> companyId;
    readonly IClock _clock;

    /// <summary>
    /// Wraps the server's drafts. The base service is given no database: every call it would
    /// answer is passed on to <paramref name="inner"/>, and only the sale autosave stays here.
    /// </summary>
    public CounterDrafts(DraftService inner, string folder, Func<Guid?> companyId, IClock clock) : base(null!, clock)
    {
        this.inner = inner;
        this.folder = folder;
        this.companyId = companyId;
        _clock = clock;
    }

    /// <summary>
    /// Returns null when no company is selected, which makes callers fall back to the server. The
    /// file sits under the company id and is named per user and kind, so two users or companies
    /// never share one autosave.
    /// </summary>
    string? FileFor(Session s, string kind)
    {
        Guid? d = companyId();
        return d is null ? null
                         : Path.Combine(folder, d.Value.ToString("N"), $"{s.UserId:N}-{kind}.json");
    }

    /// <inheritdoc />
    public override async Task<Guid> SaveAsync(Session s, string kind, string label,
        object payload, bool held, Guid? id = null)
    {
        // Held bills must stay on the server even when their kind is the sale autosave, so the
        // held check comes first.
        if (held || kind != "sale-autosave") return await inner.SaveAsync(s, kind, label, payload, held, id);
        string? f = FileFor(s, kind);
        if (f is null) return await inner.SaveAsync(s, kind, label, payload, held, id);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        Stored j = new(id ?? Guid.CreateVersion7(),
                       JsonSerializer.Serialize(payload, Json.Options), _clock.UtcNow);
        // Writing to a side file and then moving it over the target means a crash mid-write leaves
        // the previous autosave readable rather than a half-written file.
        await File.WriteAllTextAsync(f + ".tmp", JsonSerializer.Serialize(j, Json.Options));
        File.Move(f + ".tmp", f, true);
        return j.Id;
    }

    /// <inheritdoc />
    public override async Task<DraftJson> AutosaveJsonAsync(Session s, string kind)
    {
        if (kind is "sale-autosave")
        {
            string? f = FileFor(s, kind);
            if (f is not null)
            {
                // A missing or unparseable file reads as "no autosave" instead of an error, so a
                // damaged file never blocks the counter from starting a sale.
                if (!File.Exists(f)) return null!;
                try
                {
                    Stored? j = JsonSerializer.Deserialize<Stored>(await File.ReadAllTextAsync(f),
                                                                   Json.Options);
                    return j is null ? null! : new DraftJson(j.Id, j.Json);
                }
                catch (JsonException) { return null!; }
            }
        }
        return await inner.AutosaveJsonAsync(s, kind);
    }

    /// <inheritdoc />
    public override async Task ClearAutosaveAsync(Session s, string kind)
    {
        string? f;
        // A file that does not exist, or a folder no autosave has made yet, is not an error, so
        // clearing twice, or before the first autosave, is harmless.
        if (kind == "sale-autosave" && (f = FileFor(s, kind)) is not null) { if (File.Exists(f)) File.Delete(f); }
        else await inner.ClearAutosaveAsync(s, kind);
    }

    /// <inheritdoc />
    public override Task<string> LoadJsonAsync(Guid id) => inner.LoadJsonAsync(id);

    /// <inheritdoc />
    public override Task<IReadOnlyList<Draft>> HeldAsync(string kind) => inner.HeldAsync(kind);

    /// <inheritdoc />
    public override Task DeleteAsync(Guid id) => inner.DeleteAsync(id);

    /// <summary>
    /// The payload is kept as an already-serialized string so the read path can hand it back
    /// without knowing its type.
    /// </summary>
    sealed record Stored(Guid Id, string Json, DateTime SavedAt);
}
