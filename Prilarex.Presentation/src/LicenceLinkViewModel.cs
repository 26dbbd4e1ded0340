using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Data;
using Prilarex.Data.Sync;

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

    /// <summary>
    /// Sends the typed key to Prilarex Cloud through this computer's sync control, which keeps
    /// the licence it answers with. <see cref="Linked"/> only once the licence is on file; on a
    /// refusal the screen stays open with the reason, so the key can be typed again.
    /// </summary>
    public async Task ActivateAsync()
    {
        // A second press while the first is on its way sends nothing more.
        if (Busy) return;
        Busy = true;
        Status = "";
        try
        {
            // No phone number is asked on this screen: the owner's number was given at setup.
            await _app.Sync.ActivateLicenceAsync(OnlineDefaults.CloudUrl, LicenceKeyText.Trim(), "");
            Linked = true;
            Status = Done;
        }
        catch (PrilarexException e)
        {
            Status = e.Message;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Status = NoInternet;
        }
        finally
        {
            Busy = false;
        }
    }
}
