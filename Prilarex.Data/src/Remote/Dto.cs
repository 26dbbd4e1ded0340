using System;

namespace Prilarex.Data.Remote;

/// <summary>Sign-in request payload.</summary>
public sealed record SignInDto(Guid CompanyId, string Username, string Secret);

/// <summary>Server reply to a sign-in.</summary>
public sealed record SignedInDto(
    string Token,
    Session Session,
    Store Store,
    StorePolicy Policy,
    string ServerVersion);

/// <summary>One company for the name lookup.</summary>
public sealed record CompanyDto(Guid Id, string Code, string Name, string Problem)
{
    /// <summary>
    /// Lookup lists that display items through ToString show the company name, so the Code, Problem
    /// and Id fields never appear in the list text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Whether a store exists on the synchronization server, whether its copy of the account
/// matches, and whether it is busy.
/// </summary>
public sealed record MoveCheckDto(
    bool Found,
    bool Matches,
    bool Busy,
    string? Company = null);
