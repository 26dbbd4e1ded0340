using System.Runtime.CompilerServices;
using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// The GSTR-2B file once it has been loaded. One per running app, not persisted: the file is an
/// input the portal handed over, and loading it again next launch is cheap.
/// </summary>
public static class Gstr2bSession
{
    /// <summary>
    /// Keyed weakly on the services object, so the file goes away with it and nothing outlives the
    /// app.
    /// </summary>
    private static readonly ConditionalWeakTable<AppServices, Gstr2bFile> Files = [];

    public static Gstr2bFile Get(AppServices app) => Files.TryGetValue(app, out Gstr2bFile f) ? f : null;

    /// <summary>
    /// Loading a new file replaces the old one.
    /// </summary>
    public static void Set(AppServices app, Gstr2bFile file) => Files.AddOrUpdate(app, file);

    public static void Clear(AppServices app) => Files.Remove(app);
}
