using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Prilarex.Data.Sync;

/// <summary>
/// Who may open the shop's data: the access rules on the data folder and its database, and whether
/// they keep it to the shop's own Windows account. Setup locks the folder; this reads it back.
/// </summary>
public static class ShopAccess
{
    /// <summary>The database file inside the data folder, as <see cref="AppPaths.Database"/> names it.</summary>
    private const string DatabaseFile = "prilarex.db";

    /// <summary>
    /// Accounts that stand for anyone who can sign in to the computer. An allow rule for one of
    /// them means the data is open to every Windows user, not locked to the shop's account.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Anyone = new Dictionary<string, string>
    {
        ["S-1-1-0"] = "Everyone",
        ["S-1-5-7"] = "Anonymous",
        ["S-1-5-4"] = "Interactive users",
        ["S-1-5-11"] = "Authenticated users",
        ["S-1-5-32-545"] = "Users",
        ["S-1-5-32-546"] = "Guests",
    };

    /// <summary>The access rules on the data folder and on its database (none when it is not there yet).</summary>
    [SupportedOSPlatform("windows")]
    public static DataAcl Read(string dataDir)
    {
        var folder = new DirectoryInfo(dataDir).GetAccessControl(AccessControlSections.Access);
        var database = new FileInfo(Path.Combine(dataDir, DatabaseFile));
        return new DataAcl(
            folder.AreAccessRulesProtected,
            Rules(folder),
            database.Exists ? Rules(database.GetAccessControl(AccessControlSections.Access)) : []);
    }

    /// <summary>
    /// Why the data is not locked to the shop's account, in words for the log; null when it is.
    /// </summary>
    public static string? Verify(DataAcl acl)
    {
        // A folder that still takes its rules from its parent lets in whoever the parent does.
        if (!acl.Protected) return "the data folder takes its access rules from the folder above it";
        foreach (var (where, rules) in new[] { ("data folder", acl.Folder), ("database", acl.Database) })
        {
            var open = rules.FirstOrDefault(r => r.Allow && Anyone.ContainsKey(r.Sid));
            if (open.Sid is not null) return $"the {where} lets in {Anyone[open.Sid]} ({open.Sid})";
        }
        return null;
    }

    /// <summary>The allow and deny rules of one folder or file, with accounts as SIDs.</summary>
    [SupportedOSPlatform("windows")]
    private static List<AclRule> Rules(FileSystemSecurity security)
        => [.. security.GetAccessRules(true, true, typeof(SecurityIdentifier))
            .OfType<FileSystemAccessRule>()
            .Select(r => new AclRule(r.IdentityReference.Value, r.AccessControlType == AccessControlType.Allow))];
}
