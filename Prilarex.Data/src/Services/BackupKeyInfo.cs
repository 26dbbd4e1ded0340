using System;
using System.Security.Cryptography;

namespace Prilarex.Data.Services;

/// <summary>
/// The shop's backup key: its public key, its private key in wrapped form, the
/// salt and iteration count used for the wrapping, and when it was made.
/// </summary>
public sealed record BackupKeyInfo(
    string KeyId, string PublicKey, string WrappedPrivate, string Salt, int Iterations, DateTime CreatedAt);
