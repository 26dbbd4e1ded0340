using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Prilarex.Data.Sync;

/// <summary>
/// The sync service's own locks on Windows. Other systems have no access rules of this kind; the
/// callers ask for these only on Windows.
/// </summary>
public static class Hardening
{
    /// <summary>
    /// The access rules each new control pipe is made with: the system and administrators in full,
    /// and to read and write, exactly the accounts the shop's data folder lets in, so whoever may
    /// open the shop may ask its service and nobody else. A new object each time, because a pipe
    /// security object is not safe to share between pipe instances.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static Func<PipeSecurity?> PipeAclFor(AppPaths paths) => () =>
    {
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (var admin in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(admin, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // The service itself creates every further pipe instance, so it keeps full control even
        // when it runs under its own account rather than LocalSystem.
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
        DataAcl data;
        // An unreadable data folder leaves the pipe to the system, administrators and the service.
        try { data = ShopAccess.Read(paths.DataDir); }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or InvalidOperationException) { return security; }
        foreach (var rule in data.Folder.DistinctBy(r => (r.Sid, r.Allow)))
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(rule.Sid), PipeAccessRights.ReadWrite,
                rule.Allow ? AccessControlType.Allow : AccessControlType.Deny));
        return security;
    };
}
