using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Presentation;

/// <summary>The wa.me link that links the owner's WhatsApp, and when it stops working.</summary>
public sealed record WhatsAppLink(string Url, DateTime ExpiresAt);

/// <summary>Melrotro answered, and said no. <see cref="Code"/> is the reason Melrotro gave for refusing.</summary>
public sealed class WhatsAppRefused(string code) : Exception(code)
{
    public string Code { get; } = code;
}

/// <summary>Talks to Melrotro's WhatsApp API for this shop: whether it is on and connected, linking, and
/// which connection it answers from.</summary>
public sealed class MelrotroWhatsAppApi(HttpMessageHandler? handler = null) : IMelrotroWhatsApp
{
    public static string Api => Environment.GetEnvironmentVariable("MELROTRO_API") ?? "https://workspace.melrotro.example";

    public async Task<WhatsAppState> StateAsync(string token, string? workspace, CancellationToken ct)
    {
        var node = await SendAsync(HttpMethod.Get, "/api/whatsapp", token, workspace, null, ct);

        // A missing or null "enabled" or "connected" reads as false, so an empty answer means off
        // and not connected.
        return new WhatsAppState(node?["enabled"]?.GetValue<bool>() ?? false,
                                 node?["connected"]?.GetValue<bool>() ?? false);
    }

    /// <summary>Asks Melrotro for the link that opens WhatsApp to link the owner's number. Only a wa.me
    /// link is accepted. It expires at the time Melrotro gives, else in ten minutes.</summary>
    public async Task<WhatsAppLink> StartLinkAsync(string token, string? workspace, CancellationToken ct)
    {
        var node = await SendAsync(HttpMethod.Post, "/api/whatsapp/link", token, workspace, null, ct);
        var url = node?["url"]?.GetValue<string>() ?? "";

        // Anything that is not a wa.me link is refused as "bad_link" rather than shown as a QR,
        // and an empty or missing url lands here too.
        if (!url.StartsWith("https://wa.me/", StringComparison.Ordinal))
        {
            throw new WhatsAppRefused("bad_link");
        }

        // A missing or unreadable expires_at falls back to ten minutes from now; a given time is
        // kept in UTC.
        var expires = DateTimeOffset.TryParse(node?["expires_at"]?.GetValue<string>(), out var e)
                          ? e.UtcDateTime
                          : DateTime.UtcNow.AddMinutes(10);

        return new WhatsAppLink(url, expires);
    }

    public Task AnswerFromAsync(string token, string? workspace, string connectionId, CancellationToken ct)
        => SendAsync(HttpMethod.Put, "/api/whatsapp", token, workspace,
                     new JsonObject { ["connection_id"] = connectionId }, ct);

    // Sends one request, and turns a refusal into a WhatsAppRefused carrying Melrotro's stated reason.
    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, string token, string? workspace,
                                            JsonNode? body, CancellationToken ct)
    {
        // A handler passed in is not disposed with the client, so the same one can serve every
        // request.
        using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);

        http.Timeout = TimeSpan.FromSeconds(20);

        // A trailing slash on the configured base is trimmed so the path never doubles it.
        using var req = new HttpRequestMessage(method, Api.TrimEnd('/') + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // Without a workspace the header is left off entirely.
        if (workspace is not null)
        {
            req.Headers.Add("X-Melrotro-Workspace", workspace);
        }

        if (body is not null)
        {
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }

        using var res = await http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);

        // Only 403 and 404 count as a refusal; Melrotro's code is used when the body has one, else
        // "whatsapp_not_allowed".
        if (res.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            // 403 or 404: Melrotro answered and refused; its body says why.
            throw new WhatsAppRefused(Code(text) ?? "whatsapp_not_allowed");
        }

        // Any other failing status is an HttpRequestException, so callers can tell an unreachable
        // or broken service from a refusal.
        if (!res.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Melrotro answered {(int) res.StatusCode}.");
        }

        try
        {
            // An empty success body gives null, which the callers read as all fields missing.
            return text.Length == 0 ? null : JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            // Unparseable JSON is reported as an HttpRequestException, the same kind as a failed
            // call.
            throw new HttpRequestException("Melrotro's answer could not be read.");
        }
    }

    static string? Code(string body)
    {
        try
        {
            // The code is looked for under "detail" first, then at the top level.
            return (JsonNode.Parse(body)?["detail"]?["code"] ?? JsonNode.Parse(body)?["code"])
                       ?.GetValue<string>();
        }
        catch (JsonException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}

/// <summary>
/// The WhatsApp part of the About screen: whether Melrotro answers on WhatsApp from this shop's data,
/// and linking the owner's number. Only an owner or admin can link.
/// </summary>
public sealed partial class AboutWhatsAppViewModel(
    AppServices app, Prilarex.Data.Session session, IMelrotroSignIn signIn, IMelrotroWhatsApp whatsApp)
    : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public const string Heading = "Melrotro on WhatsApp";
    public const string LinkCaption = "Link WhatsApp";

    public const string NotConnected = "Not connected to Melrotro yet.";

    public const string Uploading =
        "Connected to Melrotro. The shop's data is still going up.";

    public const string NotLinked =
        "Not linked yet: WhatsApp does not answer from this shop's data.";

    public const string DataNotRead = "Melrotro cannot read the shop's data yet. Connect again: Utilities › Connect to Melrotro.";

    public const string Linked = "Linked: ask Melrotro on WhatsApp about sales, stock and dues.";

    public const string Unreachable =
        "Melrotro could not be reached. Check the internet, then press Link WhatsApp again.";

    public const string NotAvailable =
        "WhatsApp is not open to this Melrotro account yet. Bills still go up to Melrotro.";

    public const string OwnerOnly = "Only the shop owner can link WhatsApp. Sign in as the owner (Ctrl+U).";
    public const string FromMainComputer = "Link WhatsApp from the main computer (the server PC).";
    public const string ConnectFirst =
        "Connect the shop to Melrotro first: Connect to Melrotro opens now. Then come back to About and press Link WhatsApp.";

    public const string ConnectAgainFirst =
        "Connect the shop to Melrotro again first: Melrotro cannot read its data yet. Connect to Melrotro opens now: press Connect again there. Then come back to About and press Link WhatsApp.";

    public const string SigningIn =
        "Melrotro's sign-in is open in the browser. Sign in with the owner's WhatsApp number, then come back here.";
    public const string SignInNotFinished = "Sign-in was not finished. Press Link WhatsApp to try again.";
    public const string ScanWords =
        "Scan this QR with the owner's phone. WhatsApp opens with a message to Melrotro: press Send. The QR works once, for 10 minutes.";
    public const string Expired = "The QR has expired and is gone. Press Link WhatsApp for a new one.";

    public const string LinkedNow = "WhatsApp is linked. Ask Melrotro on WhatsApp from the owner's number.";

    public const string SourceGone =
        "WhatsApp is linked, but Melrotro no longer has the shop's data. Connect to Melrotro opens now: press Connect again there, and WhatsApp answers from the shop's data.";

    // Stored into the saved link on this machine when Melrotro no longer has the shop's data source.
    public const string SourceGoneReason = "The shop's data source was removed in Melrotro.";

    public const string LinkedAction = "sync.melrotro-whatsapp-linked";
    public static readonly TimeSpan MaxShown = TimeSpan.FromMinutes(10);

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _state = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _syncLine = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string _words = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] string? _qrLink;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] bool _busy;

    Prilarex.Data.Sync.MelrotroLinkInfo? _link;
    CancellationTokenSource? _linking;

    /// <summary>
    /// Admin or above may link; below that the linking stays closed.
    /// </summary>
    public bool CanLink => session.IsAtLeast(Prilarex.Data.UserRole.Owner);

    public TimeSpan PollEvery { get; set; } = TimeSpan.FromSeconds(3);

    public async Task LoadAsync()
    {
        _link = await app.Sync.MelrotroLinkAsync();
        var sync = await app.Sync.StatusAsync();
        State = StateOf(_link, sync);
        SyncLine = sync.Friendly;
    }

    /// <summary>Melrotro reads the shop's data and the bills are all up = linked; bills still going up =
    /// uploading.</summary>
    public static string StateOf(Prilarex.Data.Sync.MelrotroLinkInfo? link, Prilarex.Data.Sync.SyncStatus sync)
        => link is null ? NotConnected
                        : !MelrotroReadsTheData(link) ? DataNotRead
                        : !link.DataSourceReady ? NotLinked
                        : sync is not null && sync.LastSuccessAt is not null && sync.Pending == 0 ? Linked : Uploading;

    /// <summary>Whether the saved link has a connection that Melrotro can read from.</summary>
    public static bool MelrotroReadsTheData(Prilarex.Data.Sync.MelrotroLinkInfo link)
        => link.ConnectionId is { Length: > 0 }
           && (link.DataSourceReady || MelrotroConnectViewModel.NumberNotLinked(link.DataSourceMessage));

    /// <summary>The refusal code Melrotro gives when it no longer has the shop's data source.</summary>
    public const string SourceGoneCode = "data_source_not_found";

    /// <summary>
    /// Link WhatsApp (<see cref="LinkCaption"/>): the owner signs in to Melrotro, the wa.me link shows as a QR
    /// until the owner's phone has sent its message, then WhatsApp answers from this shop's connection.
    /// True when the screen should open Connect to Melrotro.
    /// </summary>
    public async Task<bool> LinkAsync()
    {
        if (!CanLink) { Words = OwnerOnly; return false; }
        // A counter's link would be the server's: the saved link and the audit live there.
        if (app.IsRemote) { Words = FromMainComputer; return false; }
        if (Busy) return false;

        await LoadAsync();
        if (_link is not { } link || !MelrotroReadsTheData(link))
        {
            Words = _link is null ? ConnectFirst : ConnectAgainFirst;
            return true;
        }

        Drop();
        var linking = _linking = new CancellationTokenSource();
        var ct = linking.Token;
        Busy = true;
        Words = SigningIn;
        try
        {
            MelrotroSignInResult signedIn;
            try { signedIn = await signIn.SignInAsync(link.Phone, ct); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { Words = SignInNotFinished; return false; }
            // The workspace the shop was connected in, by the name the link keeps or its id; else the one owned.
            var workspace = signedIn.OwnedWorkspaces.FirstOrDefault(w => w.Name == link.WorkspaceName || w.Id == link.WorkspaceName)
                            ?? signedIn.OwnedWorkspaces.FirstOrDefault();
            if (signedIn.AccessToken is not { Length: > 0 } token || workspace is null) { Words = SignInNotFinished; return false; }

            var wa = await whatsApp.StartLinkAsync(token, workspace.Id, ct);
            var until = wa.ExpiresAt < app.Clock.UtcNow + MaxShown ? wa.ExpiresAt : app.Clock.UtcNow + MaxShown;
            QrLink = wa.Url;
            Words = ScanWords;
            while (!(await whatsApp.StateAsync(token, workspace.Id, ct)).Connected)
            {
                if (app.Clock.UtcNow >= until) { QrLink = null; Words = Expired; return false; }
                await Task.Delay(PollEvery, ct);
            }
            QrLink = null;

            await whatsApp.AnswerFromAsync(token, workspace.Id, link.ConnectionId, ct);
            await using (var db = app.Dbs.Create())
            {
                var store = await db.Stores.SingleAsync(ct);
                db.AuditLogs.Add(new Prilarex.Data.AuditLog
                {
                    StoreId = store.Id, At = app.Clock.UtcNow, UserId = session.UserId, Action = LinkedAction,
                    EntityType = "Store", EntityId = store.Id, Details = $"workspace={link.WorkspaceName} phone={link.PhoneMasked}",
                });
                await db.SaveChangesAsync(ct);
            }
            Words = LinkedNow;
            await LoadAsync();
            return false;
        }
        catch (WhatsAppRefused e) when (e.Code == SourceGoneCode)
        {
            QrLink = null;
            await SourceGoneAsync(link);
            await LoadAsync();
            Words = SourceGone;
            return true;
        }
        catch (WhatsAppRefused) { QrLink = null; Words = NotAvailable; return false; }
        // Left (Drop): the screen is gone, nothing more is said.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        // A timeout of the call itself, or a failing or unreadable answer.
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { QrLink = null; Words = Unreachable; return false; }
        finally
        {
            if (_linking == linking) { _linking = null; Busy = false; }
        }
    }

    // Marks the saved link as having lost its data source in Melrotro.
    private async Task SourceGoneAsync(Prilarex.Data.Sync.MelrotroLinkInfo link)
    {
        await using var db = app.Dbs.Create();

        // The rest of the saved link is kept; only the ready flag and message change, and the
        // change is stored under "sync.melrotro".
        await Prilarex.Data.SettingsStore.SetAsync(db, "sync.melrotro",
              JsonSerializer.Serialize(link with { DataSourceReady = false, DataSourceMessage = SourceGoneReason }, Prilarex.Core.Json.Options));
    }

    /// <summary>Stops any linking in progress and hides the QR.</summary>
    public void Drop()
    {
        // Cancelling and clearing the source means a later linking starts from a fresh one.
        _linking?.Cancel();
        _linking = null;
        QrLink = null;
        Busy = false;
    }
}
