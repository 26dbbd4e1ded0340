using System.Text.Json.Serialization;
using Prilarex.Data.Services;

namespace Prilarex.Data;

/// Column metadata for a ReportTable. Kind tells a renderer how to style and
/// align a column without string-sniffing Cells. Cost flags the cost columns;
/// it is left out of the JSON when false.
public sealed record ReportColumn(string Name, ColKind Kind = ColKind.Text,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Cost = false);
