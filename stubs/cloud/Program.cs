// A stand-in for Prilarex Cloud, the online service these machines cannot reach. It is not
// Prilarex Cloud: it serves only the calls the program makes (SyncClient, OnlineRestore,
// LicenceService, UpdateNotice, MelrotroQr, MelrotroWhatsAppApi), with the wire types of
// Prilarex.Core and its JSON options, on 127.0.0.1 (`--urls`, default http://127.0.0.1:5080). It
// keeps what it is sent, in memory, and in a folder too when one is given (`--Folder=<dir>` or
// PRILAREX_CLOUD_STUB_DIR), and answers from what it holds.
//
// What it decides for itself, kept minimal:
// - Pairing codes exist only once an admin call makes one: POST /admin/pair-codes
//   {"tenant":"…","code":"…"} (both optional) answers {"code","tenant"}. A code names a tenant;
//   any number of shops and devices may pair with it, and a shop stays with the first tenant it
//   paired under (another tenant's code is a 409). A pair, a Melrotro connect or a restore claim
//   gives the device one bearer token; a new one replaces the installation's earlier token.
// - A Melrotro access token is accepted on first use and bound to the phone it came with. A
//   connect says Melrotro reads the shop's data (DataSourceReady) once the shop has sent some up.
// - A restore is found by the pairing code (or the Melrotro access token) the shop connected with,
//   opened with the backup's verifier; the claim gives a device token and never a licence.
// - Licence activation and renewal always refuse: it is no licence server. They refuse without an
//   "error" text, which the program would show in place of its own words.
// - Melrotro's WhatsApp (MelrotroWhatsAppApi; point MELROTRO_API at this stand-in): GET
//   api/whatsapp, POST api/whatsapp/link and PUT api/whatsapp answer for the workspace that
//   X-Melrotro-Workspace names, one that a shop connected with (else 404), and its bearer token
//   (a token not held yet is accepted on first use and bound to the phone that connected the
//   workspace; one held for another account is a 403). WhatsApp is enabled for every such
//   workspace, and connected once the owner's phone has sent the link's message. A link is
//   https://wa.me/910000000000?text=Link%20<code>, with a one-time six-digit code good for ten
//   minutes. PUT {"connection_id"} answers from that connection when it is one of the
//   workspace's shops, else 404 "data_source_not_found".
// - The phone's message cannot come from here: POST /admin/whatsapp-sent {"code":"…"} marks a
//   live link code as sent (404 for one unknown, used or expired).
// - POST /admin/latest {"version","notesUrl","sha256"} sets what api/v1/latest answers;
//   PUT /admin/qr/{code} (a QrConfig) sets what api/v1/qr/{code} answers.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Prilarex.Core;
using Prilarex.Core.Sync;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = Protocol.MaxRequestBytes);
var folder = builder.Configuration["Folder"] ?? Environment.GetEnvironmentVariable("PRILAREX_CLOUD_STUB_DIR");
var cloud = new Cloud(string.IsNullOrWhiteSpace(folder) ? null : folder);
var app = builder.Build();

// ---- health, admin ------------------------------------------------------------------------

app.MapGet("/healthz", () => Results.Text("ok"));

app.MapPost("/admin/pair-codes", async (HttpRequest r) =>
{
    var ask = await Cloud.Body<CodeAsk>(r) ?? new CodeAsk(null, null);
    lock (cloud.Gate)
    {
        var code = string.IsNullOrWhiteSpace(ask.Code)
            ? $"{RandomNumberGenerator.GetInt32(10000):D4}-{RandomNumberGenerator.GetInt32(10000):D4}" : ask.Code.Trim();
        var tenant = string.IsNullOrWhiteSpace(ask.Tenant) ? "Tenant " + code : ask.Tenant.Trim();
        cloud.H.Codes[code] = tenant;
        cloud.Save();
        return Cloud.J(new { code, tenant }, 201);
    }
});

// The owner's phone sending the wa.me link's message to Melrotro.
app.MapPost("/admin/whatsapp-sent", async (HttpRequest r) =>
{
    var told = await Cloud.Body<CodeAsk>(r);
    lock (cloud.Gate)
    {
        var wa = cloud.H.WhatsApp.Values.FirstOrDefault(w => w.Code is not null && w.Code == told?.Code?.Trim() && w.CodeUntil > DateTime.UtcNow);
        if (wa is null) return Cloud.Err(404, $"No live WhatsApp link code is \"{told?.Code}\".");
        (wa.Code, wa.Connected) = (null, true);
        cloud.Save();
        return Cloud.J(new { connected = true });
    }
});

app.MapPost("/admin/latest", async (HttpRequest r) =>
{
    var told = await Cloud.Body<LatestRelease>(r);
    if (told is null) return Cloud.Err(400, "Send {\"version\",\"notesUrl\",\"sha256\"}.");
    lock (cloud.Gate)
    {
        cloud.H.Latest = LatestRelease.From(told.Version ?? "", told.NotesUrl ?? "", told.Sha256 ?? "");
        cloud.Save();
        return Cloud.J(cloud.H.Latest);
    }
});

app.MapPut("/admin/qr/{code}", async (string code, HttpRequest r) =>
{
    var qr = await Cloud.Body<QrConfig>(r);
    if (qr is null) return Cloud.Err(400, "Send a QrConfig {\"print\",\"caption\"}.");
    lock (cloud.Gate) { cloud.H.Qr[code] = qr; cloud.Save(); return Cloud.J(qr); }
});

// ---- update notice, QR config (no protocol header, no token: their callers send neither) ---

app.MapGet("/api/v1/latest", () => { lock (cloud.Gate) return Cloud.J(cloud.H.Latest ?? LatestRelease.None); });

app.MapGet("/api/v1/qr/{code}", (string code) =>
{
    lock (cloud.Gate)
        return cloud.H.Qr.TryGetValue(code, out var qr) ? Cloud.J(qr) : Cloud.Err(404, "No QR config is held for " + code + ".");
});

// ---- licence: always refused --------------------------------------------------------------

app.MapPost("/api/v1/licence/activate", async (HttpRequest r) =>
{
    var asked = await Cloud.Body<LicenceActivation>(r);
    lock (cloud.Gate)
    {
        if (asked is not null) { cloud.H.Activations.Add(new(DateTime.UtcNow, asked.StoreId, asked.InstallationId, asked.StoreCode)); cloud.Save(); }
    }
    // No words of its own: LicenceService shows a cloud's "error" text in place of its own refusal,
    // and a stand-in's text is not Prilarex Cloud's.
    return Results.StatusCode(403);
});

// SyncClient.RenewLicenceIfDueAsync, with the device key (or a renewal secret, which this stand-in
// never gives out). keyStatus "none" (LicenceKeyInfo.NoKey), never "revoked": nothing is withdrawn.
app.MapPost("/api/v1/licence/renew", (HttpContext c) =>
{
    lock (cloud.Gate)
    {
        if (cloud.Caller(c, out _, out _) is { } no) return no;
        return Cloud.J(new { keyStatus = LicenceKeyInfo.NoKey }, 403);   // no "error": the program's own note shows
    }
});

// ---- pairing, Melrotro connect, rotate ----------------------------------------------------

app.MapPost("/api/v1/pair", async (HttpContext c) =>
{
    if (Cloud.NoProtocol(c) is { } bad) return bad;
    var p = await Cloud.Body<PairRequest>(c.Request);
    if (p is null || p.StoreId == Guid.Empty || p.InstallationId == Guid.Empty) return Cloud.Err(400, "A pair request names the shop and the installation.");
    lock (cloud.Gate)
    {
        if (!cloud.H.Codes.TryGetValue(p.PairingCode?.Trim() ?? "", out var tenant)) return Cloud.Err(403, OnlineBackup.WrongPairingCode);
        var shop = cloud.ShopOf(p.StoreId, p.StoreCode, null);
        if (shop.Tenant is { } other && other != tenant)
            return Cloud.J(new { detail = $"This shop is already connected to the online store \"{other}\". Support must release the old connection first." }, 409);
        if (cloud.H.Installations.TryGetValue(p.InstallationId, out var known) && known.Store != p.StoreId)
            return Cloud.J(new { detail = "This computer is already connected for another shop. Support must release the old connection first." }, 409);
        shop.Tenant = tenant;
        var token = cloud.Issue(p.StoreId, p.InstallationId, p.DeviceName);
        cloud.Save();
        return Cloud.J(new PairResponse(p.StoreId, token, tenant));
    }
});

app.MapPost("/api/v1/melrotro/connect", async (HttpContext c) =>
{
    if (Cloud.NoProtocol(c) is { } bad) return bad;
    var q = await Cloud.Body<MelrotroConnectRequest>(c.Request);
    if (q is null || q.StoreId == Guid.Empty || q.InstallationId == Guid.Empty) return Cloud.Err(400, "A connect request names the shop and the installation.");
    if (string.IsNullOrWhiteSpace(q.MelrotroAccessToken)) return Cloud.Err(401, "Sign in to Melrotro again.");
    var phone = Cloud.Digits(q.ExpectedPhone ?? "");
    lock (cloud.Gate)
    {
        var key = Cloud.Hash(q.MelrotroAccessToken);
        if (!cloud.H.Melrotro.TryGetValue(key, out var account)) cloud.H.Melrotro[key] = account = new MelrotroAccount { Phone = phone };
        if (account.Phone != "" && phone != "" && account.Phone != phone)
            return Cloud.Err(403, "This Melrotro sign-in is for another WhatsApp number. Sign in again with the owner's number.");
        if (!string.IsNullOrWhiteSpace(q.WorkspaceId) && !account.Workspaces.Contains(q.WorkspaceId)) account.Workspaces.Add(q.WorkspaceId);
        MelrotroConnectResponse Answer(string? needs, string other, string? token, bool ready) => new(
            needs!, [.. account.Workspaces.Select(w => new MelrotroWorkspaceChoice(w, w))], other, token!,
            needs is null ? q.StoreId : null, q.WorkspaceId ?? "", cloud.ShopOf(q.StoreId, q.StoreCode, q.StoreName).ConnectionId.ToString(),
            ready, ready ? "" : null!, Cloud.Mask(account.Phone));
        if (string.IsNullOrWhiteSpace(q.WorkspaceId)) { cloud.Save(); return Cloud.J(Answer("workspace", "", null, false)); }
        var shop = cloud.ShopOf(q.StoreId, q.StoreCode, q.StoreName);
        if (cloud.H.Installations.TryGetValue(q.InstallationId, out var known) && known.Store != q.StoreId)
            return Cloud.Err(409, "This computer is already connected for another shop. Support must release the old connection first.");
        if (shop.Connected is Guid before && before != q.InstallationId && cloud.Live(before))
        {
            if (!q.ReplaceOtherComputer) { cloud.Save(); return Cloud.J(Answer("replace", cloud.H.Installations[before].Name, null, false)); }
            cloud.Revoke(before);   // "the other one stops sending"
        }
        var issued = cloud.Issue(q.StoreId, q.InstallationId, q.DeviceName);
        (shop.Connected, shop.ConnectedWith, shop.Workspace) = (q.InstallationId, key, q.WorkspaceId);
        cloud.Save();
        return Cloud.J(Answer(null, "", issued, cloud.H.Events.Any(e => e.Store == q.StoreId)));
    }
});

// ---- Melrotro's WhatsApp (MELROTRO_API) ----------------------------------------------------

app.MapGet("/api/whatsapp", (HttpContext c) =>
{
    lock (cloud.Gate)
    {
        if (cloud.WhatsApp(c, out var wa, out _) is { } no) return no;
        return Cloud.J(new { enabled = true, connected = wa.Connected, connection_id = wa.AnswersFrom });
    }
});

app.MapPost("/api/whatsapp/link", (HttpContext c) =>
{
    lock (cloud.Gate)
    {
        if (cloud.WhatsApp(c, out var wa, out _) is { } no) return no;
        (wa.Code, wa.CodeUntil) = ($"{RandomNumberGenerator.GetInt32(1000000):D6}", DateTime.UtcNow.AddMinutes(10));
        cloud.Save();
        return Cloud.J(new { url = "https://wa.me/910000000000?text=Link%20" + wa.Code, expires_at = wa.CodeUntil });
    }
});

app.MapPut("/api/whatsapp", async (HttpContext c) =>
{
    string? id;
    try { id = (await JsonNode.ParseAsync(c.Request.Body))?["connection_id"]?.GetValue<string>(); }
    catch (Exception e) when (e is JsonException or InvalidOperationException) { id = null; }
    lock (cloud.Gate)
    {
        if (cloud.WhatsApp(c, out var wa, out var workspace) is { } no) return no;
        if (!cloud.H.Shops.Values.Any(s => s.Workspace == workspace && s.ConnectionId.ToString() == id))
            return Cloud.J(new { code = "data_source_not_found" }, 404);
        wa.AnswersFrom = id;
        cloud.Save();
        return Cloud.J(new { connection_id = id });
    }
});

app.MapPost("/api/v1/sync/rotate", (HttpContext c) =>
{
    lock (cloud.Gate)
    {
        if (cloud.Caller(c, out var d, out var key) is { } no) return no;
        cloud.H.Devices.Remove(key);
        var token = cloud.Issue(d.Store, d.Installation, null);
        cloud.Save();
        return Cloud.J(new RotateResponse(token));
    }
});

// ---- sync ---------------------------------------------------------------------------------

app.MapGet("/api/v1/sync/state", (HttpContext c) =>
{
    lock (cloud.Gate)
    {
        if (cloud.Caller(c, out var d, out _) is { } no) return no;
        var inst = cloud.H.Installations[d.Installation];
        foreach (var h in new[] { Protocol.HeaderAppVersion, Protocol.HeaderWindows, Protocol.HeaderFreeDisk, Protocol.HeaderClockOffset })
            if (c.Request.Headers.TryGetValue(h, out var v)) inst.Health[h] = v.ToString();
        cloud.Save();
        return Cloud.J(new SyncStateResponse(d.Store, d.Installation,
            [.. inst.Epochs.OrderBy(e => e.Key).Select(e => new EpochState(e.Key, e.Value.LastSeq, e.Value.LastEventAt, e.Value.RestoredFromSeq, e.Value.RestoredFromEpoch))],
            DateTime.UtcNow, Protocol.Version));
    }
});

// A computer restored from a backup goes on under a new epoch that continues after the backup's last change.
app.MapPost("/api/v1/sync/epoch", async (HttpContext c) =>
{
    var e = await Cloud.Body<StartEpochRequest>(c.Request);
    lock (cloud.Gate)
    {
        if (cloud.Caller(c, out var d, out _) is { } no) return no;
        if (e is null || e.RestoredThroughSeq < 0) return Cloud.Err(400, "A new epoch is a StartEpochRequest.");
        var inst = cloud.H.Installations[d.Installation];
        if (inst.Epochs.ContainsKey(e.NewEpoch)) return Cloud.Err(409, $"Epoch {e.NewEpoch} of this computer is already held.");
        inst.Epochs[e.NewEpoch] = new EpochHeld
        {
            FirstSeq = e.RestoredThroughSeq + 1, LastSeq = e.RestoredThroughSeq,
            RestoredFromSeq = e.RestoredThroughSeq, RestoredFromEpoch = e.RestoredFromEpoch,
        };
        cloud.Save();
        return Cloud.J(new EpochState(e.NewEpoch, e.RestoredThroughSeq, null, e.RestoredThroughSeq, e.RestoredFromEpoch));
    }
});

app.MapPost("/api/v1/sync/batch", async (HttpContext c) =>
{
    var b = await Cloud.Body<SyncBatchRequest>(c.Request);
    lock (cloud.Gate)
    {
        if (cloud.Caller(c, out var d, out _) is { } no) return no;
        if (b?.Events is null || b.ProtocolVersion != Protocol.Version) return Cloud.Err(400, "A batch is a SyncBatchRequest of protocol 1.");
        if (b.StoreId != d.Store || b.InstallationId != d.Installation) return Cloud.Err(403, "This device key is for another shop or computer.");
        if (b.Events.Count > Protocol.MaxBatchEvents) return Cloud.Err(400, $"At most {Protocol.MaxBatchEvents} events a batch.");
        var r = cloud.Take(d, b);
        cloud.Save();
        return r;
    }
});

// ---- online backup upload -----------------------------------------------------------------

app.MapPost("/api/v1/backup/uploads", async (HttpContext c) =>
{
    var s = await Cloud.Body<BackupUploadStart>(c.Request);
    lock (cloud.Gate)
    {
        if (cloud.Caller(c, out var d, out _) is { } no) return no;
        if (s is null) return Cloud.Err(400, "An upload starts with a BackupUploadStart.");
        if (s.Bytes > OnlineBackup.MaxBytes) return Cloud.Err(413, OnlineBackup.TooBig);
        if (s.Bytes <= 0 || s.Parts != OnlineBackup.PartsOf(s.Bytes) || s.Sha256 is not { Length: 64 } || !s.Sha256.All(Uri.IsHexDigit))
            return Cloud.Err(400, "The upload's size, parts and hash do not agree.");
        Guid version;
        if (s.Kind == "base")
        {
            version = Guid.NewGuid();
            cloud.H.Versions[version] = new BackupVersion
            {
                Store = d.Store, Installation = d.Installation, Epoch = s.Epoch, KeyId = s.KeyId, Salt = s.VerifierSalt,
                Iterations = s.VerifierIterations, Verifier = s.Verifier, ToSeq = s.ToSeq, BaseTakenAt = s.TakenAt, TakenAt = s.TakenAt,
            };
        }
        else if (s.Kind == "increment")
        {
            if (s.VersionId is not Guid id || !cloud.H.Versions.TryGetValue(id, out var v) || v.Store != d.Store || v.Files.Count == 0
                || v.Epoch != s.Epoch || v.KeyId != s.KeyId)
                return Cloud.J(new BackupUploadRefusal(OnlineBackup.NeedsBase, "base"), 409);
            if (s.FromSeq != v.ToSeq + 1) return Cloud.J(new BackupUploadRefusal(OnlineBackup.Gap, "increment", v.ToSeq + 1), 409);
            version = id;
        }
        else return Cloud.Err(400, "An upload's kind is base or increment.");
        var upload = new Upload { Store = d.Store, Start = s, Version = version, OpenedAt = DateTime.UtcNow };
        var uploadId = Guid.NewGuid();
        cloud.H.Uploads[uploadId] = upload;
        cloud.Save();
        return Cloud.J(upload.State(uploadId));
    }
});

app.MapGet("/api/v1/backup/uploads/{id:guid}", (HttpContext c, Guid id) =>
{
    lock (cloud.Gate)
    {
        if (cloud.Caller(c, out var d, out _) is { } no) return no;
        return cloud.Open(id, d) is { } u ? Cloud.J(u.State(id)) : Cloud.Err(404, OnlineBackup.UploadGone);
    }
});

app.MapPut("/api/v1/backup/uploads/{id:guid}/parts/{n:int}", async (HttpContext c, Guid id, int n) =>
{
    if (c.Request.ContentLength > OnlineBackup.PartBytes) return Cloud.Err(400, "A part is at most 4 MB.");
    using var ms = new MemoryStream();
    await c.Request.Body.CopyToAsync(ms);
    var bytes = ms.ToArray();
    lock (cloud.Gate)
    {
        if (cloud.Caller(c, out var d, out _) is { } no) return no;
        if (cloud.Open(id, d) is not { } u) return Cloud.Err(404, OnlineBackup.UploadGone);
        if (u.Completed || n < 0 || n >= u.Start.Parts) return Cloud.Err(400, $"This upload takes parts 0 to {u.Start.Parts - 1}, until it is complete.");
        var length = (int)Math.Min(OnlineBackup.PartBytes, u.Start.Bytes - (long)n * OnlineBackup.PartBytes);
        var sha = OnlineBackup.HashOfPart(bytes);
        if (bytes.Length != length || !string.Equals(c.Request.Headers[OnlineBackup.HeaderPartSha256].ToString(), sha, StringComparison.OrdinalIgnoreCase))
            return Cloud.Err(400, OnlineBackup.NotWhole);
        cloud.Blobs.Put($"{id:N}/{n}", bytes);
        u.Parts[n] = sha;
        cloud.Save();
        return Cloud.J(u.State(id));
    }
});

app.MapPost("/api/v1/backup/uploads/{id:guid}/complete", (HttpContext c, Guid id) =>
{
    lock (cloud.Gate)
    {
        if (cloud.Caller(c, out var d, out _) is { } no) return no;
        if (cloud.Open(id, d) is not { } u) return Cloud.Err(404, OnlineBackup.UploadGone);
        if (u.Completed) return Cloud.J(u.State(id));
        var v = cloud.H.Versions[u.Version];
        if (Enumerable.Range(0, u.Start.Parts).Any(n => !u.Parts.ContainsKey(n))) return Cloud.J(new BackupUploadRefusal(OnlineBackup.NotWhole), 409);
        if (OnlineBackup.HashOfParts(Enumerable.Range(0, u.Start.Parts).Select(n => u.Parts[n])) != u.Start.Sha256.ToLowerInvariant())
        {
            u.Parts.Clear();   // the parts held do not make the file named: all are sent again
            cloud.Save();
            return Cloud.J(new BackupUploadRefusal(OnlineBackup.NotWhole), 409);
        }
        if (u.Start.Kind == "increment")
        {
            if (u.Start.FromSeq != v.ToSeq + 1) return Cloud.J(new BackupUploadRefusal(OnlineBackup.Gap, "increment", v.ToSeq + 1), 409);
            (v.ToSeq, v.TakenAt) = (u.Start.ToSeq, u.Start.TakenAt);
        }
        v.Files.Add(id);
        u.Completed = true;
        cloud.Save();
        return Cloud.J(u.State(id));
    }
});

// ---- restore: find, files, parts, claim ---------------------------------------------------

app.MapPost("/api/v1/backup/restore", async (HttpRequest r) =>
{
    var q = await Cloud.Body<RestoreRequest>(r);
    if (q is null) return Cloud.Err(400, "A restore request is a RestoreRequest.");
    lock (cloud.Gate)
    {
        if (cloud.Shops(q, out var shops) is { } no) return no;
        if (shops.Count == 0) return Cloud.J(new RestoreFindResponse("pairingCode", null, null, null, null, null, null, null));
        if (shops.Count > 1)
            return Cloud.J(new RestoreFindResponse("storeId", [.. shops.Select(s => new RestoreShopChoice(s, cloud.H.Shops[s].Name, cloud.H.Shops[s].Code))],
                null, null, null, null, null, null));
        var versions = cloud.VersionsOf(shops[0]).Select(v => cloud.Restorable(v.Key, v.Value)).ToList();
        var newest = versions[0];
        return Cloud.J(new RestoreFindResponse(null, null, shops[0], newest.TakenAt, newest.Bytes, newest.VerifierSalt, newest.VerifierIterations, null, versions));
    }
});

app.MapPost("/api/v1/backup/restore/files", async (HttpRequest r) =>
{
    var q = await Cloud.Body<RestoreRequest>(r);
    if (q is null) return Cloud.Err(400, "A restore request is a RestoreRequest.");
    lock (cloud.Gate)
    {
        if (cloud.Opened(q, out var id, out var v) is { } no) return no;
        var ticket = Cloud.Token();
        cloud.H.Tickets[Cloud.Hash(ticket)] = new Ticket { Version = id, Until = DateTime.UtcNow.AddHours(RestoreFilesResponse.RestoreTicketHours) };
        cloud.Save();
        return Cloud.J(new RestoreFilesResponse(id, ticket, [.. v.Files.Select(f =>
        {
            var s = cloud.H.Uploads[f].Start;
            return new RestoreFile(f, s.Kind, s.Bytes, s.Parts, s.Sha256.ToLowerInvariant(), s.FromSeq, s.ToSeq);
        })]));
    }
});

app.MapGet("/api/v1/backup/restore/parts/{fileId:guid}/{n:int}", (HttpContext c, Guid fileId, int n) =>
{
    lock (cloud.Gate)
    {
        var auth = c.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)
            || !cloud.H.Tickets.TryGetValue(Cloud.Hash(auth[7..].Trim()), out var t) || t.Until < DateTime.UtcNow
            || !cloud.H.Versions[t.Version].Files.Contains(fileId))
            return Cloud.Err(401, OnlineBackup.DownloadGone);
        var u = cloud.H.Uploads[fileId];
        if (n < 0 || n >= u.Start.Parts) return Cloud.Err(404, $"This file has parts 0 to {u.Start.Parts - 1}.");
        c.Response.Headers[OnlineBackup.HeaderPartSha256] = u.Parts[n];
        return Results.Bytes(cloud.Blobs.Get($"{fileId:N}/{n}"), "application/octet-stream");
    }
});

app.MapPost("/api/v1/backup/restore/claim", async (HttpContext c) =>
{
    if (Cloud.NoProtocol(c) is { } bad) return bad;
    var q = await Cloud.Body<RestoreRequest>(c.Request);
    if (q is null) return Cloud.Err(400, "A restore request is a RestoreRequest.");
    if (q.InstallationId is not Guid installation || installation == Guid.Empty) return Cloud.Err(400, "A claim names the computer it is for.");
    lock (cloud.Gate)
    {
        if (cloud.Opened(q, out _, out var v) is { } no) return no;
        var now = DateTime.UtcNow;
        // The computer the backup came from, and any earlier key of this installation, hear "moved" (410).
        var moved = false;
        foreach (var d in cloud.H.Devices.Values.Where(d => d.MovedAt is null && !d.Revoked && (d.Installation == v.Installation || d.Installation == installation)))
            (d.MovedAt, moved) = (now, true);
        var token = cloud.Issue(v.Store, installation, null);
        cloud.Save();
        return Cloud.J(new RestoreClaimResponse(null!, null, null!, token, moved));
    }
});

app.Run();

// ---- what it holds ------------------------------------------------------------------------

sealed record CodeAsk(string? Tenant, string? Code);
sealed record Activation(DateTime At, Guid StoreId, Guid InstallationId, string StoreCode);

sealed class Hold
{
    public Dictionary<string, string> Codes { get; set; } = [];              // pairing code -> tenant
    public Dictionary<Guid, Shop> Shops { get; set; } = [];
    public Dictionary<string, Device> Devices { get; set; } = [];             // sha256(token) -> device
    public Dictionary<Guid, Installation> Installations { get; set; } = [];
    public List<HeldEvent> Events { get; set; } = [];                        // applied, in arrival order
    public List<HeldEvent> Quarantine { get; set; } = [];                    // evidence, never handed on
    public Dictionary<Guid, Upload> Uploads { get; set; } = [];
    public Dictionary<Guid, BackupVersion> Versions { get; set; } = [];
    public Dictionary<string, Ticket> Tickets { get; set; } = [];             // sha256(ticket) -> ticket
    public Dictionary<string, MelrotroAccount> Melrotro { get; set; } = [];   // sha256(access token) -> account
    public Dictionary<string, WhatsAppHeld> WhatsApp { get; set; } = [];     // Melrotro workspace -> its WhatsApp
    public List<Activation> Activations { get; set; } = [];
    public LatestRelease? Latest { get; set; }
    public Dictionary<string, QrConfig> Qr { get; set; } = [];
}

sealed class Shop
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Tenant { get; set; }
    public Guid? Connected { get; set; }          // the computer a Melrotro connect linked
    public string? ConnectedWith { get; set; }    // sha256 of the access token it connected with
    public string? Workspace { get; set; }
    public Guid ConnectionId { get; set; } = Guid.NewGuid();
}

sealed class Device
{
    public Guid Store { get; set; }
    public Guid Installation { get; set; }
    public DateTime IssuedAt { get; set; }
    public DateTime? MovedAt { get; set; }
    public bool Revoked { get; set; }
}

sealed class Installation
{
    public Guid Store { get; set; }
    public string Name { get; set; } = "";
    public Dictionary<int, EpochHeld> Epochs { get; set; } = [];
    public Dictionary<string, string> Health { get; set; } = [];
}

sealed class EpochHeld
{
    public long? FirstSeq { get; set; }
    public long LastSeq { get; set; }
    public DateTime? LastEventAt { get; set; }
    public long? RestoredFromSeq { get; set; }
    public int? RestoredFromEpoch { get; set; }
}

sealed class HeldEvent
{
    public Guid Store { get; set; }
    public Guid Installation { get; set; }
    public int Epoch { get; set; }
    public SyncEvent Event { get; set; } = null!;
    public string? Reason { get; set; }
}

sealed class Upload
{
    public Guid Store { get; set; }
    public BackupUploadStart Start { get; set; } = null!;
    public Guid Version { get; set; }
    public DateTime OpenedAt { get; set; }
    public Dictionary<int, string> Parts { get; set; } = [];                 // part -> its sha256
    public bool Completed { get; set; }
    public BackupUploadState State(Guid id) => new(id, Version, [.. Parts.Keys.Order()], Completed);
}

sealed class BackupVersion
{
    public Guid Store { get; set; }
    public Guid Installation { get; set; }
    public int Epoch { get; set; }
    public string KeyId { get; set; } = "";
    public string Salt { get; set; } = "";
    public int Iterations { get; set; }
    public string Verifier { get; set; } = "";
    public long ToSeq { get; set; }
    public DateTime BaseTakenAt { get; set; }
    public DateTime TakenAt { get; set; }
    public List<Guid> Files { get; set; } = [];   // the base's upload, then each increment's: none until the base is whole
}

sealed class Ticket
{
    public Guid Version { get; set; }
    public DateTime Until { get; set; }
}

sealed class MelrotroAccount
{
    public string Phone { get; set; } = "";
    public List<string> Workspaces { get; set; } = [];
}

sealed class WhatsAppHeld
{
    public bool Connected { get; set; }           // once the owner's phone sent a link's message
    public string? Code { get; set; }             // the live link's one-time code
    public DateTime CodeUntil { get; set; }
    public string? AnswersFrom { get; set; }      // the connection id WhatsApp answers from
}

/// <summary>Part bytes: in memory, or under the folder when one is given.</summary>
sealed class Blobs(string? folder)
{
    private readonly ConcurrentDictionary<string, byte[]> _held = new();
    public void Put(string key, byte[] bytes)
    {
        if (folder is null) { _held[key] = bytes; return; }
        var path = Path.Combine(folder, "parts", key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }
    public byte[] Get(string key) => folder is null ? _held[key] : File.ReadAllBytes(Path.Combine(folder, "parts", key));
}

sealed class Cloud
{
    public readonly object Gate = new();
    public Hold H { get; }
    public Blobs Blobs { get; }
    private readonly string? _folder;
    private readonly Dictionary<Guid, HeldEvent> _byId = [];

    public Cloud(string? folder)
    {
        _folder = folder;
        Blobs = new Blobs(folder);
        var file = folder is null ? null : Path.Combine(folder, "state.json");
        H = file is not null && File.Exists(file) ? JsonSerializer.Deserialize<Hold>(File.ReadAllText(file), Json.Options)! : new Hold();
        foreach (var e in H.Events) _byId[e.Event.EventId] = e;
    }

    public void Save()
    {
        if (_folder is null) return;
        Directory.CreateDirectory(_folder);
        var file = Path.Combine(_folder, "state.json");
        File.WriteAllText(file + ".new", JsonSerializer.Serialize(H, Json.Options));
        File.Move(file + ".new", file, overwrite: true);
    }

    // ---- answers ----

    public static IResult J(object? value, int status = 200) => Results.Json(value, Json.Options, statusCode: status);
    public static IResult Err(int status, string error) => J(new { error }, status);

    public static async Task<T?> Body<T>(HttpRequest r) where T : class
    {
        try { return await JsonSerializer.DeserializeAsync<T>(r.Body, Json.Options); }
        catch (JsonException) { return null; }
    }

    public static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    public static string Digits(string s) { var d = new string(s.Where(char.IsDigit).ToArray()); return d.Length > 10 ? d[^10..] : d; }
    public static string Mask(string phone) => phone.Length >= 4 ? "+91 •••• ••" + phone[^4..] : "";

    /// <summary>The calls SyncClient makes carry X-Prilarex-Protocol: 1; a call without it is refused.</summary>
    public static IResult? NoProtocol(HttpContext c) =>
        c.Request.Headers[Protocol.HeaderProtocol].ToString() == Protocol.Version.ToString() ? null
            : Err(400, $"{Protocol.HeaderProtocol}: {Protocol.Version} is expected.");

    /// <summary>The protocol header and a live device token: 401 without one, 410 (movedAt) once the
    /// shop was restored on another computer.</summary>
    public IResult? Caller(HttpContext c, out Device device, out string key)
    {
        device = null!;
        key = "";
        if (NoProtocol(c) is { } bad) return bad;
        var auth = c.Request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ", StringComparison.Ordinal)) key = Hash(auth[7..].Trim());
        if (!H.Devices.TryGetValue(key, out var d) || d.Revoked)
        {
            c.Response.Headers.WWWAuthenticate = "Bearer";
            return Err(401, "This device key is not known to Prilarex Cloud. Connect again.");
        }
        if (d.MovedAt is DateTime moved) return J(new { error = OnlineBackup.RestoredElsewhere, movedAt = moved }, 410);
        device = d;
        return null;
    }

    /// <summary>The WhatsApp of the workspace a Melrotro call names, for its bearer token: 401 without a
    /// token, 404 for a workspace no shop connected with, 403 for a token held for an account that does
    /// not own it. A token not held yet is accepted and bound to the phone that connected the workspace.</summary>
    public IResult? WhatsApp(HttpContext c, out WhatsAppHeld wa, out string workspace)
    {
        wa = null!;
        var ws = workspace = c.Request.Headers["X-Melrotro-Workspace"].ToString();
        var auth = c.Request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth[7..].Trim() == "") return J(new { code = "signed_out" }, 401);
        if (H.Shops.Values.FirstOrDefault(s => ws != "" && s.Workspace == ws) is not { } shop) return J(new { code = "whatsapp_not_allowed" }, 404);
        var key = Hash(auth[7..].Trim());
        if (!H.Melrotro.TryGetValue(key, out var account))
            H.Melrotro[key] = account = new MelrotroAccount { Phone = H.Melrotro.GetValueOrDefault(shop.ConnectedWith ?? "")?.Phone ?? "", Workspaces = [ws] };
        if (!account.Workspaces.Contains(ws)) return J(new { code = "whatsapp_not_allowed" }, 403);
        if (!H.WhatsApp.TryGetValue(ws, out wa!)) H.WhatsApp[ws] = wa = new WhatsAppHeld();
        return null;
    }

    public Shop ShopOf(Guid store, string? code, string? name)
    {
        if (!H.Shops.TryGetValue(store, out var shop)) H.Shops[store] = shop = new Shop();
        if (!string.IsNullOrWhiteSpace(code)) shop.Code = code.Trim();
        if (!string.IsNullOrWhiteSpace(name)) shop.Name = name.Trim();
        if (shop.Name == "") shop.Name = shop.Code;
        return shop;
    }

    public bool Live(Guid installation) => H.Devices.Values.Any(d => d.Installation == installation && !d.Revoked && d.MovedAt is null);
    public void Revoke(Guid installation) { foreach (var d in H.Devices.Values.Where(d => d.Installation == installation)) d.Revoked = true; }

    /// <summary>A new device token for the installation; its earlier tokens stop working.</summary>
    public string Issue(Guid store, Guid installation, string? deviceName)
    {
        if (!H.Installations.TryGetValue(installation, out var inst)) H.Installations[installation] = inst = new Installation { Store = store };
        if (!string.IsNullOrWhiteSpace(deviceName)) inst.Name = deviceName.Trim();
        foreach (var stale in H.Devices.Where(x => x.Value.Installation == installation && x.Value.MovedAt is null).Select(x => x.Key).ToList())
            H.Devices.Remove(stale);
        var token = Token();
        H.Devices[Hash(token)] = new Device { Store = store, Installation = installation, IssuedAt = DateTime.UtcNow };
        return token;
    }

    // ---- sync ----

    private static string Content(HeldEvent h) => JsonSerializer.Serialize(new { h.Installation, h.Epoch, h.Event }, Json.Options);

    /// <summary>Holds a batch: the next Seq of the epoch is applied, a resent event is Duplicate, an
    /// id or Seq reused for other content is Quarantined (its Seq still counts). A batch that
    /// starts past the next Seq is a 409 naming it. An epoch starts where sync/epoch put it, or
    /// else where its first batch does (the outbox's Seq runs on across epochs).</summary>
    public IResult Take(Device d, SyncBatchRequest b)
    {
        var inst = H.Installations[d.Installation];
        if (!inst.Epochs.TryGetValue(b.Epoch, out var ep)) inst.Epochs[b.Epoch] = ep = new EpochHeld();
        var results = new List<EventResult>();
        foreach (var e in b.Events)
        {
            var held = new HeldEvent { Store = d.Store, Installation = d.Installation, Epoch = b.Epoch, Event = e };
            var known = _byId.GetValueOrDefault(e.EventId);
            if (known is not null && Content(known) == Content(held)) { results.Add(new(e.EventId, e.Seq, EventOutcome.Duplicate, null)); continue; }
            var expected = ep.FirstSeq is null ? e.Seq : ep.LastSeq + 1;
            if (e.Seq > expected)
            {
                if (results.Count > 0) break;   // what came before is answered; the next batch hears the 409
                return J(new SyncBatchResponse(b.Epoch, ep.LastSeq, [], expected, $"Change #{expected} of epoch {b.Epoch} is missing."), 409);
            }
            if (known is not null) held.Reason = $"Event {e.EventId} was already held with other content.";
            else if (e.Seq < expected) held.Reason = $"Change #{e.Seq} of epoch {b.Epoch} is already held as another event.";
            if (e.Seq == expected) { ep.FirstSeq ??= e.Seq; ep.LastSeq = e.Seq; ep.LastEventAt = DateTime.UtcNow; }
            if (held.Reason is null) { H.Events.Add(held); _byId[e.EventId] = held; results.Add(new(e.EventId, e.Seq, EventOutcome.Applied, null)); }
            else { H.Quarantine.Add(held); results.Add(new(e.EventId, e.Seq, EventOutcome.Quarantined, held.Reason)); }
        }
        return J(new SyncBatchResponse(b.Epoch, ep.LastSeq, results, null, null));
    }

    // ---- online backup ----

    public Upload? Open(Guid id, Device d) =>
        H.Uploads.TryGetValue(id, out var u) && u.Store == d.Store && (u.Completed || u.OpenedAt + OnlineBackup.UploadExpires > DateTime.UtcNow) ? u : null;

    /// <summary>The shop's versions with a whole base, newest first.</summary>
    public List<KeyValuePair<Guid, BackupVersion>> VersionsOf(Guid store) =>
        [.. H.Versions.Where(v => v.Value.Store == store && v.Value.Files.Count > 0).OrderByDescending(v => v.Value.TakenAt)];

    public RestoreVersion Restorable(Guid id, BackupVersion v) => new(id, v.TakenAt, v.BaseTakenAt,
        v.Files.Sum(f => H.Uploads[f].Start.Bytes), v.Files.Count - 1, v.Salt, v.Iterations);

    /// <summary>The shops a restore request names, by the pairing code's tenant or the Melrotro
    /// access token they connected with, that have a whole backup; an empty list when it names none.</summary>
    public IResult? Shops(RestoreRequest q, out List<Guid> shops)
    {
        shops = [];
        IEnumerable<KeyValuePair<Guid, Shop>> named;
        if (!string.IsNullOrWhiteSpace(q.PairingCode))
        {
            if (!H.Codes.TryGetValue(q.PairingCode.Trim(), out var tenant)) return Err(403, OnlineBackup.WrongPairingCode);
            named = H.Shops.Where(s => s.Value.Tenant == tenant);
        }
        else if (!string.IsNullOrWhiteSpace(q.MelrotroAccessToken))
            named = H.Shops.Where(s => s.Value.ConnectedWith == Hash(q.MelrotroAccessToken));
        else if (!string.IsNullOrWhiteSpace(q.LicenceKey)) return Err(404, OnlineBackup.NotSetUp);
        else return null;
        shops = [.. named.Select(s => s.Key).Where(s => VersionsOf(s).Count > 0 && (q.StoreId is null || q.StoreId == s))];
        return shops.Count == 0 ? Err(404, OnlineBackup.NoCopy) : null;
    }

    /// <summary>One version of one shop, opened by its verifier (the newest unless VersionId names one).</summary>
    public IResult? Opened(RestoreRequest q, out Guid id, out BackupVersion version)
    {
        (id, version) = (Guid.Empty, null!);
        if (Shops(q, out var shops) is { } no) return no;
        if (shops.Count != 1) return Err(400, shops.Count == 0 ? "Give the pairing code the shop was connected with." : "Choose the shop to restore first.");
        var versions = VersionsOf(shops[0]);
        var chosen = q.VersionId is Guid want ? versions.FirstOrDefault(v => v.Key == want) : versions[0];
        if (chosen.Value is null) return Err(404, OnlineBackup.NoCopy);
        if (q.Verifier is null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(q.Verifier), Encoding.UTF8.GetBytes(chosen.Value.Verifier)))
            return Err(403, OnlineBackup.WrongRecovery);
        (id, version) = (chosen.Key, chosen.Value);
        return null;
    }
}
