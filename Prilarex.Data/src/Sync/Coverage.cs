/*
 * Pairs one entity type's column with its Carry value and a detail note, printed as a single line.
 */
namespace Prilarex.Data.Sync;

public sealed record Coverage(Type Entity, string Column, Carry Carry, string Detail)
{
    public override string ToString() => $"{Entity.Name}.{Column}: {Carry} ({Detail})";
}
