namespace Prilarex.Data.Services;

/// <summary>
/// One cash move with a counterparty in a single-entry request.
/// </summary>
public sealed record SingleEntryLine
{
    /// <summary>The counterparty's id; <c>null</c> when the party is given by <see cref="Head"/>.</summary>
    public Guid? PartyId { get; init; }

    /// <summary>Group name or party name.</summary>
    public string Head { get; init; } = "";

    /// <summary>The date of the line, if given.</summary>
    public DateOnly? Date { get; init; }

    /// <summary>Cash received from the party.</summary>
    public decimal Receipt { get; init; }

    /// <summary>Cash paid to the party.</summary>
    public decimal Payment { get; init; }

    /// <summary>Short amount of the line.</summary>
    public decimal Short { get; init; }

    /// <summary>The narrative printed against the line.</summary>
    public string Remark { get; init; } = "";
}

/// <summary>A single-entry group of lines posted against one account.</summary>
public sealed record SingleEntryRequest
{
    /// <summary>The client-generated idempotency key.</summary>
    public required string IdempotencyKey { get; init; }
    /// <summary>
    /// Defaults to "1000" when the request gives no account; every line in the request posts
    /// against this one account.
    /// </summary>
    public string Account { get; init; } = "1000";
    /// <summary>
    /// Required, so a request must set it, but the type allows an empty list.
    /// </summary>
    public required IReadOnlyList<SingleEntryLine> Lines { get; init; }
}
