namespace Prilarex.Data.Sync;

/// <summary>
/// How this shop reaches Prilarex Cloud, kept under <see cref="SyncClient.ConfigKey"/> once the shop
/// is paired or connected. The device key itself is never here: it stays in the credential store.
/// </summary>
/// <param name="BaseUrl">The cloud's web address the shop was paired with.</param>
public sealed record SyncConfig(string BaseUrl);
