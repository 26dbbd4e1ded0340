using Prilarex.Data;

namespace Prilarex.Desktop;

/// <summary>What the shop reads when its data could not be opened at start.</summary>
public static class StartupMessages
{
    /// <summary>
    /// Why the shop's data did not open: the Windows account, an update that stopped part-way
    /// (<paramref name="upgradeRolledBack"/>: its marker is still there, so the next start puts back the
    /// safety copy made before it), the program's own words, or the error itself.
    /// </summary>
    public static string OpenFailed(Exception ex, string windowsUser, bool upgradeRolledBack) => ex switch
    {
        UnauthorizedAccessException =>
            $"This Windows account ({windowsUser}) is not allowed to open the shop data on this computer.\n\n" +
            "Sign in to Windows with the shop's account, or ask support to add this account to \"Prilarex Shop Users\".",
        _ when upgradeRolledBack =>
            "Updating the shop data did not finish, so nothing was opened. Your saved bills are safe: at the next start " +
            "Melrotro Prilarex puts back the safety copy made before the update and updates again.\n\n" +
            "Start Melrotro Prilarex again; if this repeats, call support.\n\n(" + ex.Message + ")",
        PrilarexException => ex.Message + "\n\nIf this repeats, call support.",
        _ =>
            "Melrotro Prilarex could not open the shop data.\n\nStart it again; if this repeats, call support. " +
            "The details are in the log.\n\n(" + ex.Message + ")",
    };
}
