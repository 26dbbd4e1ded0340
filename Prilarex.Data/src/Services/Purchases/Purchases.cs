/*
 * Enums recording how a purchase's buyer, items and supplier were matched; in each, the zero
 * default means none was found or given.
 */
namespace Prilarex.Data.Services.Purchases;

public enum BuyerFound
{
  NotGiven = 0,
  ThisShop = 1,
  OtherGstin = 2,
  OtherName = 3,
}

public enum ItemFoundBy
{
  None = 0,
  Barcode = 1,
  SupplierCode = 2,
  Name = 3,
}

public enum SupplierFoundBy
{
  None = 0,
  Chosen = 1,
  Gstin = 2,
  Phone = 3,
  Name = 4,
}
