using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

public partial class SetupService
{
    /// <inheritdoc cref="SignInAsync(string,string)"/>
    /// <param name="computer">Where this sign-in is being done.</param>
    async Task<Session> SignInCoreAsync(string username, string pin, string action, string computer)
    {
        await using var db = Dbs.Create();
        // The failure kind tells a manager's approval attempt apart from an ordinary sign-in.
        var (u, inst) = await CheckSecretAsync(db, username, pin, computer,
            action == "signin.approval" ? "signin.approval.failed" : "signin.failed");
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = u.StoreId, At = Clock.UtcNow, UserId = u.Id,
            Action = action, EntityType = "User", EntityId = u.Id,
            Details = OperatorLog.Computer(computer)
        });
        await db.SaveChangesAsync();
        // The typed secret is checked against the current policy, so a secret set under older
        // rules signs in but must be changed.
        return SessionFor(u, inst, pin);
    }

    static Session SessionFor(User u, Installation inst, string secret) => new()
    {
        StoreId = u.StoreId, InstallationId = inst.Id,
        UserId = u.Id, Role = u.Role, UserName = u.Username,
        // A secret that no longer meets the policy must be changed.
        MustChangeSecret = !CredentialPolicy.Meets(u.Role, secret, u.Username)
    };

    /// <summary>Returns who proved the password, if that user has at least the given role, or
    /// nothing. The attempt is counted and recorded like any sign-in.</summary>
    public virtual async Task<Guid?> VerifyApproverAsync(string username, string pin, UserRole min)
    {
        try
        {
            // Any refusal, a lockout included, returns null; the attempt still counts toward
            // lockout.
            var s = await SignInCoreAsync(username, pin, "signin.approval", computer: "");
            return s.IsAtLeast(min) ? s.UserId : null;
        }
        catch (PrilarexException) { return null; }
    }

    /// <summary>Sign in from a named counter computer. <exception cref="PrilarexException"></exception></summary>
    public virtual async Task<Session> SignInFromAsync(string username, string pin, string computer)
    {
        return await SignInCoreAsync(username, pin, "signin", OperatorLog.Counter(computer));
    }

    /// <summary>Records that the user signed out on this computer.</summary>
    public virtual Task SignOutAsync(Session s) => SignOutFromAsync(s, OperatorLog.ThisPc);

    /// <summary>Records that the user signed out on the named counter computer.</summary>
    public virtual async Task SignOutFromAsync(Session s, string computer)
    {
        await using var db = Dbs.Create();
        db.AuditLogs.Add(new AuditLog
        {
            StoreId = s.StoreId, At = Clock.UtcNow, UserId = s.UserId,
            Action = "signout", EntityType = "User", EntityId = s.UserId,
            Details = OperatorLog.Counter(computer)
        });
        await db.SaveChangesAsync();
    }
}
