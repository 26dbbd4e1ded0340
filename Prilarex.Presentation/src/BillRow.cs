using System;
using System.Linq;
using Prilarex.Data;

namespace Prilarex.Presentation
{
	// Row view-model: document + display status
	public sealed record BillRow(Document Doc, string Status, int AllPrints = 0)
	{
		/// <summary> Revisions beyond the original — "modified" in the report and the register. </summary>
		public int Changes => Doc.Revision;

		/// <summary> Status of a bill line in one look: X = never printed, M = modified since printing. </summary>
		public string Flag => Doc.Type == DocType.Sale
			? string.Join(" ", new[]
			{
				Doc.PrintCount == 0 ? "X" : "",
				Doc.Revision > 0 && AllPrints > Doc.PrintCount ? "M" : "",
			}.Where(f => f != ""))
			: "";

		/// <summary>
		/// Pass-through properties let grids bind and sort on plain columns.
		/// </summary>
		public Guid Id => Doc.Id;
		public DateOnly BusinessDate => Doc.BusinessDate;
		public DateTime PostedAt => Doc.PostedAt;
		public string DocNo => Doc.DocNo;
		public DocType Type => Doc.Type;
		public string PartyName => Doc.PartyName;
		public string RefNo => Doc.RefNo;
		public decimal Total => Doc.Total;
		public int PrintCount => Doc.PrintCount;

		public override string ToString() => DocNo;
	}
}
