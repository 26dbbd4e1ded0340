/*
 * Builds the support and backup screen in one of three layouts chosen by two flags. The support
 * and online-connection section appears only when neither flag is set. The backup and recovery-key
 * sections always appear. The restore controls appear unless only backupOnly is set. A single view
 * model drives every control, through property-name bindings and through a Render step that copies
 * its text into two blocks on every change. Data loads when the screen is Loaded. After a restore
 * or a move to a server, the whole application shuts down.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Prilarex.Data;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

public sealed class SupportScreen : Screen
{
    /// <summary>
    /// Columns bind to nested paths on each row, such as Backup.Reason, and the Checked column is
    /// passed through Ui.ShowAs with Ui.YesNo. The method is public and static, so the same table
    /// can be built from any row collection.
    /// </summary>
    public static DataGrid BackupList(System.Collections.IEnumerable rows)
    {
        return Ui.ShowAs(
            Ui.Grid(
                rows,
                ("Taken", "Taken", 160.0, null),
                ("Reason", "Backup.Reason", 100.0, null),
                ("File", "Backup.File", 0.0, null),
                ("Checked", "Backup.Verified", 70.0, null)
            ),
            "Checked",
            Ui.YesNo
        );
    }

    /// <summary>
    /// The session may be null and is passed to the view model unchanged. When both flags are true,
    /// the header reads BACKUP, the support section is hidden and the restore controls are still
    /// shown.
    /// </summary>
    public SupportScreen(AppServices app, Session? s, bool backupOnly = false, bool restore = false)
    {
        var vm = new SupportViewModel(app, s);
        DataContext = vm;
        Table = ScreenKeys.Support;
        var info = new TextBlock
        {
            FontFamily = Ui.Mono,
            FontSize = 12,
            Margin = new Thickness(6),
            TextWrapping = TextWrapping.Wrap,
        };
        var facts = new TextBlock
        {
            FontFamily = Ui.Mono,
            FontSize = 12,
            Margin = new Thickness(6),
            TextWrapping = TextWrapping.Wrap,
        };
        // The automation id lets UI automation clients find the support facts block.
        AutomationProperties.SetAutomationId(facts, "SupportFacts");
        // Render copies SyncDetails and the SupportFacts lines (joined with newlines) into plain
        // text blocks instead of binding them. It reruns on any property change, whichever
        // property changed. It also updates these blocks in the layouts that never show them.
        void Render() { info.Text = vm.SyncDetails; facts.Text = string.Join("\n", vm.SupportFacts); }; vm.PropertyChanged += (_, _) => Render();
        var backups = BackupList(vm.BackupRows);
        backups.MaxHeight = 220;
        // This box holds the confirmation word for a restore. It is created here but placed only
        // in the restore row, and its text is passed straight to RestoreAsync.
        var confirm = new TextBox { Width = 120, Margin = new Thickness(2) };
        var p = new StackPanel { Margin = new Thickness(10) };
        // The names c and p refer to the same panel, and every section is appended to it in order.
        var c = p;
        c.Children.Add(
            Ui.Text(
                backupOnly ? "BACKUP" : restore ? "RESTORE BACKUP" : "SUPPORT & ONLINE CONNECTION",
                18,
                true,
                Ui.Header
            )
        );
        if (!backupOnly && !restore)
        {
            c.Children.Add(Ui.Text(vm.Copyright, 12, false, Ui.Muted));
            c.Children.Add(Ui.Text("For Melrotro support", 14, true));
            c.Children.Add(facts);
            // Clipboard.SetText throws an ExternalException when another process holds the
            // clipboard. That case is caught and reported in the status line instead of escaping
            // the click handler.
            c.Children.Add(Ui.Left(Ui.Btn("Copy for support", () =>
            {
                try
                {
                    Clipboard.SetText(vm.SupportLine);
                    vm.Status = "Copied. Paste it (Ctrl+V) in your message to Melrotro support.";
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    vm.Status = "Could not copy: another program is using Windows' clipboard. Try again.";
                }
            })));
            c.Children.Add(Ui.Text("Online copy for Melrotro (optional — billing never needs it)", 14, true));
            // Run hands the passphrase box's current text to an action and clears the box only
            // after the awaited action returns. The passphrase therefore does not stay on screen
            // after a pairing or key change.
            var ownerSecret = new PasswordBox { Width = 200, Margin = new Thickness(2) };
            async Task Run(Func<string, Task> f)
            {
                await f(ownerSecret.Password);
                ownerSecret.Clear();
            }
            // Apart from the passphrase, these fields bind by name to the view model's Endpoint,
            // PairingCode and Consent properties.
            c.Children.Add(
                Ui.Form(
                    ("Online address", Ui.Box("Endpoint", 360)),
                    ("Pairing code", Ui.Box("PairingCode", 140)),
                    (
                        "Owner consent",
                        Ui.Check(
                            "Copy sales, purchases, stock, dues, item list and customers' phone numbers (in full) to Melrotro. Sent encrypted.",
                            "Consent"
                        )
                    ),
                    (
                        "Owner passphrase (checked again by the Melrotro Prilarex Sync service)",
                        ownerSecret
                    )
                )
            );
            // Only Connect and Change device key go through Run, so only they receive and clear
            // the passphrase. Update now and Retry rejected do not read it.
            c.Children.Add(
                new WrapPanel
                {
                    Children =
                    {
                        Ui.Btn("Connect", async () => await Run(vm.PairAsync), true),
                        Ui.Btn("Update now", async () => await vm.SyncNowAsync()),
                        Ui.Btn("Change device key", async () => await Run(vm.RotateAsync)),
                        Ui.Btn("Retry rejected", async () => await vm.RetryQuarantinedAsync()),
                    },
                }
            );
            c.Children.Add(Ui.Bound("ServiceState", 12));
            var installState = Ui.Bound("InstallState", 12, true);
            // InstallState is drawn in the error colour and wraps, so long installation messages
            // stay readable.
            installState.Foreground = Ui.ErrorBrush;
            installState.TextWrapping = TextWrapping.Wrap;
            c.Children.Add(installState);
            c.Children.Add(info);
            // The grid lists quarantined events by sequence number, event type and last error.
            // These are the entries that Retry rejected acts on.
            c.Children.Add(
                Ui.Grid(vm.Quarantined, ("#", "Seq", 60.0, null), ("Type", "EventType", 140.0, null), ("Reason", "LastError", 0.0, null))
            );
            c.Children.Add(
                new WrapPanel
                {
                    Children =
                    {
                        Ui.Btn(
                            "Check data (integrity)",
                            async () => await vm.CheckIntegrityAsync()
                        ),
                        Ui.Bound("Integrity", 12, true),
                        Ui.Btn(
                            "Open logs folder",
                            () => Process.Start(
                                new ProcessStartInfo(app.Paths.Logs) { UseShellExecute = true }
                            )
                        ),
                    },
                }
            );
            // OffersMoveToServer is read once, while the screen is built, so a later change does
            // not add or remove this button.
            if (vm.OffersMoveToServer)
            {
                c.Children.Add(
                    Ui.Left(
                        Ui.Btn(
                            "Move this shop to the shop's Melrotro Prilarex server (more counters)…",
                            () =>
                            {
                                // Setting Owner makes the pairing dialog modal over this window.
                                // ShowDialog returns a nullable bool, so cancelling or closing it
                                // (false or null) ends the action with nothing changed.
                                var pair = new PairWindow(app, true)
                                {
                                    Owner = Window.GetWindow(this),
                                };
                                if (pair.ShowDialog() != true)
                                {
                                    return;
                                }
                                MessageBox.Show(
                                    pair.Result
                                        + "\n\nMelrotro Prilarex will close. Start it again and sign in: bills now go to the server.",
                                    "Shop moved"
                                );
                                // After a successful move the application exits, as the message
                                // tells the user to start it again and sign in.
                                System.Windows.Application.Current.Shutdown();
                            }
                        )
                    )
                );
            }
        }

        c.Children.Add(
            Ui.Text(
                "Backups (checked automatically; daily backup runs in the background)",
                14,
                true
            )
        );
        c.Children.Add(
            new WrapPanel
            {
                Children =
                {
                    Ui.Btn("Backup now", async () => await vm.BackupNowAsync(), true),
                    Ui.Btn(
                        "Open backup folder",
                        () => Process.Start(
                            new ProcessStartInfo(app.Paths.Backups) { UseShellExecute = true }
                        )
                    ),
                    Ui.Btn(
                        "Copy selected backup to pen drive / folder (encrypted)…",
                        async () =>
                        {
                            // Export needs a selected row, and without one it only sets the status
                            // text.
                            if (backups.SelectedItem is not BackupRow br)
                            {
                                vm.Status = "Select a backup.";
                                return;
                            }
                            // The dialog starts at the root of the first ready removable drive, or
                            // at the Desktop when no such drive is found. For example, a ready pen
                            // drive at E: gives E:\.
                            var rm =
                                System
                                    .IO.DriveInfo.GetDrives()
                                    .FirstOrDefault(x =>
                                        x.DriveType == System.IO.DriveType.Removable && x.IsReady
                                    )
                                    ?.RootDirectory.FullName
                                ?? Environment.GetFolderPath(
                                    Environment.SpecialFolder.DesktopDirectory
                                );
                            var v = new Microsoft.Win32.OpenFolderDialog
                            {
                                Title = "Where to save the encrypted copy (choose the pen drive)",
                                InitialDirectory = System.IO.Directory.Exists(rm) ? rm : "C:\\",
                            };
                            // ExportAsync runs only when the user confirms a folder, and it
                            // receives the selected backup and that folder.
                            if (v.ShowDialog() == true)
                            {
                                await vm.ExportAsync(br.Backup, v.FolderName);
                            }
                        }
                    ),
                },
            }
        );
        c.Children.Add(backups);
        var onlineLine = Ui.Bound("OnlineBackupLine", 12);
        onlineLine.TextWrapping = TextWrapping.Wrap;
        c.Children.Add(onlineLine);
        // The owner must type the key back before it is saved.
        c.Children.Add(
            Ui.Text(
                "Backup recovery key (owner) — needed to open any backup copy that leaves this computer",
                14,
                true
            )
        );
        c.Children.Add(Ui.Bound("RecoveryKeyState", 12));
        // The pending key is shown large, bold and monospaced so it can be copied onto paper
        // character for character.
        var keyShown = new TextBlock
        {
            FontFamily = Ui.Mono,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(6),
        };
        var typedBack = new TextBox { Width = 330, Margin = new Thickness(2), FontFamily = Ui.Mono };
        var checkKey = new TextBox { Width = 330, Margin = new Thickness(2), FontFamily = Ui.Mono };
        c.Children.Add(
            new WrapPanel
            {
                Children =
                {
                    Ui.Btn(
                        "Make a new recovery key",
                        () =>
                        {
                            // A new pending key replaces the displayed text. If PendingKey is
                            // null, the display is blanked.
                            vm.NewRecoveryKey();
                            keyShown.Text = vm.PendingKey?.RecoveryKey ?? "";
                        }
                    ),
                    keyShown,
                },
            }
        );
        c.Children.Add(
            new WrapPanel
            {
                Children =
                {
                    Ui.Text("Type the key back from your paper"),
                    typedBack,
                    Ui.Btn(
                        "Confirm and save",
                        async () =>
                        {
                            // The displayed key and the typed text are cleared only when
                            // confirmation succeeds. On failure both stay, so the owner can
                            // correct the typing.
                            if (await vm.ConfirmRecoveryKeyAsync(typedBack.Text))
                            {
                                keyShown.Text = "";
                                typedBack.Clear();
                            }
                        }
                    ),
                },
            }
        );
        c.Children.Add(
            new WrapPanel
            {
                Children =
                {
                    Ui.Text("Check a paper copy"),
                    checkKey,
                    Ui.Btn(
                        "Check",
                        async () =>
                        {
                            // The check box is cleared after every check, whatever the outcome.
                            await vm.CheckRecoveryKeyAsync(checkKey.Text);
                            checkKey.Clear();
                        }
                    ),
                },
            }
        );
        // When restore is true this section appears even with backupOnly set. With backupOnly
        // alone, it is left out.
        if (restore || !backupOnly)
        {
            var restoreNote = Ui.Bound("RestoreNote", 12);
            restoreNote.Foreground = Ui.ErrorBrush;
            restoreNote.TextWrapping = TextWrapping.Wrap;
            c.Children.Add(restoreNote);
            c.Children.Add(
                new WrapPanel
                {
                    Children =
                    {
                        Ui.Text("Type RESTORE"),
                        confirm,
                        Ui.Btn(
                            "Restore selected backup",
                            async () =>
                            {
                                if (backups.SelectedItem is not BackupRow br)
                                {
                                    vm.Status = "Select a backup.";
                                    return;
                                }
                                // RestoreAsync gets the selected backup and the typed confirmation
                                // word. Only a non-null result counts as a completed restore, and
                                // it shows the status and shuts the application down.
                                var res = await vm.RestoreAsync(br.Backup, confirm.Text);
                                if (res is not null)
                                {
                                    MessageBox.Show(
                                        vm.Status
                                            + "\n\nMelrotro Prilarex will now close. Start it again from the Melrotro Prilarex icon.",
                                        "Restore complete"
                                    );
                                    System.Windows.Application.Current.Shutdown();
                                }
                            }
                        ),
                        Ui.Btn(
                            "Open backup file…",
                            async () =>
                            {
                                // The filter accepts any .setubak file but only .db files whose
                                // names start with "prilarex-".
                                var dlg = new Microsoft.Win32.OpenFileDialog
                                {
                                    Filter = "Melrotro Prilarex backup (*.setubak;*.db)|*.setubak;prilarex-*.db",
                                };
                                if (dlg.ShowDialog() != true)
                                {
                                    return;
                                }
                                // A .setubak file (matched case-insensitively) goes to
                                // ImportEncryptedAsync with a recovery key from the prompt. If the
                                // prompt returns null, nothing is imported, and in both cases the
                                // method stops here.
                                if (dlg.FileName.EndsWith(
                                        ".setubak",
                                        StringComparison.OrdinalIgnoreCase
                                    ))
                                {
                                    var key = RecoveryKeyPrompt.Ask(Window.GetWindow(this));
                                    if (key is not null)
                                    {
                                        await vm.ImportEncryptedAsync(dlg.FileName, key);
                                    }
                                    return;
                                }
                                // A plain .db file is copied into the backup folder under its own
                                // name, with its .json companion file if one exists. A file
                                // already present there is never overwritten. For example,
                                // prilarex-a.db arrives as BackupDir\prilarex-a.db plus
                                // prilarex-a.db.json. The list then reloads.
                                var dest = Path.Combine(
                                    app.Backup.BackupDir,
                                    Path.GetFileName(dlg.FileName)
                                );
                                if (!File.Exists(dest))
                                {
                                    File.Copy(dlg.FileName, dest);
                                    if (File.Exists(dlg.FileName + ".json"))
                                    {
                                        File.Copy(dlg.FileName + ".json", dest + ".json");
                                    }
                                }
                                await vm.LoadAsync();
                            }
                        ),
                    },
                }
            );
        }

        c.Children.Add(Ui.StatusLine(vm, "Status"));
        Content = new ScrollViewer { Content = c };
        // Render is called explicitly after loading, so the text blocks are filled even when
        // loading raises no property change.
        Loaded += async (_, _) =>
        {
            await vm.LoadAsync();
            Render();
        };
    }
}
