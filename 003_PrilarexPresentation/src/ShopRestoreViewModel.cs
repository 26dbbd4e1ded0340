using CommunityToolkit.Mvvm.ComponentModel;
using Prilarex.Core.Sync;
using Prilarex.Data;
using Prilarex.Data.Sync;

namespace Prilarex.Presentation;

/// <summary>
/// "Restore my shop" from Melrotro's online backup. A shop brought back here is not this
/// computer's until Melrotro gives it the shop's licence (the claim); a restore that stopped
/// before the claim is found at the next start and finished here.
/// </summary>
public sealed partial class ShopRestoreViewModel(AppServices app) : ObservableObject
{
    public const string NothingToClaim = "No shop restored from Melrotro's online backup is waiting for its licence on this computer.";
    public const string Claimed = "Done. This computer has the shop's licence now.";
    public const string ClaimedMoved = "Done. The shop's licence moved to this computer from the one the shop was on before.";

    /// <summary>The shop's licence key, when the owner has it at hand; the claim is made without it otherwise.</summary>
    [ObservableProperty] private string _licenceKeyText = "";

    /// <summary>What the last step said.</summary>
    [ObservableProperty] private string _status = "";

    [ObservableProperty] private bool _busy;

    /// <summary>True once this computer holds the restored shop's licence.</summary>
    [ObservableProperty] private bool _done;

    /// <summary>
    /// The restore from the online backup that has not yet taken the shop's licence for this
    /// computer; null when there is none. A counter holds no shop data, so never on a counter.
    /// </summary>
    public static async Task<UnclaimedRestore?> UnclaimedAsync(AppServices app)
    {
        if (app.IsRemote) return null;
        await using var db = app.Dbs.Create();
        return await OnlineRestore.UnclaimedAsync(db);
    }

    /// <summary>
    /// Takes the restored shop's licence for this computer (<see cref="ISyncControl.ClaimRestoreAsync"/>),
    /// then forgets the claim. On a refusal the claim is kept, so the next start asks again.
    /// </summary>
    public async Task ClaimAsync()
    {
        if (Busy) return;
        Busy = true;
        Status = "";
        try
        {
            if (await UnclaimedAsync(app) is not { } unclaimed)
            {
                Status = NothingToClaim;
                return;
            }
            var key = LicenceKeyText.Trim();
            var answer = await app.Sync.ClaimRestoreAsync(OnlineDefaults.CloudUrl,
                new RestoreRequest(LicenceKey: key == "" ? null : key, StoreId: unclaimed.StoreId, VersionId: unclaimed.VersionId));
            await using (var db = app.Dbs.Create())
                await OnlineRestore.ClaimedAsync(db);
            Done = true;
            Status = answer.Moved ? ClaimedMoved : Claimed;
        }
        catch (PrilarexException e)
        {
            Status = e.Message;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Status = LicenceLinkViewModel.NoInternet;
        }
        finally
        {
            Busy = false;
        }
    }
}
