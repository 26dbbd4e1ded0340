using Prilarex.Data.Services.Imports;

namespace Prilarex.Presentation;

/// <summary>An old program's export reader, with the program it reads for, so a file it takes is
/// said in that program's name.</summary>
/// <param name="Software">The program the reader's exports come from.</param>
/// <param name="Reader">What reads the export into tables.</param>
public sealed record RegisteredReader(OldSoftware Software, IOldSoftwareReader Reader);
