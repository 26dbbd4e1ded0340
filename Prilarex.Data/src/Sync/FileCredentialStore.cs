using System.Text;

namespace Prilarex.Data.Sync;

/// <summary>
/// The device key in one file of the service's own folder (<see cref="AppPaths.Token"/>). The file
/// holds the key and nothing else; no file means no key.
/// </summary>
public sealed class FileCredentialStore(string path) : ICredentialStore
{
    private readonly string _path = path;

    /// <summary>The stored device key, or null when there is none.</summary>
    public string? Read()
    {
        if (!File.Exists(_path)) return null;
        // Surrounding whitespace is a line end an editor may have added, never part of the key; an
        // empty file counts as no key.
        var token = File.ReadAllText(_path, Encoding.UTF8).Trim();
        return token.Length > 0 ? token : null;
    }

    /// <summary>Keeps a new device key, or forgets the key when given null.</summary>
    public void Write(string? token)
    {
        if (token is null)
        {
            if (File.Exists(_path)) File.Delete(_path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Written beside the file and moved over it, so a power cut never leaves half a key: the
        // old key or the new one is there, whole.
        var side = _path + ".tmp";
        File.WriteAllText(side, token, new UTF8Encoding(false));
        // Off Windows the folder's access rules are not set by Setup, so the file itself is made
        // readable by its owner only.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(side, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(side, _path, true);
    }

    /// <summary>
    /// Takes the key out of an older location into this store. Returns what was done, in words for
    /// the log ("moved" when the key found there is now the one in use, because it sat where others
    /// could read it), or null when there was nothing at <paramref name="legacyPath"/>.
    /// </summary>
    public string? MigrateLegacy(string legacyPath)
    {
        // The same file under two names is no older copy.
        if (!File.Exists(legacyPath)
            || string.Equals(Path.GetFullPath(legacyPath), Path.GetFullPath(_path), StringComparison.OrdinalIgnoreCase))
            return null;
        var old = File.ReadAllText(legacyPath, Encoding.UTF8).Trim();
        var current = Read();
        string done;
        if (old.Length == 0)
            done = $"an empty old key file was removed from {legacyPath}";
        else if (current is null)
        {
            Write(old);
            done = $"the device key was moved from {legacyPath} to the service's folder";
        }
        else if (current == old)
            done = $"the old copy of the device key in use was removed from {legacyPath}; the key was moved before";
        else
            done = $"an outdated device key was removed from {legacyPath}; the key in use stays";
        // Deleted only after the key stands in its new place, so a failed write keeps the old copy.
        File.Delete(legacyPath);
        return done;
    }
}
