namespace Prilarex.Data.Services;

/// <summary>
/// Sizes and the gap are in millimetres, taken as the policy gives them.
/// </summary>
public sealed record LabelLayout(double WidthMm, double HeightMm, int Columns, double GapMm, string Price, bool ShowShop)
{
    public static LabelLayout From(StorePolicy p) =>
        new(p.LabelWidthMm, p.LabelHeightMm, Math.Max(1, p.LabelColumns), p.LabelGapMm,
            p.LabelPrice, p.LabelShowShop);          // columns less than 1 is not a layout — one is
}
