using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>The settings the shell persists.</summary>
public sealed record ShellSettings(StorePolicy Policy, string BillingProfileJson, string? BackupLast, bool SyncConsent, string? RecoveryKey);
