using CommunityToolkit.Mvvm.ComponentModel;

namespace Prilarex.Presentation;

/// <summary>Entering the shop's licence key to link this computer to the licence.</summary>
public sealed partial class LicenceLinkViewModel : ObservableObject
{
    /// <summary>
    /// Kept for the activation that this screen's properties feed.
    /// </summary>
    private readonly AppServices _app;

    public const string Intro = "Type the shop's licence key from your distributor or Melrotro. On a new or restored computer, Melrotro support moves the key to it first.";
    public const string NoInternet = "No internet. Activating the licence key needs the internet. Connect to the internet and press Activate again.";
    public const string Done = "Done. This computer has the shop's licence now.";

    /// <summary>
    /// The generated observable properties raise change notices for the view; set them through
    /// those properties, not the fields, or the screen will not update.
    /// </summary>
    [ObservableProperty]
    private string _licenceKeyText;

    [ObservableProperty]
    private string _status;

    [ObservableProperty]
    private bool _busy;

    [ObservableProperty]
    private bool _linked;

    public LicenceLinkViewModel(AppServices app)
    {
        _app = app;
        // Text fields start empty rather than null, so bindings never see null.
        _licenceKeyText = "";
        _status = "";
    }
}
