using Prilarex.Core;
using Prilarex.Core.Sync;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>Restore my shop from Melrotro's online backup, driven through ShopRestoreViewModel as the
/// Desktop's RestoreShopWindow drives it from setup, against the Prilarex Cloud stand-in. Tests run as
/// an unlicensed shop, and an unlicensed shop sends no online backup: what runs here is a new computer
/// whose shop has none, refused in the program's own words with nothing put in its place.</summary>
public class ShopRestoreTests(CloudStub cloud) : IClassFixture<CloudStub>
{
    [Fact]
    public async Task A_new_computer_is_refused_a_shop_with_no_online_backup()
    {
        var app = new AppServices(Shops.NewFolder());
        await app.StartAsync();
        var page = new ShopRestoreViewModel(app) { RecoveryKeyText = RecoveryKey.Generate() };

        // Nothing names the shop yet.
        await page.RestoreAsync();
        Assert.Equal(ShopRestoreViewModel.NeedsShop, page.Status);

        page.LicenceKeyText = "PRILAREX-ABCDE-FGHJK-MNPQR-STUVW";
        await page.RestoreAsync();
        Assert.Equal(LicenceKey.Mistyped, page.Status);
        // A well-formed key that no shop was set up with.
        page.LicenceKeyText = LicenceKey.New();
        await page.RestoreAsync();
        Assert.Equal(OnlineBackup.NotSetUp, page.Status);

        // A pairing code Melrotro support gave, under which no shop keeps an online backup.
        page.LicenceKeyText = "";
        page.PairingCode = await cloud.PairCodeAsync();
        await page.RestoreAsync();
        Assert.Equal(OnlineBackup.NoCopy, page.Status);
        Assert.Empty(page.Versions);
        Assert.False(page.Restored);
        Assert.False(page.Done);
        Assert.False(await app.Setup.IsInitialisedAsync());
        Assert.Null(await ShopRestoreViewModel.UnclaimedAsync(app));
    }
}
