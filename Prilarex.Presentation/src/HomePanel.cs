using Prilarex.Data;
using Prilarex.Data.Sync;

namespace Prilarex.Presentation;

/// <summary>
/// The home's tray — its entries, declared once, each with the role it needs.
/// </summary>
public static class HomePanel
{
    /// <summary>The screen Find a setting opens.</summary>
    public const string FindSettingScreen = "settings:search";

    /// <summary>
    /// About is open to a cashier, so every role can reach it.
    /// </summary>
    public static readonly MenuEntry About = new("About Melrotro Prilarex", "about", "F2", UserRole.Cashier);

    public static readonly MenuEntry FindSetting = new("Find a setting", FindSettingScreen, "F3", UserRole.Manager);

    public static readonly MenuEntry Restore = new("Restore backup", "restore", "F4", UserRole.Manager);

    public static readonly MenuEntry Keys = new("Show all keys", "keys", "Ctrl+F1", UserRole.Cashier);

    // Role-gated: a cashier's F3 has nowhere to land, while About stays open.
    public static readonly IReadOnlyList<MenuEntry> Entries =
    [
        About,
        FindSetting,
        Restore,
        Keys,
    ];

    /// <summary>
    /// The screen whose role gate applies: the setting search is gated as the
    /// settings screen.
    /// </summary>
    public static string RoleScreen(string screen) => screen == FindSettingScreen ? "settings" : screen;

    /// <summary>
    /// Turns each word of the label into capitalised form and joins them, so "Find a setting"
    /// becomes "PanelFindASetting". A double space in a label would leave an empty word and throw.
    /// </summary>
    public static string Id(MenuEntry e) => "Panel" + string.Concat(e.Label.Split(' ').Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    /// <summary>What the Melrotro entry shows: the link's state and the sync status's
    /// note (see <see cref="AboutWhatsAppViewModel.StateOf"/>).</summary>
    public static async Task<(string Subtitle, string Note)> LoadAsync(AppServices app)
    {
        // The link is awaited first and the status second, and both are needed before the subtitle
        // can be built.
        var link = await app.Sync.MelrotroLinkAsync();
        var status = await app.Sync.StatusAsync();
        // The note is the status's friendly text, separate from the state shown in the subtitle.
        return ("Melrotro on WhatsApp: " + AboutWhatsAppViewModel.StateOf(link, status), status.Friendly);
    }

    public const string NotShown = "Melrotro on WhatsApp: not shown now. Exit › About Melrotro Prilarex has it.";
}
