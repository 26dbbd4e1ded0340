/*
 * Immutable value-compared record holding two strings, BillNo and LatestNo.
 */
namespace Prilarex.Presentation
{
        public sealed record ChangeCreditNote(string BillNo, string LatestNo);
}
