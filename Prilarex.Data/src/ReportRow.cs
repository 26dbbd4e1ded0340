using System.Text.Json.Serialization;

namespace Prilarex.Data;

/// One grid row. The drill ids are plumbing for the click and stay out of Cells,
/// which every renderer prints verbatim. Next is an additional drill target for the
/// row. Note is plumbing after the same rule: a reason that explains the row but is
/// not one of its columns.
public sealed record ReportRow(
    object?[] Cells,
    Guid? DrillDocId = null,
    Guid? DrillProductId = null,
    Guid? DrillPartyId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] DrillTo? Next = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] string? Note = null);
