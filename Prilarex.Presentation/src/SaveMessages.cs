using System;
using Prilarex.Data.Remote;

namespace Prilarex.Presentation;

/// <summary>
/// What to tell the Bursar when "Save" does not confirm, and how to recognise a dead connection.
/// <para>A failed save does not always mean nothing happened: the server may save the document and only the answer
/// goes missing. A confident "Saved:" would then write the same transaction twice from the same order the moment the
/// Bursar revises a figure. So an unconfirmed save says what happened and what is actually known: that it may be saved.</para>
/// </summary>
public static class SaveMessages
{
    /// <summary>True when <paramref name="e"/> came from the server being unreachable rather than being a disk fault.</summary>
    public static bool IsServer(Exception e) => e is ServerUnavailableException;

    /// <summary>The reason the server itself gave when it refused, or <c>null</c> when the link failed and no server answer was read.</summary>
    public static string? ServerReason(Exception e) => e is ServerUnavailableException { FromServer: true } u ? u.Message : null;

    /// <summary>What to show when a save could not be confirmed written.</summary>
    public static string Unconfirmed(Exception e) => ServerReason(e) is { } reason
        ? "NOT saved: " + reason
        : IsServer(e)
            ? "NOT confirmed: the Melrotro Prilarex server cannot be reached (network cable, Wi-Fi or the server PC). Press Save again when it is back: if it was saved, Melrotro Prilarex shows that document; it is never saved twice."
            : "Could not confirm the save (disk problem). Press Save again: if it was saved, Melrotro Prilarex shows that document; it is never saved twice.";
}
