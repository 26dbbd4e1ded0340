using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>
/// The store's Melrotro QR config: fetched from the cloud when online, cached in settings,
/// read from there for local rendering and for the printed sheet. Offline the cache is
/// what renders; before the first fetch there is nothing, and the store falls back to the
/// printed mini-QR.
/// </summary>
public static class MelrotroQr
{
    /// <summary>The cached qr-config JSON.</summary>
    public const string SettingKey = "melrotro.qr";

    /// <summary>The fixed pitch caption — no payment platform named (policy).</summary>
    public const string Caption = "**Dukaan ka hisaab**\n**ab WhatsApp pe**\n\"Aaj kitni bikri hui?\"\n**AI** turant batayega\n\nScan karein · Melrotro Prilarex";

    /// <summary>The consumer link base — overridable by environment.</summary>
    public static string Base => Environment.GetEnvironmentVariable("PRILAREX_JOIN_URL") ?? "https://join.example";

    /// <summary>The store's link: Base/j/&lt;public code&gt;.</summary>
    public static string Link(string shopCode, Guid storeId) => $"{Base}/j/{Code(shopCode, storeId)}";

    /// <summary>The Melrotro QR API base — overridable by environment; an empty value counts
    /// as unset.</summary>
    public static string ConfigBase => Environment.GetEnvironmentVariable("PRILAREX_QR_URL") is { Length: > 0 } url ? url : "https://join.example/api/v1/qr/";

    /// <summary>
    /// The public code is taken from the core ShopLink, so Link and the config URL use the same
    /// code.
    /// </summary>
    public static string Code(string shopCode, Guid storeId) => Prilarex.Core.ShopLink.Code(shopCode, storeId);

    /// <summary>The cached config the renderers consume; the empty one (no caption) is the
    /// offline floor — the store then prints the mini-QR.</summary>
    public static async Task<Prilarex.Core.QrConfig> ConfigAsync(PrilarexDb db)
    {
        var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == SettingKey);
        // A missing row, a stored JSON null or an unreadable value all become the empty config, so
        // the caller always gets an object.
        try { return (row is null ? null : JsonSerializer.Deserialize<Prilarex.Core.QrConfig>(row.Value, Prilarex.Core.Json.Options)) ?? new(true, null); }
        catch (JsonException) { return new(true, null); }
    }

    /// <summary>Fetch the store's qr-config from Melrotro and cache it — best effort: offline,
    /// the API down or a malformed answer leaves the cached copy as it is.</summary>
    public static async Task RefreshAsync(DbFactory dbs, HttpMessageHandler? handler, CancellationToken ct = default)
    {
        try
        {
            await using var db = dbs.Create();
            // Only the first store row is read; with no store there is nothing to fetch and the
            // call returns.
            var store = await db.Stores.AsNoTracking().FirstOrDefaultAsync(ct);
            if (store is null) return;
            // A handler the caller passes in is not disposed here, so it can be shared across
            // calls.
            using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            // Ten seconds caps how long a slow network can hold up the refresh.
            http.Timeout = TimeSpan.FromSeconds(10);
            var cfg = await http.GetFromJsonAsync<Prilarex.Core.QrConfig>(ConfigBase.TrimEnd('/') + "/" + Code(store.Code, store.Id), Prilarex.Core.Json.Options, ct);
            // A JSON null answer leaves the cache untouched.
            if (cfg is null) return;
            // A caption that is too long or stacked too high is not printed.
            if (cfg.Caption is { } cap && (cap.Length > 300 || cap.Count(ch => ch == '\n') > 8))
                cfg = cfg with { Caption = null };
            // The cache is written only after the caption has been checked, so an oversized
            // caption is never stored.
            await SettingsStore.SetAsync(db, SettingKey, JsonSerializer.Serialize(cfg, Prilarex.Core.Json.Options));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or InvalidOperationException)
        {
            // Offline, the QR API down, or a malformed answer — cached copy stays; never blocks.
        }
    }
}
