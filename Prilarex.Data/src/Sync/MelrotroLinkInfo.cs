namespace Prilarex.Data.Sync;

/// <summary>What the online service said after linking a shop: the shop's name there, its masked phone, and whether it built a data source.</summary>
/// <param name="Phone">The plain phone number, only on the very association response, to be put in a chat reply (not echoed back by the online service later). Empty on a status reading.</param>
public sealed record MelrotroLinkInfo(string WorkspaceName, string PhoneMasked, string ConnectionId, bool DataSourceReady, string DataSourceMessage, DateTime ConnectedAt, string Phone = "");
