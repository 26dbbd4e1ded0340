using Prilarex.Data.Services;

namespace Prilarex.Presentation;

/// <summary>
/// One cell of the printed statement: its text, its amount and its credit column. Bold marks a title or a closing
/// amount. Row carries the posting the cell stands for; a cell over no posting has none.
/// </summary>
/// <param name="Text">The cell's text.</param>
/// <param name="Amount">The amount as the line shows it; blank where there is none.</param>
/// <param name="Credit">The credit column's text; blank where there is none.</param>
/// <param name="Bold">Whether it is a title or a closing amount.</param>
/// <param name="Row">The posting it stands for, or null.</param>
public sealed record StatementCell(string Text, string Amount, string Credit, bool Bold, StatementRow? Row);
