namespace Prilarex.Data.Services;

/// <param name="BatchId">Null for the item itself; otherwise the batch to label.</param>
public sealed record LabelRequest(Guid ProductId, int Count, Guid? BatchId = null);
