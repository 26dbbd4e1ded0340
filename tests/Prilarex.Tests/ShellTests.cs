/*
 * Checks the main shell and the owner's screens through their view models: opening screens and
 * role refusals, global keys, the switch-over search, the language switch, the year list, users,
 * the settings room, shop details, the licence pages, backups and restore, the recovery key and
 * the connect pages. Most tests start from Shops.NewAsync, which gives a started app and its owner
 * session. CashierAsync adds a cashier where a lower role is needed. Key-driven screens are fed
 * KeyInput values one at a time, and their Status, Message or returned choice is compared with the
 * exact words the program shows. Stored results are read back through app.Setup, app.Queries or a
 * new AppServices on the same paths, which acts as a restart.
 */
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;
using Prilarex.Presentation;

namespace Prilarex.Tests;

/// <summary>The main shell and the owner's screens around it: company and year, users, settings,
/// shop details, licence, backups and the Melrotro pages, driven through their view models as the
/// Desktop's screens drive them. Tests run as an unlicensed shop.</summary>
public class ShellTests
{
    /// <summary>A cashier of the shop, signed in.</summary>
    private static async Task<Session> CashierAsync(AppServices app, Session owner)
    {
        // Adds the cashier through the owner's session and then signs in with the same user name
        // and PIN, so the caller gets a live cashier session.
        await app.Setup.AddUserAsync(owner, "Asha", "asha", "4827", UserRole.Cashier);
        return await app.Setup.SignInAsync("asha", "4827");
    }

    /// <summary>A cash bill of two soaps, as the billing screen builds one (BillingViewModel.BuildRequest).</summary>
    private static async Task<PostResult> SellAsync(AppServices app, Session s, DateOnly? on = null)
    {
        // Each call makes a new product, with four random hex characters in its name, so several
        // sales in one shop each get their own item.
        var soap = await app.Catalog.SaveProductAsync(s, new ProductEdit { Name = "Bath Soap " + Guid.NewGuid().ToString("N")[..4], SalePrice = 40m, TaxRate = 18m });
        // A new Guid as IdempotencyKey keeps each call a separate sale. The date defaults to the
        // shop's today in its time zone. Two pieces at 40 come to 80, which matches the single
        // cash tender.
        return await app.Sales.PostSaleAsync(s, new SaleRequest
        {
            IdempotencyKey = Guid.NewGuid().ToString(), BusinessDate = on ?? ShopTime.Today(app.Clock, app.TimeZone),
            WalkInName = "", WalkInMobile = "", WalkInAddress = "", WalkInStateCode = "", Narration = "",
            Lines = [new SaleLineRequest { ProductId = soap, Unit = "PCS", Qty = 2, UnitPrice = 40m }], Tenders = [new(TenderMode.Cash, 80m)],
        });
    }

    [Fact]
    public async Task The_shell_signs_the_owner_in_and_its_band_asks_an_unlicensed_shop_for_the_key()
    {
        var (app, owner) = await Shops.NewAsync();
        var shell = new ShellViewModel(app);
        await shell.SignedInAsync(owner);

        Assert.Equal("Sharma General Store", shell.Store!.Name);
        Assert.Equal("", shell.Message);
        // A new shop has no backup, so the backup text points to the menu entry instead of a time.
        Assert.Equal("No backup yet — Utilities › Backup now", shell.BackupText);
        // Only the start and end of the band are compared, because the part between them varies.
        Assert.StartsWith("This shop has no Melrotro Prilarex licence. Enter the licence key from your distributor or Melrotro by ", shell.LicenceBand);
        Assert.EndsWith(". After that, new bills pause. Bills already saved are safe.", shell.LicenceBand);
        // The band's action is the "key" entry, and LicenceNeedsOwner is true.
        Assert.Equal(("key", true), (shell.LicenceAction, shell.LicenceNeedsOwner));
        // Until that day the counter bills as usual.
        Assert.Null(await app.Billing().NewBillRefusal!());
    }

    [Fact]
    public async Task Go_opens_what_the_menu_lists_and_refuses_a_cashier_in_the_programs_words()
    {
        var (app, owner) = await Shops.NewAsync();
        var shell = new ShellViewModel(app);
        var opened = new List<string>();
        // ScreenRequested fires once for each screen that Go opens. Refused screens add nothing to
        // the list.
        shell.ScreenRequested += (screen, _) => opened.Add(screen);
        await shell.SignedInAsync(owner);
        shell.Go("users");
        shell.Go("report:items");
        Assert.Equal(["users", "report:items"], opened);

        // Signing in again on the same shell switches it over to the cashier session.
        await shell.SignedInAsync(await CashierAsync(app, owner));
        // Screen is set to home first, so the checks below can show that a refused Go leaves it
        // there.
        shell.Screen = "home";
        shell.Go("users");
        Assert.Equal("Users & PINs needs Manager sign-in. Ctrl+U to change user.", shell.Message);
        // A report with purchase costs gets the cost reason instead of the sign-in one.
        // Refusal(screen) returns the same text without opening anything.
        shell.Go("report:items");
        Assert.Equal("Only the owner or a manager sees purchase costs.", shell.Message);
        Assert.Equal("Only the owner or a manager sees purchase costs.", shell.Refusal("report:purreg"));
        Assert.Equal("Control Room (settings) needs Manager sign-in. Ctrl+U to change user.", shell.Refusal(HomePanel.FindSettingScreen));
        // Only the owner's two openings are in the list, and Screen is still home.
        Assert.Equal(("home", 2), (shell.Screen, opened.Count));
        // The global keys follow the role: the cashier has purchase but not narration.
        Assert.DoesNotContain(shell.GlobalKeys.Keys, k => k.Id == "narration");
        Assert.Contains(shell.GlobalKeys.Keys, k => k.Id == "purchase");
        shell.Go("sale");
        Assert.Equal(("sale", "sale"), (shell.Screen, opened[^1]));
    }

    [Fact]
    public async Task Switch_over_opens_a_line_or_a_menu_search_hit_only_where_the_role_may_go()
    {
        var (app, owner) = await Shops.NewAsync();
        var shell = new ShellViewModel(app);
        await shell.SignedInAsync(await CashierAsync(app, owner));
        // SwitchOverViewModel works on the shell's session, so its refusals follow the cashier's
        // role.
        var switchOver = new SwitchOverViewModel(shell);
        // A letter for a refused screen returns SwitchChoice.None and puts the refusal in Status.
        // A letter for a permitted screen returns an Open choice naming it.
        Assert.Equal(SwitchChoice.None, switchOver.Key(KeyInput.Of('p')));
        Assert.Equal("Profit & loss needs Manager sign-in. Ctrl+U to change user.", switchOver.Status);
        Assert.Equal(new SwitchChoice(SwitchAction.Open, "stock-report"), switchOver.Key(KeyInput.Of('k')));

        // The letter s starts the menu search, and the letters typed after it filter Hits.
        switchOver.Key(KeyInput.Of('s'));
        foreach (var c in "trial") switchOver.Key(KeyInput.Of(c));
        Assert.Empty(switchOver.Hits);
        Assert.Equal("No menu entry has \"trial\". Backspace to change it, Esc for the letters.", switchOver.Status);
        // Five Backspaces remove the five letters of "trial".
        for (var i = 0; i < 5; i++) switchOver.Key(new KeyInput(K.Backspace));
        foreach (var c in "sale") switchOver.Key(KeyInput.Of(c));
        // Space separates search words, so "sale reg" finds the sale register entry.
        switchOver.Key(new KeyInput(K.Space));
        foreach (var c in "reg") switchOver.Key(KeyInput.Of(c));
        Assert.Equal("Books › Sale register", switchOver.SelectedHit!.Path);
        // Enter on the selected hit returns an Open choice for its screen, here a report.
        Assert.Equal(new SwitchChoice(SwitchAction.Open, "report:salereg"), switchOver.Key(new KeyInput(K.Enter)));
    }

    [Fact]
    public async Task The_language_switch_hides_the_hindi_on_this_computer_and_keeps_it_for_the_next_start()
    {
        var (app, owner) = await Shops.NewAsync();
        var shell = new ShellViewModel(app);
        await shell.SignedInAsync(owner);
        // Hindi captions are on for a new shop.
        Assert.True(shell.HindiCaptions);

        // SwitchHindi flips the setting and returns the message to show.
        Assert.Equal("The menus and titles are in English alone on this computer. Press अ/A to show the Hindi again.", shell.SwitchHindi());
        Assert.False(shell.HindiCaptions);
        // A new AppServices on the same paths reads the setting back, so it outlives this start.
        var next = new ShellViewModel(new AppServices(app.Paths));
        await next.SignedInAsync(owner);
        Assert.False(next.HindiCaptions);

        Assert.Equal("Hindi is shown beside the menus and titles on this computer. Press अ/A again to hide it.", next.SwitchHindi());
        // Switching back on leaves Counter.ShowHindi null rather than true.
        Assert.Null(next.App.Counter.ShowHindi);
    }

    [Fact]
    public void A_global_key_gives_way_to_the_open_screens_own_key_but_never_sign_out_or_quit()
    {
        var ctrlL = KeyInput.CtrlOf('l');
        // On its own, Ctrl+L maps to the party list. When the sale bill's ScreenKeys are passed,
        // it maps to nothing, but Ctrl+U and Ctrl+Q still map to logout and exit. F1 maps to
        // company only on home.
        Assert.Equal("partylist", ShellViewModel.GlobalKey(ctrlL, onHome: false));
        Assert.Null(ShellViewModel.GlobalKey(ctrlL, onHome: false, ScreenKeys.SaleBill));
        Assert.Equal("logout", ShellViewModel.GlobalKey(KeyInput.CtrlOf('u'), onHome: false, ScreenKeys.SaleBill));
        Assert.Equal("exit", ShellViewModel.GlobalKey(KeyInput.CtrlOf('q'), onHome: false, ScreenKeys.SaleBill));
        Assert.Equal("company", ShellViewModel.GlobalKey(new KeyInput(K.F1), onHome: true));
        Assert.Null(ShellViewModel.GlobalKey(new KeyInput(K.F1), onHome: false));
    }

    [Fact]
    public async Task The_year_list_turns_the_reports_onto_an_earlier_year_and_back()
    {
        var (app, owner) = await Shops.NewAsync();
        // A sale dated one year back gives the shop a second financial year, so the list has two
        // rows.
        await SellAsync(app, owner, ShopTime.Today(app.Clock, app.TimeZone).AddYears(-1));
        var years = new CompanyListViewModel(app, owner, CompanyListMode.Year);
        await years.LoadAsync();
        // The current year is the last row. It is in use and selected at first.
        Assert.Equal(2, years.Rows.Count);
        Assert.True(years.Rows[1].InUse);
        Assert.Equal(1, years.Index);

        await years.KeyAsync(new KeyInput(K.Up));
        var earlier = years.Rows[0].Year!;
        // Enter on the earlier year returns a ViewYear choice and sets app.WorkingYear to that
        // year.
        Assert.Equal(new CompanyChoice(CompanyAction.ViewYear, Year: earlier), await years.KeyAsync(new KeyInput(K.Enter)));
        Assert.Equal(earlier, app.WorkingYear);
        Assert.StartsWith($"Financial year {earlier.Name} (", years.Status);

        // After a reload, the earlier year is the one shown as in use.
        await years.LoadAsync();
        Assert.True(years.Rows[0].InUse);
        await years.KeyAsync(new KeyInput(K.Down));
        Assert.Equal(CompanyAction.ViewYear, (await years.KeyAsync(new KeyInput(K.Enter)))!.Action);
        // Choosing the current year again sets WorkingYear back to null.
        Assert.Null(app.WorkingYear);
        Assert.Equal($"Financial year {years.Rows[1].Year!.Name}, the current one, again. Bills are dated today.", years.Status);
    }

    [Fact]
    public async Task The_company_lists_owner_screens_open_only_for_a_signed_in_owner()
    {
        var (app, owner) = await Shops.NewAsync();
        var cashier = await CashierAsync(app, owner);

        // With a null session in StartUp mode, F9 returns no choice and a hint to sign in as the
        // owner.
        var before = new CompanyListViewModel(app, null, CompanyListMode.StartUp);
        await before.LoadAsync();
        Assert.Equal(CompanyChoice.None, await before.KeyAsync(new KeyInput(K.F9)));
        Assert.Equal("Sign in as the owner first; then F9 on this list opens Restore backup.", before.Status);

        var asCashier = new CompanyListViewModel(app, cashier);
        await asCashier.LoadAsync();
        Assert.Equal(CompanyChoice.None, await asCashier.KeyAsync(new KeyInput(K.F3)));
        // On the cashier's list, F3 for shop details is refused because it needs the owner.
        Assert.Equal("Shop details & GST needs Owner sign-in. Ctrl+U to change user.", asCashier.Status);

        var asOwner = new CompanyListViewModel(app, owner);
        await asOwner.LoadAsync();
        // For the owner, F3 returns an Open choice for the shop screen, and Enter closes the list.
        Assert.Equal(new CompanyChoice(CompanyAction.Open, "shop"), await asOwner.KeyAsync(new KeyInput(K.F3)));
        Assert.Equal(new CompanyChoice(CompanyAction.Close), await asOwner.KeyAsync(new KeyInput(K.Enter)));
    }

    [Fact]
    public async Task The_users_page_adds_a_cashier_changes_his_pin_and_removes_him()
    {
        var (app, owner) = await Shops.NewAsync();
        var users = new UsersViewModel(app, owner);
        await users.LoadAsync();
        // The user name is typed as "Asha", but the lookup and the sign-in below use "asha", so
        // names are stored in lower case.
        users.Name = "Asha"; users.Username = "Asha"; users.Pin = "4827"; users.Role = UserRole.Cashier;
        await users.AddAsync();
        // A successful add sets the status and clears Pin.
        Assert.Equal(("Added Asha.", ""), (users.Status, users.Pin));
        var asha = users.Users.Single(u => u.Username == "asha");
        Assert.Equal(UserRole.Cashier, (await app.Setup.SignInAsync("asha", "4827")).Role);

        await users.ChangePinAsync(asha.Id, "5931");
        Assert.Equal("PIN / passphrase changed. That user's lock-out (if any) is cleared.", users.Status);
        // After the change, the old PIN throws PrilarexException and the new one signs in.
        await Assert.ThrowsAsync<PrilarexException>(() => app.Setup.SignInAsync("asha", "4827"));
        Assert.Equal(UserRole.Cashier, (await app.Setup.SignInAsync("asha", "5931")).Role);

        await users.RemoveAsync(asha.Id);
        Assert.Equal("User removed: they can no longer sign in or approve.", users.Status);
        // A removed user's sign-in throws PrilarexException.
        await Assert.ThrowsAsync<PrilarexException>(() => app.Setup.SignInAsync("asha", "5931"));
    }

    [Fact]
    public async Task The_users_page_refuses_guessable_pins_weak_passphrases_a_taken_name_and_removing_oneself()
    {
        var (app, owner) = await Shops.NewAsync();
        var users = new UsersViewModel(app, owner);
        await users.LoadAsync();
        users.Name = "Asha"; users.Username = "asha"; users.Pin = "1234"; users.Role = UserRole.Cashier;
        await users.AddAsync();
        // 1234 is refused as guessable, and Missing names the Pin field.
        Assert.Equal(("Too easy to guess, like 1111, 1234 or 1212. Choose a PIN only this person would know.", "Pin"), (users.Status, users.Missing));

        // For a manager, a five-digit PIN is refused, because manager and owner need a passphrase.
        users.Pin = "48273"; users.Role = UserRole.Manager;
        await users.AddAsync();
        Assert.StartsWith("Owner and manager need a passphrase of at least 8 characters", users.Status);
        Assert.Equal("Pin", users.Missing);

        users.Username = "OWNER"; users.Pin = "4827"; users.Role = UserRole.Cashier;
        // The only user is the owner, so "OWNER" in capitals is refused as the owner's taken name,
        // and nothing is added.
        await users.AddAsync();
        Assert.Equal("That user name is taken.", users.Status);
        Assert.Single(users.Users);

        // The signed-in owner cannot remove their own user.
        await users.RemoveAsync(owner.UserId);
        Assert.Equal("You cannot remove yourself. Another owner must do it.", users.Status);
    }

    [Fact]
    public async Task The_control_room_saves_a_page_with_ctrl_w_and_asks_before_dropping_changes()
    {
        var (app, owner) = await Shops.NewAsync();
        var room = new SettingsViewModel(app, owner);
        var done = 0;
        // Done counts the times the room closes.
        room.Done += () => done++;
        await room.LoadAsync();
        // The letter b opens the Calculation page from the index. KeyAsync returns true when it
        // has handled the key.
        Assert.True(await room.KeyAsync(KeyInput.Of('b')));
        Assert.Equal("CONTROL ROOM  ›  B  Calculation", room.Heading);
        room.Policy.RoundOffStep = 0.5m;
        // Ctrl+W saves the page straight into the policy, which is read back through Queries.
        Assert.True(await room.KeyAsync(KeyInput.CtrlOf('w')));
        Assert.Equal("Saved. New bills use these settings.", room.Status);
        Assert.Equal(0.5m, (await app.Queries.PolicyAsync()).RoundOffStep);

        // A bad IFSC: Esc asks, Yes tries to save, and the refusal leads to the field.
        await room.KeyAsync(new KeyInput(K.Esc));
        room.Policy.BankIfsc = "abcd123";
        // Esc with unsaved changes shows a Prompt instead of leaving.
        await room.KeyAsync(new KeyInput(K.Esc));
        Assert.NotNull(room.Prompt);
        // Yes tries to save. The refusal sets Missing to the field and Search to its label, keeps
        // the room open and leaves the stored IFSC empty.
        await room.KeyAsync(KeyInput.Of('y'));
        Assert.Equal(("BankIfsc", "IFSC"), (room.Missing, room.Search));
        Assert.StartsWith("The IFSC is 11 letters and digits", room.Status);
        Assert.Equal(0, done);
        Assert.Equal("", (await app.Queries.PolicyAsync()).BankIfsc);

        // Back on the index the change is still there; Esc asks again and Quit drops it.
        await room.KeyAsync(new KeyInput(K.Esc));
        // Esc from the page back to the index reports that a change is still unsaved.
        Assert.Equal("Changes not saved yet. Ctrl+W on a page saves them; Esc here asks whether to save.", room.Status);
        await room.KeyAsync(new KeyInput(K.Esc));
        // Quit drops the change and closes the room, so Done fires once, and Policy holds the
        // stored values again.
        await room.KeyAsync(KeyInput.Of('q'));
        Assert.Equal(1, done);
        Assert.Equal(("", 0.5m), (room.Policy.BankIfsc, room.Policy.RoundOffStep));
    }

    [Fact]
    public async Task Shop_details_save_the_regime_and_licences_and_refuse_a_date_they_cannot_read()
    {
        var (app, owner) = await Shops.NewAsync();
        var shop = new ShopDetailsViewModel(app, owner);
        await shop.LoadAsync();
        Assert.Equal(("12 Market Road, Pune", TaxRegime.Regular), (shop.Address, shop.Regime));

        shop.Address = "14 Market Road, Pune";
        shop.DrugLicenceNo = "MH-PZ-123";
        // Month 13 can't be read, so the save is refused, Missing names the field, and no other
        // change, such as the address, is stored.
        shop.DrugLicenceExpiry = "31-13-2030";
        Assert.False(await shop.SaveAsync());
        Assert.Equal(("The drug licence's expiry date is not understood. Type it as dd-mm-yyyy, for example 31-03-2027, or leave it blank.", "DrugLicenceExpiry"),
            (shop.Status, shop.Missing));
        Assert.Equal("12 Market Road, Pune", (await app.Setup.ContextAsync()).Store.Address);

        shop.DrugLicenceExpiry = "31-03-2030";
        // A date ten days ahead, in the dd-MM-yyyy form the field takes, brings up the expiry
        // warning.
        var soon = ShopTime.Today(app.Clock, app.TimeZone).AddDays(10).ToString("dd-MM-yyyy");
        shop.FoodLicenceNo = "11521999000123";
        shop.FoodLicenceExpiry = soon;
        // Setting Regime to Unregistered empties Gstin and sets a Status note before any save.
        shop.Regime = TaxRegime.Unregistered;
        Assert.Equal(("From now on, Modify Bill changes a bill under its own number.", ""), (shop.Status, shop.Gstin));
        Assert.True(await shop.SaveAsync());
        // The save message joins the regime note and the food-licence warning.
        Assert.Equal("Saved. From the next bill the shop is Unregistered: bills are BILLs OF SUPPLY with no GST. "
            + $"From now on, Modify Bill changes a bill under its own number. The food licence expires on {soon}, in 10 days.", shop.Status);
        var store = (await app.Setup.ContextAsync()).Store;
        Assert.Equal(("14 Market Road, Pune", TaxRegime.Unregistered, ""), (store.Address, store.Regime, store.Gstin));
        // The drug licence date, typed as text, is stored as a DateOnly.
        Assert.Equal(("MH-PZ-123", new DateOnly(2030, 3, 31)), ((await app.Setup.ShopLicencesAsync()).DrugLicenceNo, (await app.Setup.ShopLicencesAsync()).DrugLicenceExpiry));
        var reopened = new ShopDetailsViewModel(app, owner);
        await reopened.LoadAsync();
        // A new view model shows the warning when it loads and shows the stored date as dd-MM-yyyy
        // again.
        Assert.Equal(($"The food licence expires on {soon}, in 10 days.", "31-03-2030"), (reopened.Status, reopened.DrugLicenceExpiry));
    }

    [Fact]
    public async Task Licence_information_shows_an_unlicensed_shop_to_the_owner_and_refuses_a_cashier()
    {
        var (app, owner) = await Shops.NewAsync();
        var info = new LicenceInfoViewModel(app, owner);
        await info.LoadAsync();
        Assert.Equal("", info.Error);
        // The rows are label and value pairs. A dictionary lets each one be checked by its label.
        var rows = info.Rows.ToDictionary(r => r.Label, r => r.Value);
        Assert.Equal("No licence on this computer yet", rows["Status"]);
        Assert.Equal(LicenceInfoViewModel.NotYet, rows["Licence key"]);
        Assert.Equal("Never", rows["Last check with Prilarex Cloud"]);

        var asCashier = new LicenceInfoViewModel(app, await CashierAsync(app, owner));
        await asCashier.LoadAsync();
        // A cashier gets the error message and no rows at all.
        Assert.Equal(("Licence information is for the owner or a manager. Press Ctrl+U to sign in as one.", 0), (asCashier.Error, asCashier.Rows.Count));
    }

    [Fact]
    public async Task A_mistyped_licence_key_is_refused_before_anything_is_sent()
    {
        var (app, _) = await Shops.NewAsync();
        // The key has only two groups after its prefix, so ActivateAsync refuses it. The licence
        // check afterwards still finds no licence.
        var screen = new LicenceLinkViewModel(app) { LicenceKeyText = "PRILAREX-12345-ABCDE" };
        await screen.ActivateAsync();
        Assert.False(screen.Linked);
        Assert.Equal("This licence key is not right: a letter is missing or mistyped. A licence key looks like PRILAREX-XXXXX-XXXXX-XXXXX-XXXXX.", screen.Status);
        Assert.Null((await app.Licence.CheckAsync()).Licence);
    }

    [Fact]
    public async Task A_backup_taken_now_restores_and_names_the_bill_saved_after_it()
    {
        var (app, owner) = await Shops.NewAsync();
        var support = new SupportViewModel(app, owner);
        await support.LoadAsync();
        // BackupNowAsync takes one backup, which is the only row listed.
        await support.BackupNowAsync();
        var backup = support.BackupRows.Single().Backup;
        Assert.Equal("Backup saved and checked: " + backup.File, support.Status);
        var shell = new ShellViewModel(app);
        await shell.SignedInAsync(owner);
        // The shell shows the backup's time in the shop's time zone, as dd-MM HH:mm.
        Assert.Equal($"Backup {ShopTime.Local(backup.TakenAt, app.TimeZone):dd-MM HH:mm}", shell.BackupText);
        var bill = await SellAsync(app, owner);
        await support.CheckIntegrityAsync();
        // The integrity check counts the one bill just posted.
        Assert.StartsWith("All checks passed (1 document) in ", support.Integrity);

        // The confirmation word must be RESTORE in capitals. Lower case returns null.
        Assert.Null(await support.RestoreAsync(backup, "restore"));
        Assert.Equal("Type RESTORE in capitals to confirm.", support.Status);
        var asCashier = new SupportViewModel(app, await CashierAsync(app, owner));
        // A cashier is refused even with the right word.
        Assert.Null(await asCashier.RestoreAsync(backup, "RESTORE"));
        Assert.Equal("Only the owner can restore.", asCashier.Status);

        // The owner's restore succeeds, and its message names the bill posted after the backup.
        Assert.NotNull(await support.RestoreAsync(backup, "RESTORE"));
        Assert.StartsWith("Restored the backup of ", support.Status);
        Assert.Contains($"This bill was saved after it and may be missing: {bill.DocNo}. Enter it again from its paper copy.", support.Status);
        // The program starts again on the restored shop: the cashier added after the backup is gone,
        // and the next bill takes a new series, never the missing bill's number.
        var again = new AppServices(app.Paths);
        await again.StartAsync();
        await Assert.ThrowsAsync<PrilarexException>(() => again.Setup.SignInAsync("asha", "4827"));
        var next = await SellAsync(again, await again.Setup.SignInAsync(Shops.Owner, Shops.Secret));
        Assert.NotEqual(bill.DocNo, next.DocNo);
        // The restore message already gave the number that the next bill now takes.
        Assert.Contains($"New bills are numbered from {next.DocNo} on", support.Status);
        // The daily backup prunes the others, as the Worker calls it, but keeps the copy made before the restore.
        again.Backup.Prune(0);
        Assert.Equal("pre-restore", Assert.Single(again.Backup.List()).Reason);
    }

    [Fact]
    public async Task The_recovery_key_is_kept_only_when_typed_back_and_no_copy_leaves_without_it()
    {
        var (app, owner) = await Shops.NewAsync();
        var support = new SupportViewModel(app, owner);
        await support.LoadAsync();
        await support.BackupNowAsync();
        var drive = Path.Combine(Path.GetTempPath(), "prx-drive-" + Guid.NewGuid().ToString("N")[..10]);
        await support.ExportAsync(support.BackupRows.Single().Backup, drive);
        // No recovery key is set yet, so the export is not copied to the drive.
        Assert.StartsWith("Saved on this computer, but NOT copied to " + drive + ": copies that leave this computer must be encrypted.", support.Status);

        support.NewRecoveryKey();
        var key = support.PendingKey!.RecoveryKey;
        // A wrong typed-back key returns false and leaves the key pending.
        Assert.False(await support.ConfirmRecoveryKeyAsync("ABCD-EFGH"));
        Assert.NotNull(support.PendingKey);
        await support.CheckRecoveryKeyAsync(key);
        // Until it is confirmed, the pending key does not count as set.
        Assert.Equal("No recovery key is set.", support.Status);

        // The key is accepted when typed back in lower case.
        Assert.True(await support.ConfirmRecoveryKeyAsync(key.ToLowerInvariant()));
        // Once the key is confirmed, the last support fact reports it as set.
        Assert.Equal("Backup recovery key: set", support.SupportFacts[^1]);
        await support.CheckRecoveryKeyAsync(key);
        Assert.Equal("Correct: this key opens this shop's encrypted backups.", support.Status);
        await support.CheckRecoveryKeyAsync("ABCD-EFGH-IJKL-MNOP");
        Assert.Equal("This key does NOT match. Check the paper copy.", support.Status);
    }

    [Fact]
    public async Task The_melrotro_pages_say_an_unconnected_shop_is_not_connected()
    {
        var (app, owner) = await Shops.NewAsync();
        // The browser sign-in is not reached before the owner presses Continue.
        var connect = new MelrotroConnectViewModel(app, owner, null!);
        await connect.LoadAsync();
        // LoadAsync starts at the Number step, with no verified or shown phone.
        Assert.Equal((MelrotroStep.Number, false, ""), (connect.Step, connect.PhoneVerified, connect.PhoneShown));
        var about = new AboutWhatsAppViewModel(app, owner, null!, new MelrotroWhatsAppApi());
        await about.LoadAsync();
        Assert.Equal("Not connected to Melrotro yet.", about.State);
        // The home panel's subtitle repeats the same not-connected state.
        Assert.Equal("Melrotro on WhatsApp: Not connected to Melrotro yet.", (await HomePanel.LoadAsync(app)).Subtitle);

        var asCashier = new MelrotroConnectViewModel(app, await CashierAsync(app, owner), null!);
        // ConnectAgain by a cashier is refused with an owner-only status.
        asCashier.ConnectAgain();
        Assert.Equal("Only the shop owner can connect the shop to Melrotro. Sign in as the owner (Ctrl+U).", asCashier.Status);
    }
}
