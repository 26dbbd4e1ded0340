using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Core.Sync;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Data.Sync;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>The jobs the program does with Prilarex Cloud, run against its stand-in from the
/// program's own screens' view models and services. Tests run as an unlicensed shop.</summary>
public class CloudTests(CloudStub cloud) : IClassFixture<CloudStub>
{
    /// <summary>A set-up shop connected on the support page with a fresh pairing code.</summary>
    private async Task<(AppServices App, Session Owner, string Code)> PairedAsync()
    {
        var (app, owner) = await Shops.NewAsync();
        var page = new SupportViewModel(app, owner) { Endpoint = cloud.Url, PairingCode = await cloud.PairCodeAsync(), Consent = true };
        // The code is read back before pairing so that callers can use it later, as the restore
        // lookup below does.
        var code = page.PairingCode;
        // The exact status text is the only success check here, so a change to that wording breaks
        // every test that uses this helper.
        await page.PairAsync(Shops.Secret);
        Assert.Equal("Connected. Data will upload automatically whenever the internet is available.", page.Status);
        return (app, owner, code);
    }

    [Fact]
    public async Task Pairing_connects_the_shop()
    {
        var (app, _, _) = await PairedAsync();
        Assert.Equal(cloud.Url, (await app.Sync.ConfigAsync())?.BaseUrl);
        Assert.Equal(SyncState.Ok, (await app.Sync.StatusAsync()).State);
    }

    [Fact]
    public async Task A_saved_sale_bill_goes_up_at_the_next_sync()
    {
        var (app, owner, _) = await PairedAsync();
        var soap = await app.Catalog.SaveProductAsync(owner, new ProductEdit { Name = "Bath Soap", SalePrice = 40m, TaxRate = 18m });
        // Posting the sale writes a document.posted outbox row keyed by the bill's document id,
        // and RunOnceAsync sends it.
        var bill = await app.Sales.PostSaleAsync(owner, CashBill(soap));

        var status = await app.Sync.RunOnceAsync();
        // State Ok with no rows pending and none quarantined means every outbox row was accepted.
        Assert.Equal((SyncState.Ok, 0, 0), (status.State, status.Pending, status.Quarantined));
        await using var db = app.Dbs.Create();
        // SingleAsync also fails if the bill produced more than one such row.
        var sent = await db.Outbox.SingleAsync(o => o.EventType == "document.posted" && o.EntityId == bill.DocumentId);
        Assert.Equal(OutboxStatus.Acked, sent.Status);
    }

    [Fact]
    public async Task A_bill_bigger_than_one_sync_request_still_goes_up()
    {
        var (app, owner, _) = await PairedAsync();
        var soap = await app.Catalog.SaveProductAsync(owner, new ProductEdit { Name = "Bath Soap", SalePrice = 40m, TaxRate = 18m });
        // A wholesale bill of 600 lines: its one change to send is more than the 512 KB a request holds.
        var bill = CashBill(soap);
        // There are 600 copies of the line of 2 at 40, so 600 × 80 = 48,000, and the cash tender
        // is raised to match that total.
        bill = bill with { Lines = [.. Enumerable.Repeat(bill.Lines[0], 600)], Tenders = [new(TenderMode.Cash, 48_000m)] };
        var posted = await app.Sales.PostSaleAsync(owner, bill);

        var status = await app.Sync.RunOnceAsync();
        Assert.Equal((SyncState.Ok, 0, 0), (status.State, status.Pending, status.Quarantined));
        await using var db = app.Dbs.Create();
        var sent = await db.Outbox.SingleAsync(o => o.EventType == "document.posted" && o.EntityId == posted.DocumentId);
        // This confirms the payload really passed 512 × 1024 characters, so the test cannot pass
        // on a small bill.
        Assert.True(sent.PayloadJson.Length > 512 * 1024);
        Assert.Equal(OutboxStatus.Acked, sent.Status);
    }

    [Fact]
    public async Task An_unlicensed_shop_sends_no_online_backup_and_has_none_to_restore()
    {
        var (app, _, code) = await PairedAsync();
        // The Worker's upload, as SyncWorker calls it.
        var sync = new SyncClient(app.Dbs, new FileCredentialStore(app.Paths.Token), null, app.Clock, app.Licence);
        // The shop has no licence, so the upload reports NotLicensed instead of sending anything.
        var upload = await sync.UploadBackupIfDueAsync(app.Backup, null);
        Assert.Equal(OnlineBackupOutcome.NotLicensed, upload.Outcome);
        Assert.Equal("This shop has no Melrotro Prilarex licence, so Melrotro keeps no online backup of it.", upload.Message);

        // No backup went up, so looking one up by the pairing code throws with the NoCopy message.
        var find = await Assert.ThrowsAsync<PrilarexException>(() => new OnlineRestore().FindAsync(cloud.Url, new RestoreRequest(PairingCode: code)));
        Assert.Equal(OnlineBackup.NoCopy, find.Message);
    }

    [Fact]
    public async Task An_activation_the_cloud_refuses_says_so_in_the_programs_words()
    {
        // This shop is never paired, and it offers a freshly made key for activation.
        var (app, _) = await Shops.NewAsync();
        var screen = new LicenceLinkViewModel(app) { LicenceKeyText = LicenceKey.New() };
        await screen.ActivateAsync();
        Assert.False(screen.Linked);
        Assert.Equal("The licence key could not be activated. Try again.", screen.Status);
    }

    [Fact]
    public async Task The_owner_connects_the_shop_to_Melrotro_with_the_number_signed_in()
    {
        var (app, owner) = await Shops.NewAsync();
        var page = new MelrotroConnectViewModel(app, owner, new SignedIn());
        await page.LoadAsync();
        // Five digits are not a 10-digit number, so the page stays on the Number step and shows
        // the prompt.
        page.Phone = "12345";
        await page.ContinueAsync(CancellationToken.None);
        Assert.Equal((MelrotroStep.Number, "Type the owner's 10-digit WhatsApp number."), (page.Step, page.Status));

        // Spaces are accepted, and the ten digits move the page to Approve with the one workspace
        // that SignedIn returns.
        page.Phone = "98765 43210";
        await page.ContinueAsync(CancellationToken.None);
        Assert.Equal((MelrotroStep.Approve, "ws-1"), (page.Step, page.WorkspaceId));
        page.OwnerSecret = Shops.Secret;
        await page.ApproveAsync();
        // The approved number is shown with the +91 prefix and a space between its two five-digit
        // halves.
        Assert.Equal((MelrotroStep.Connected, "+91 98765 43210"), (page.Step, page.PhoneShown));
    }

    [Fact]
    public async Task The_owner_links_WhatsApp_once_the_phone_has_sent_the_message()
    {
        var (app, owner) = await Shops.NewAsync();
        var page = new MelrotroConnectViewModel(app, owner, new SignedIn());
        await ConnectAsync(page);
        await app.Sales.PostSaleAsync(owner, CashBill(await app.Catalog.SaveProductAsync(owner, new ProductEdit { Name = "Bath Soap", SalePrice = 40m, TaxRate = 18m })));
        await app.Sync.RunOnceAsync();
        // The stand-in's Melrotro reads the shop's data once some has come up: the owner connects again, as ConnectAgainFirst says.
        page.ConnectAgain();
        await ConnectAsync(page);

        // A cashier session is made only to show that linking is refused to anyone but the owner.
        await app.Setup.AddUserAsync(owner, "Asha", "asha", "4827", UserRole.Cashier);
        var cashier = new AboutWhatsAppViewModel(app, await app.Setup.SignInAsync("asha", "4827"), new SignedIn(), new MelrotroWhatsAppApi());
        Assert.False(await cashier.LinkAsync());
        Assert.Equal(AboutWhatsAppViewModel.OwnerOnly, cashier.Words);

        var about = new AboutWhatsAppViewModel(app, owner, new SignedIn(), new MelrotroWhatsAppApi()) { PollEvery = TimeSpan.FromMilliseconds(50) };
        // This call is not awaited, because it keeps polling until the message counts as sent; the
        // loop waits for the QR link or an early end.
        var linking = about.LinkAsync();
        while (about.QrLink is null && !linking.IsCompleted) await Task.Delay(20);
        Assert.StartsWith("https://wa.me/", about.QrLink);
        await cloud.WhatsAppSentAsync(about.QrLink!);
        // The link task returns false here, yet the words become LinkedNow and the QR link is
        // cleared; a fresh LoadAsync then reads Linked.
        Assert.False(await linking);
        Assert.Equal((AboutWhatsAppViewModel.LinkedNow, null), (about.Words, about.QrLink));
        await about.LoadAsync();
        Assert.Equal(AboutWhatsAppViewModel.Linked, about.State);
    }

    /// <summary>Connects the shop to Melrotro from the Connect screen, as the owner does.</summary>
    private static async Task ConnectAsync(MelrotroConnectViewModel page)
    {
        // This expects a page on its Number step, which a new page or one after ConnectAgain is.
        page.Phone = "98765 43210";
        await page.ContinueAsync(CancellationToken.None);
        page.OwnerSecret = Shops.Secret;
        await page.ApproveAsync();
        Assert.Equal(MelrotroStep.Connected, page.Step);
    }

    /// <summary>A cash bill of two soaps, as the billing screen builds one (BillingViewModel.BuildRequest).</summary>
    private static SaleRequest CashBill(Guid soap) => new()
    {
        IdempotencyKey = Guid.NewGuid().ToString(), BusinessDate = DateOnly.FromDateTime(DateTime.Now),
        WalkInName = "", WalkInMobile = "", WalkInAddress = "", WalkInStateCode = "", Narration = "",
        Lines = [new SaleLineRequest { ProductId = soap, Unit = "PCS", Qty = 2, UnitPrice = 40m }], Tenders = [new(TenderMode.Cash, 80m)],
    };

    /// <summary>The owner's Melrotro sign-in, as its browser page hands it back.</summary>
    private sealed class SignedIn : IMelrotroSignIn
    {
        /// <summary>
        /// The phone hint is ignored; each call returns a new random token, a fixed ten-digit
        /// number and exactly one workspace choice.
        /// </summary>
        public Task<MelrotroSignInResult> SignInAsync(string? phoneHint, CancellationToken ct) =>
            Task.FromResult(new MelrotroSignInResult(Guid.NewGuid().ToString("N"), "9876543210",
                [new Prilarex.Core.Sync.MelrotroWorkspaceChoice("ws-1", "Sharma General Store")]));
    }
}
