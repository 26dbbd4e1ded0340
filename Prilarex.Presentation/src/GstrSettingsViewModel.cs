/*
 * Loads the shop's GSTR settings from the GST service into bindable properties and writes the
 * editable ones back. LoadAsync fills the filing choice, the CA details, the rate text and a
 * one-line registration summary. SaveAsync checks the owner role and parses the rate first, then
 * saves and reloads so the screen shows what was stored. Service errors become the Status text,
 * and Field names the box at fault. GstBulkPick wraps one bulk GST line with a pick flag for a
 * list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prilarex.Core;
using Prilarex.Data;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// GSTR Settings: how this shop's GSTR-3B is filed (monthly or quarterly), the CA who
/// prepared it and the composition rate. The owner changes them.
/// </summary>
public sealed partial class GstrSettingsViewModel : ObservableObject
{
    private readonly AppServices app;
    private readonly Session session;

    public const string OwnerOnly =
        "Only the owner changes GSTR Settings. Sign in as the owner (Ctrl+U) to change them.";

    [ObservableProperty] private string registration = "";
    [ObservableProperty] private string words = "";

    [ObservableProperty] private bool quarterly;

    [ObservableProperty] private bool isComposition;
    [ObservableProperty] private bool isRegistered;
    [ObservableProperty] private string caName = "";
    [ObservableProperty] private string caFirm = "";
    [ObservableProperty] private string caPhone = "";
    [ObservableProperty] private string caEmail = "";
    [ObservableProperty] private string compositionRate = "1";
    [ObservableProperty] private string status = "";
    [ObservableProperty] private string? field;

    public GstrSettingsViewModel(AppServices app, Session session)
    {
        this.app = app;
        this.session = session;
    }

    /// <summary>
    /// Read fresh from the session each time, and SaveAsync checks it again, so nothing relies on a
    /// disabled button alone.
    /// </summary>
    public bool CanSave => session.IsAtLeast(UserRole.Owner);

    public async Task LoadAsync()
    {
        // Only PrilarexException is caught; on it the boxes keep their earlier values and Status
        // shows the message.
        try
        {
            var view = await GstRegisters.Service(app).GstrSettingsAsync(session);
            var settings = view.Settings;

            Quarterly = settings.Filing == GstFiling.Quarterly;
            CaName = settings.CaName;
            CaFirm = settings.CaFirm;
            CaPhone = settings.CaPhone;
            CaEmail = settings.CaEmail;
            // The "0.##" format drops trailing zeros, so 1.50 shows as "1.5" and 1 as "1". The
            // invariant culture keeps a dot that SaveAsync's invariant parse reads back.
            CompositionRate = settings.CompositionRate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

            IsComposition = view.Regime == TaxRegime.Composition;
            IsRegistered = view.Regime != TaxRegime.Unregistered;
            // For example, a composition shop with no GSTIN and a blank state shows "Composition,
            // GSTIN (none)".
            Registration = view.Regime == TaxRegime.Unregistered
                ? "Unregistered: no GSTIN"
                : $"{view.Regime}, GSTIN {(view.Gstin == "" ? "(none)" : view.Gstin)}"
                  + (view.State == "" ? "" : ", " + view.State);
            Words = view.Words;

            Status = CanSave
                ? "Change what is needed; Ctrl+W saves. The registration is changed in Masters › Shop details & GST."
                : OwnerOnly;
        }
        catch (PrilarexException error) { Status = error.Message; }
    }

    /// <summary>
    /// Saves the filing choice, the CA's details and the composition rate, then reloads them.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        // Cleared first so a box flagged by an earlier failed save is no longer highlighted.
        Field = null;
        if (!CanSave)
        {
            Status = OwnerOnly;
            return false;
        }

        // Spaces and one trailing percent sign are stripped, so " 1.5 % " parses as 1.5.
        if (!decimal.TryParse(CompositionRate.Trim().TrimEnd('%').Trim(),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture,
                out var rate))
        {
            Status = "Type the composition GST % as a number: 1 for a shop that trades or makes goods.";
            Field = nameof(CompositionRate);
            return false;
        }

        try
        {
            await GstRegisters.Service(app).SaveGstrSettingsAsync(session, new GstrSettings
            {
                Filing = Quarterly ? GstFiling.Quarterly : GstFiling.Monthly,
                CaName = CaName,
                CaFirm = CaFirm,
                CaPhone = CaPhone,
                CaEmail = CaEmail,
                CompositionRate = rate,
            });
            // The reload runs before the status is set, because LoadAsync overwrites Status; it
            // also refreshes Words, which the saved message then shows.
            await LoadAsync();
            Status = "Saved. " + Words;
            return true;
        }
        catch (PrilarexException error)
        {
            Status = error.Message;
            Field = error.Field;
            return false;
        }
    }

    public static readonly KeyHint[] Hints =
    [
        new KeyHint("Enter", "Next box"),
        new KeyHint("Ctrl+W", "Save"),
        new KeyHint("Esc", "Back"),
    ];
}

/// <summary>One line that can be picked on a bulk GST screen.</summary>
public sealed partial class GstBulkPick : ObservableObject
{
    public GstBulkPick(GstBulkLine line)
    {
        Line = line;
        // A line starts picked only when it has no Skip reason. Assigning the field skips change
        // notification during construction.
        pick = line.Skip == null;
    }

    public GstBulkLine Line { get; }

    /// <summary>
    /// Tick is raised with Pick, so its Yes or No text follows each change.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Tick))]
    private bool pick;

    /// <summary>Yes or No for a line that can be picked; blank for a skipped one.</summary>
    public string Tick => Line.Skip == null ? (Pick ? "Yes" : "No") : "";
}
