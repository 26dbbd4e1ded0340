/*
 * Carries the inputs for activating a licence on one installation, and details of a held backup.
 */
namespace Prilarex.Core.Sync;

using System;

public sealed record LicenceActivation(
    string Key,
    Guid StoreId,
    Guid InstallationId,
    string MachineId,
    string StoreCode,
    string ShopName,
    string OwnerPhone,
    string? Proof = null,
    string? Verifier = null,
    bool StartFresh = false)
{
    /// <summary>
    /// Shows only the two IDs, leaving the key, phone, proof and verifier out of the text.
    /// </summary>
    public override string ToString() =>
        $"activate store={StoreId} installation={InstallationId}";
}

public sealed record SamePcBackup(
    string Error,
    string Code,
    string ShopName,
    DateTime BackupAt,
    DateTime KeptUntil)
{
    public const string HeldCode = "same-pc-has-backup";
}
