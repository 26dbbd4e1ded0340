using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Core;
using Prilarex.Data.Services;
using static Prilarex.Data.Services.BillLayout;

namespace Prilarex.Data;

/// <summary>Key-value settings stored in the Settings table.</summary>
public static class SettingsStore
{
    public const string PolicyKey = "policy";
    public const int PolicyVersion = 2;

    /// <summary>Loads the shop's policy from the Settings table, or hands back a pristine one.</summary>
    public static async Task<StorePolicy> LoadPolicyAsync(PrilarexDb db)
    {
        var raw = await db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == PolicyKey);
        // A missing row or a JSON null gives a new-shop policy, which is already at the current
        // version and skips the upgrade steps.
        var policy = raw is null ? NewShop() : (JsonSerializer.Deserialize<StorePolicy>(raw.Value, Json.Options) ?? NewShop());
        // Bring policies saved by older versions up to the current version.
        if (policy.PolicyVersion < 1)
            policy.AllowNegativeStock = true;

        // Older policies lack these fields, so they are reset to fixed values before the version
        // is stamped; the upgrade steps only run once a policy has been saved.
        if (policy.PolicyVersion < 2)
        {
            policy.BillTerms1 = policy.BillTerms2 = policy.BillTerms3 = policy.BillTerms4 = "";
            policy.CashierBalances = CashierBalanceView.HideAll;
            policy.PrintFormat = AsBefore(policy.PrintFormat);
            policy.PurchaseTwoDiscounts = false;
            policy.Language = "en";
        }
        // The version is stamped in memory only; the database keeps the old version until
        // SavePolicyAsync runs.
        policy.PolicyVersion = PolicyVersion;
        return policy;
    }

    public static StorePolicy NewShop() => new() { PolicyVersion = PolicyVersion };

    public static async Task SavePolicyAsync(PrilarexDb db, StorePolicy p)
    {
        p.PolicyVersion = PolicyVersion;
        var json = JsonSerializer.Serialize(p, Json.Options);
        // FindAsync tracks the row, so changing Value is enough for SaveChangesAsync to issue an
        // update.
        var existing = await db.Settings.FindAsync(PolicyKey);
        if (existing is null) db.Settings.Add(new Setting { Key = PolicyKey, Value = json });
        else existing.Value = json;
        await db.SaveChangesAsync();
    }

    public static async Task<string?> GetAsync(PrilarexDb db, string key)
        => (await db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == key))?.Value;

    public static async Task SetAsync(PrilarexDb db, string key, string? value)
    {
        var existing = await db.Settings.FindAsync(key);
        if (existing is null) db.Settings.Add(new Setting { Key = key, Value = value });
        else existing.Value = value;
        await db.SaveChangesAsync();
    }
}
