using Microsoft.EntityFrameworkCore;
using Prilarex.Core;

namespace Prilarex.Data.Services;

/// <summary>
/// Customer/Supplier Wise Outstanding row: the outstanding composition per party or document,
/// with the amounts in and out, the nett amount and the number of entries behind it.
/// </summary>
public sealed record Dealing(Guid? DocId, string? DocNo, DateOnly? Date, DocType? Type,
    Guid? PartyId, string Party, decimal In, decimal Out, decimal Amount, int Entries);
