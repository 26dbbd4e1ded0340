using Prilarex.Core;
using Prilarex.Core.Sync;

namespace Prilarex.Data.Sync;

/// <summary>
/// The shop program's credential store: the device key is kept by the sync service, so there is
/// nothing to read here and nothing may be written.
/// </summary>
public sealed class NoCredentials : ICredentialStore
{
    /// <summary>
    /// Always empty, so anything reading through this store finds no device key.
    /// </summary>
    public string? Read() => null;

    public void Write(string token)
        => throw new PrilarexException("The device key is kept by the Melrotro Prilarex Sync service.");

    /// <summary>
    /// One shared instance is enough because the type holds no state.
    /// </summary>
    public static readonly NoCredentials Instance = new();
}
