// A stand-in for Melrotro's browser sign-in, the service that opens Melrotro's sign-in page in the
// browser and hands back the owner's access token once they have signed in with their WhatsApp number.
// That service cannot be reached from these machines, so this one signs in locally: it asks nothing,
// issues a fresh access token for the number it is given, and names one workspace owned by that
// number. The Prilarex Cloud stand-in (stubs/cloud) accepts such a token on first use and binds it to
// the number. It is compiled into the Desktop (Prilarex.Desktop.csproj) in place of the real sign-in.
using System.Security.Cryptography;
using Prilarex.Core.Sync;
using Prilarex.Presentation;

namespace Prilarex.Desktop;

/// <summary>Signs the owner in to Melrotro: here a local stand-in that issues a token for the number given.</summary>
public sealed class MelrotroBrowserSignIn : IMelrotroSignIn
{
    /// <summary>Signs in with the owner's number; the result carries a new access token, the number's last ten
    /// digits, and the one workspace that number owns.</summary>
    public Task<MelrotroSignInResult> SignInAsync(string? phoneHint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The last ten digits, as Melrotro keeps a number: a country code or trunk zero is dropped.
        string digits = new((phoneHint ?? "").Where(char.IsDigit).ToArray());
        string phone = digits.Length > 10 ? digits[^10..] : digits;
        // A new token for every sign-in, as a real sign-in gives; the cloud binds it to the number.
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        // With no number there is no account, so no workspace is owned.
        IReadOnlyList<MelrotroWorkspaceChoice> owned = phone == ""
            ? []
            : [new MelrotroWorkspaceChoice("ws-" + phone, "Workspace of " + phone)];
        return Task.FromResult(new MelrotroSignInResult(token, phone, owned));
    }
}
