namespace Prilarex.Core;

/// <summary>
/// A shop's checkout code: the shop code plus six base32 characters taken from the shop's own id.
/// </summary>
public static class ShopLink
{
    private const string Base32 = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>"COLX-4F2K7Q" — or a bare suffix when the shop has no code yet.</summary>
    public static string Code(string shopCode, Guid storeId)
    {
        // Guid.ToByteArray puts the last bytes last, so the suffix comes from the final five
        // bytes.
        byte[] bytes = storeId.ToByteArray();
        ulong acc = 0;
        // Five bytes give 40 bits, exactly six 5-bit characters plus ten bits that are never used.
        for (int i = 0; i < 5; i++) acc = (acc << 8) | bytes[^(i + 1)];
        var chars = new char[6];
        for (int i = 0; i < 6; i++)
        {
            // Least significant bits first. The alphabet has 32 characters, leaving out I, L, O
            // and U.
            chars[i] = Base32[(int)(acc & 0x1F)];
            acc >>= 5;
        }
        // Only letters and digits of the shop code are kept, at most six; a code with none gives a
        // bare suffix.
        string head = new(shopCode.Where(char.IsLetterOrDigit).Take(6).ToArray());
        return (head == "" ? "" : head.ToUpperInvariant() + "-") + new string(chars);
    }
}
