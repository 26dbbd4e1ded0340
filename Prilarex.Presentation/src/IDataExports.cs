using Prilarex.Data;

namespace Prilarex.Presentation;

/// <summary>The exports the Data Import / Export screen offers, by the ids the guide lists.</summary>
public interface IDataExports
{
    /// <summary>Whether this shop can make the export with that id.</summary>
    bool Has(string id);

    /// <summary>Makes the export into <paramref name="folder"/>; an export without a period
    /// gets today as both dates.</summary>
    Task<ExportRun> ExportAsync(Session session, string id, DateOnly from, DateOnly to, string folder);
}
