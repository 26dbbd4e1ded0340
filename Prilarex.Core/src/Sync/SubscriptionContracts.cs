/*
 * Declares immutable record contracts for connecting this computer to a workspace and for
 * requesting and returning a licence; optional trailing members default to null so callers may
 * omit them.
 */
using System;
using System.Collections.Generic;

namespace Prilarex.Core.Sync;

/// <summary>
/// Every member is required when constructing except Licence and Notice, which default to null.
/// </summary>
public sealed record MelrotroConnectResponse(
    string Needs,
    IReadOnlyList<MelrotroWorkspaceChoice> Workspaces,
    string OtherComputer,
    string Token,
    Guid? CloudStoreId,
    string WorkspaceName,
    string ConnectionId,
    bool DataSourceReady,
    string DataSourceMessage,
    string PhoneMasked,
    string? Licence = null,
    string? Notice = null);

public sealed record MelrotroWorkspaceChoice(string Id, string Name)
{
    /// <summary>
    /// Overrides the record's generated member dump so anything displaying a choice shows only its
    /// Name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record LicenceRequest(string MachineId);

/// <summary>
/// DistributorName, DistributorHelp and Key default to null, so a response needs only Licence and
/// ValidUntil.
/// </summary>
public sealed record LicenceResponse(
    string Licence,
    DateTime ValidUntil,
    string? DistributorName = null,
    string? DistributorHelp = null,
    LicenceKeyInfo? Key = null);

/// <summary>What is shown about the licence key a shop holds.</summary>
public sealed record LicenceKeyInfo(
    string KeyHint,
    string Status,
    DateTime? ValidUntil,
    string StoreCode,
    string ShopName,
    string MachineHint,
    string LastMove,
    DateTime? LastMoveAt,
    int SelfMoves,
    int SelfMovesPerYear)
{
    /// <summary>No key is held.</summary>
    public const string NoKey = "none";
    public const string SamePcMove = "same-pc";
    public const string ComputerMove = "move";
}
