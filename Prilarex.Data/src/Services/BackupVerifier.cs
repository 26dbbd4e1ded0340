using System.Security.Cryptography;

namespace Prilarex.Data.Services;

/// <summary>
/// What a typed recovery key is checked against to prove it is this shop's key.
/// </summary>
public sealed record BackupVerifier(string KeyId, string Salt, int Iterations, string Value);
