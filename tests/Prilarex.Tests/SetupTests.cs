/*
 * Drives first-time setup, restore onto a new computer, sign-in, lock-out and the forced
 * passphrase change through the presentation view models. Each test builds its own AppServices on
 * a fresh data folder and calls StartAsync before any page or app.Setup call; some tests get this
 * from Shops.NewAsync, which also returns the owner's session. The setup tests build a
 * SetupViewModel through Page, change one field at a time and call SaveAsync, which returns null
 * and fills Error on any refusal. Results are read back through app.Setup and app.Queries, not the
 * page, so each check lands on what was actually stored.
 */
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>First-time setup, sign-in and the forced passphrase change, driven through the view
/// models as the Desktop's SetupWindow, LoginWindow and ChangeSecretWindow drive them. Tests run as
/// an unlicensed shop: no licence key is made or accepted.</summary>
public class SetupTests
{
    /// <summary>The setup page as the SetupWindow fills it: the shop's details and its owner.</summary>
    private static SetupViewModel Page(AppServices app) => new(app)
    {
        ShopName = "Sharma General Store", Address = "12 Market Road, Pune", Phone = "9876543210",
        Gstin = "27AAPFU0939F1ZV", StateCode = "27", OwnerName = "Ravi Sharma", OwnerUser = Shops.Owner,
        OwnerPin = Shops.Secret, OwnerPin2 = Shops.Secret,
    };

    [Fact]
    public async Task A_practice_shop_is_set_up_on_the_setup_page_without_a_key()
    {
        // The true argument gives a practice shop. After saving, the store's IsDemo is true and
        // the page asks for no licence key.
        var app = new AppServices(new AppPaths(true, Shops.NewFolder().DataDir));
        await app.StartAsync();
        var page = Page(app);
        // Each field set after Page overrides that helper's default, so the stored values below
        // show that every field reaches the store.
        page.Regime = TaxRegime.Composition;
        page.DeviceName = "COUNTER-1";
        page.PrintFormat = BillLayout.A4Gst;
        // Setting BringFromOldSoftware is what makes Then come back as "import" after the save.
        page.BringFromOldSoftware = true;
        Assert.False(page.NeedsKey);

        // On success SaveAsync hands back the owner's session. The shell below takes it directly,
        // with no sign-in page in between.
        var owner = await page.SaveAsync();
        Assert.NotNull(owner);
        Assert.Equal((UserRole.Owner, false), (owner.Role, owner.MustChangeSecret));
        Assert.Equal("import", page.Then);
        Assert.Null(page.Finish);
        // ContextAsync returns the store record and this computer's record as a pair, so the
        // page's fields are checked against what was written.
        var (store, here) = await app.Setup.ContextAsync();
        Assert.Equal(("Sharma General Store", "12 Market Road, Pune", "9876543210", "27AAPFU0939F1ZV", "27", TaxRegime.Composition, true),
            (store.Name, store.Address, store.Phone, store.Gstin, store.StateCode, store.Regime, store.IsDemo));
        Assert.Equal("COUNTER-1", here.DeviceName);
        // The print format is read from the shop's policy through Queries, not from the store
        // record.
        Assert.Equal(BillLayout.A4Gst, (await app.Queries.PolicyAsync()).PrintFormat);
        // The main window opens on it as a practice shop, with no licence band.
        var shell = new ShellViewModel(app);
        await shell.SignedInAsync(owner);
        // A practice shop gets the demo message and a null LicenceBand. An unlicensed real shop
        // gets a band asking for the key instead (see ShellTests).
        Assert.Equal(("DEMO MODE — practice only, not the shop's real data", null), (shell.Message, shell.LicenceBand));
    }

    [Fact]
    public async Task The_setup_page_refuses_passphrases_that_differ_or_are_weak_and_clears_both_boxes()
    {
        var app = new AppServices(new AppPaths(true, Shops.NewFolder().DataDir));
        await app.StartAsync();
        var page = Page(app);
        var cleared = 0;
        // The handler counts each time the page raises PassphrasesRejected, which asks the window
        // to clear both passphrase boxes.
        page.PassphrasesRejected += () => cleared++;

        // Only the second box changes, so the two entries differ and the mismatch check is the one
        // that refuses.
        page.OwnerPin2 = "Ledger#Pune2025";
        Assert.Null(await page.SaveAsync());
        Assert.Equal("The two passphrases are not the same. Type them again.", page.Error);

        // Nine digits are long enough but have no letters, so the strength rule refuses them.
        page.OwnerPin = page.OwnerPin2 = "123456789";
        Assert.Null(await page.SaveAsync());
        Assert.StartsWith("Owner and manager need a passphrase of at least 8 characters with letters and numbers", page.Error);
        // Each of the two passphrase refusals raised PassphrasesRejected once, which gives the
        // count of 2.
        Assert.Equal(2, cleared);

        page.OwnerPin = page.OwnerPin2 = Shops.Secret;
        // The passphrases are valid again, so the user-name check is reached. A single space is
        // refused as if nothing were typed.
        page.OwnerUser = " ";
        Assert.Null(await page.SaveAsync());
        Assert.Equal("Type the owner's user name: the name the owner signs in with.", page.Error);
        // None of the refused saves left a partly set-up shop behind.
        Assert.False(await app.Setup.IsInitialisedAsync());
    }

    [Fact]
    public async Task A_shops_setup_page_keeps_asking_for_the_licence_key_and_sets_nothing_up_without_it()
    {
        // The folder is passed as it is, without the practice AppPaths, so this page needs a
        // licence key.
        var app = new AppServices(Shops.NewFolder());
        await app.StartAsync();
        var page = Page(app);
        Assert.True(page.NeedsKey);
        Assert.Equal(SetupViewModel.KeyWords, page.Gate);

        // With a key needed, the owner's mobile number is checked before the key itself.
        Assert.Null(await page.SaveAsync());
        Assert.Equal("Type the owner's WhatsApp number.", page.Error);

        page.OwnerMobile = "9876543210";
        // An empty key and a key with too few groups both get the same mistyped-key message.
        foreach (var typed in new[] { "", "PRILAREX-1234" })
        {
            page.LicenceKeyText = typed;
            Assert.Null(await page.SaveAsync());
            Assert.Equal("This licence key is not right: a letter is missing or mistyped. A licence key looks like "
                + "PRILAREX-XXXXX-XXXXX-XXXXX-XXXXX.", page.Error);
            Assert.Null(page.HeldText);
        }
        Assert.False(await app.Setup.IsInitialisedAsync());
    }

    [Fact]
    public async Task A_new_computer_restores_the_shop_from_its_encrypted_backup_on_the_setup_page()
    {
        // The old computer: the owner keeps a recovery key and copies a backup off the computer.
        var (old, owner) = await Shops.NewAsync();
        var support = new SupportViewModel(old, owner);
        await support.LoadAsync();
        // NewRecoveryKey only makes a pending key. ConfirmRecoveryKeyAsync keeps it once the same
        // key is typed back.
        support.NewRecoveryKey();
        var key = support.PendingKey!.RecoveryKey;
        Assert.True(await support.ConfirmRecoveryKeyAsync(key));
        await support.BackupNowAsync();
        // The exported copy goes into a new folder under the temp path. Ten hex characters of a
        // new Guid give each run its own folder.
        var drive = Path.Combine(Path.GetTempPath(), "prx-drive-" + Guid.NewGuid().ToString("N")[..10]);
        // A recovery key is set, so ExportAsync writes an encrypted copy. Single below also checks
        // that exactly one .setubak file was written.
        await support.ExportAsync(support.BackupRows.Single().Backup, drive);
        Assert.StartsWith("Encrypted copy saved: ", support.Status);
        var file = Directory.GetFiles(drive, "*.setubak").Single();

        var paths = Shops.NewFolder();
        var app = new AppServices(paths);
        await app.StartAsync();
        // No Page defaults are filled here: a restore needs only the file and its key.
        var page = new SetupViewModel(app);
        // A wrong key returns false, sets a message and leaves setup uninitialised.
        Assert.False(await page.RestoreEncryptedAsync(file, "not the key"));
        Assert.Equal("The recovery key is not correct for this backup. Check each group of 4 characters on the paper copy.", page.Error);
        Assert.False(await app.Setup.IsInitialisedAsync());

        Assert.True(await page.RestoreEncryptedAsync(file, key));
        // Success is also reported through Error, which here holds the restored message.
        Assert.StartsWith("Restored the backup of ", page.Error);
        // The program closes; the next start signs in with the shop's existing users.
        var again = new AppServices(paths);
        await again.StartAsync();
        Assert.Equal("Sharma General Store", (await again.Setup.ContextAsync()).Store.Name);
        Assert.Equal(UserRole.Owner, (await again.Setup.SignInAsync(Shops.Owner, Shops.Secret)).Role);
    }

    [Fact]
    public async Task The_sign_in_page_names_each_users_secret_and_a_refusal_empties_the_secret()
    {
        var (app, owner) = await Shops.NewAsync();
        // The cashier gets a four-digit PIN, while the owner's secret is a passphrase.
        await app.Setup.AddUserAsync(owner, "Asha", "asha", "4827", UserRole.Cashier);
        // The start finds no unfinished Restore my shop, so it opens the sign-in page.
        Assert.Null(await ShopRestoreViewModel.UnclaimedAsync(app));
        var login = new LoginViewModel(app);
        await login.LoadAsync();
        // Order sorts the user names so that only the set of names is compared.
        Assert.Equal(["asha", Shops.Owner], login.Users.Order());

        login.Username = "asha";
        // Setting Username updates SecretLabel at once: a cashier is asked for a PIN and the owner
        // for a passphrase.
        Assert.Equal("PIN", login.SecretLabel);
        login.Username = Shops.Owner;
        Assert.Equal(("Passphrase", "Type your passphrase, then Enter."), (login.SecretLabel, login.SecretHint));

        login.Pin = "wrong secret 1";
        // A refusal returns null, shows the general wrong-user-or-PIN message and empties Pin.
        Assert.Null(await login.SignInAsync());
        Assert.Equal(("User or PIN is wrong. Try again.", ""), (login.Error, login.Pin));
        // Somebody else at the keyboard is a fresh question: the refusal goes.
        login.Username = "asha";
        Assert.Equal("", login.Error);

        login.Pin = "4827";
        var cashier = await login.SignInAsync();
        Assert.Equal((UserRole.Cashier, false), (cashier!.Role, cashier.MustChangeSecret));
    }

    [Fact]
    public async Task Five_wrong_secrets_lock_a_user_out_until_the_owner_sets_a_new_pin()
    {
        var (app, owner) = await Shops.NewAsync();
        await app.Setup.AddUserAsync(owner, "Asha", "asha", "4827", UserRole.Cashier);
        var login = new LoginViewModel(app) { Username = "asha" };
        // Five wrong PINs in a row lock the user out. The right PIN on the sixth try is still
        // refused.
        for (var i = 0; i < 5; i++)
        {
            login.Pin = "9999";
            Assert.Null(await login.SignInAsync());
        }
        login.Pin = "4827";
        Assert.Null(await login.SignInAsync());
        Assert.Equal("Too many wrong PINs. Try again after 5 minutes, or ask the owner.", login.Error);

        var users = new UsersViewModel(app, owner);
        await users.LoadAsync();
        // The owner's ChangePinAsync also clears the lock-out, so the same LoginViewModel signs in
        // with the new PIN.
        await users.ChangePinAsync(users.Users.Single(u => u.Username == "asha").Id, "5931");
        login.Pin = "5931";
        Assert.Equal(UserRole.Cashier, (await login.SignInAsync())!.Role);
    }

    [Fact]
    public async Task An_owner_signing_in_with_a_reset_code_is_locked_until_the_passphrase_is_changed()
    {
        var (app, _) = await Shops.NewAsync();
        // AdminResetAsync returns a code that the owner can then type as the secret on the sign-in
        // page.
        var code = await app.Setup.AdminResetAsync(Shops.Owner, "SHOP-PC\\Admin");
        var login = new LoginViewModel(app) { Username = Shops.Owner, Pin = code };
        var weak = await login.SignInAsync();
        // A session signed in with the reset code carries MustChangeSecret.
        Assert.True(weak!.MustChangeSecret);

        var shell = new ShellViewModel(app);
        await shell.SignedInAsync(weak);
        // While MustChangeSecret is set, owner screens are refused with the manager sign-in
        // message, but the sale screen still opens.
        Assert.Equal("Owner/manager actions are locked until you set a stronger passphrase (Masters › Change my PIN / passphrase). Billing works.", shell.Message);
        Assert.Equal("Users & PINs needs Manager sign-in. Ctrl+U to change user.", shell.Refusal("users"));
        Assert.True(shell.CanOpen("sale"));

        // New and Again differ only in their last two digits, so the match check refuses and
        // Missing points at Again.
        var change = new ChangeSecretViewModel(app, weak) { Current = code, New = "ganesh kirana 72", Again = "ganesh kirana 27" };
        Assert.False(await change.SaveAsync());
        Assert.Equal(("The two new entries do not match.", "Again"), (change.Error, change.Missing));
        // Using the reset code itself as the new passphrase is refused, with Missing on New.
        change.New = change.Again = code;
        Assert.False(await change.SaveAsync());
        Assert.Equal("New", change.Missing);
        change.New = change.Again = "ganesh kirana 72";
        // The current secret is checked after the new entries, and a wrong one gets the sign-in
        // refusal message.
        change.Current = "not the code";
        Assert.False(await change.SaveAsync());
        Assert.Equal(("User or PIN is wrong. Try again.", "Current"), (change.Error, change.Missing));

        change.Current = code;
        Assert.True(await change.SaveAsync());
        // Giving the shell the page's new Session is what lifts the refusal of owner screens.
        shell.Session = change.Session;
        Assert.False(change.Session.MustChangeSecret);
        Assert.Null(shell.Refusal("users"));
        // After the change, a direct sign-in with the new passphrase works.
        Assert.Equal(UserRole.Owner, (await app.Setup.SignInAsync(Shops.Owner, "ganesh kirana 72")).Role);
    }
}
