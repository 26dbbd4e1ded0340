namespace Prilarex.Presentation;

/// <summary>
/// The readers the import screen knows: the old programs' export readers, asked in order, and
/// the checks that tell a supplier's bill, which goes to Purchase entry instead.
/// </summary>
public sealed class OldSoftwareReaders(IReadOnlyList<RegisteredReader> readers, IReadOnlyList<Func<string, bool>> supplierBills)
{
    /// <summary>The export readers, in the order they are asked.</summary>
    public IReadOnlyList<RegisteredReader> Readers { get; } = readers;

    /// <summary>Whether there is any export reader at all, so a search for exports is worth making.</summary>
    public bool Any => Readers.Count > 0;

    /// <summary>The first reader that takes the file, or null where none does.</summary>
    public RegisteredReader? For(string path) => Readers.FirstOrDefault(r => r.Reader.CanRead(path));

    /// <summary>Whether the file is a bill of a supplier's, which no list reader should take.</summary>
    public bool IsSupplierBill(string path) => supplierBills.Any(check => check(path));
}
