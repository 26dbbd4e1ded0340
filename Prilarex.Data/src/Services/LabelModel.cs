/*
 * Holds what one label shows: shop, item, price text, code and its symbology's bars.
 */
namespace Prilarex.Data.Services;

public sealed record LabelModel(Guid ProductId, Guid? BatchId,
    string Shop, string Item, string PriceText, string Code, Symbology Symbology, bool[] Bars);
