using System.Collections.Generic;

namespace Prilarex.Presentation;

/// <summary>A way out written in the old software's own menus and wording, because the clerk
/// sitting at the machine is the one who has to perform it.</summary>
public sealed record ExportWay(string Title, IReadOnlyList<string> Lines);
