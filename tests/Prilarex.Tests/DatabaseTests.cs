/*
 * These tests start the program on a new local data folder and on a fresh PostgreSQL database.
 * They check that migrations, setup and sign-in behave the same on both, and that a second start
 * applies no migration.
 */
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>The program's start over a new data folder and over the shop's PostgreSQL server.</summary>
public class DatabaseTests
{
    [Fact]
    public async Task A_new_folder_migrates_sets_up_and_signs_in_and_a_second_start_migrates_nothing()
    {
        var paths = Shops.NewFolder();
        var app = new AppServices(paths);
        // StartAsync returns the migrations it applied, and a new folder gets the single initial
        // one.
        Assert.Equal(["20261021065127_Initial"], await app.StartAsync());

        await app.Setup.InitialiseAsync(Shops.Request());
        var owner = await app.Setup.SignInAsync(Shops.Owner, Shops.Secret);
        Assert.Equal(UserRole.Owner, owner.Role);
        // A wrong PIN throws with this message.
        var refused = await Assert.ThrowsAsync<PrilarexException>(() => app.Setup.SignInAsync(Shops.Owner, "not-the-secret"));
        Assert.Equal("User or PIN is wrong. Try again.", refused.Message);

        var again = new AppServices(paths);
        // A second start over the same folder applies nothing, and the stored shop details are
        // read back.
        Assert.Empty(await again.StartAsync());
        var (store, _) = await again.Setup.ContextAsync();
        Assert.Equal(("Sharma General Store", "27AAPFU0939F1ZV", "27"), (store.Name, store.Gstin, store.StateCode));
    }

    [Fact]
    public async Task The_same_shop_sets_up_and_signs_in_on_postgres()
    {
        // The shop's data goes to the new PostgreSQL database, not to the data folder.
        var dbs = DbFactory.FromSpec(await Shops.NewPgSpecAsync());
        var app = new AppServices(Shops.NewFolder(), dbs: dbs);
        Assert.Equal(["20261021065127_Initial"], await app.StartAsync());

        await app.Setup.InitialiseAsync(Shops.Request());
        Assert.Equal(UserRole.Owner, (await app.Setup.SignInAsync(Shops.Owner, Shops.Secret)).Role);
        await Assert.ThrowsAsync<PrilarexException>(() => app.Setup.SignInAsync(Shops.Owner, "wrong"));
        Assert.Equal("Sharma General Store", (await app.Setup.ContextAsync()).Store.Name);
        // A different folder over the same database migrates nothing, because the applied
        // migrations are recorded in the database.
        Assert.Empty(await new AppServices(Shops.NewFolder(), dbs: dbs).StartAsync());
    }
}
