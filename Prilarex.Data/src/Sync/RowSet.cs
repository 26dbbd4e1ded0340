using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Sync;

/// <summary>
/// The rows a station pushes, with the upsert that takes them back. An upsert
/// set inserts a row it does not find; a patch set only updates rows that exist.
/// </summary>
public abstract class RowSet
{
    private protected RowSet(string name, Type entity, RowMode mode, bool before)
    {
        Name = name;
        Entity = entity;
        Mode = mode;
        Before = before;
    }

    public string Name { get; }

    /// <summary>The entity its table holds.</summary>
    public Type Entity { get; }
    public RowMode Mode { get; }
    public bool Before { get; }

    public static RowSet Upsert<T>(string name, Func<PrilarexDb, RowScope, IQueryable<T>> which, bool before = false)
        where T : class, new() =>
        new RowSet<T>(name, RowMode.Upsert, before, which);

    public static RowSet Patch<T>(string name, Func<PrilarexDb, RowScope, IQueryable<T>> which, bool before = false)
        where T : class, new() =>
        new RowSet<T>(name, RowMode.Patch, before, which);

    public abstract Task<IReadOnlyList<object>> RowsAsync(PrilarexDb db, RowScope scope, CancellationToken ct = default);

    internal abstract Task ApplyAsync(PrilarexDb db, IReadOnlyDictionary<string, JsonElement> row,
        IReadOnlyList<string> key, IReadOnlyList<string> columns, CancellationToken ct);
}

internal sealed class RowSet<T>(string name, RowMode mode, bool before,
    Func<PrilarexDb, RowScope, IQueryable<T>> which) : RowSet(name, typeof(T), mode, before)
    where T : class, new()
{
    public Func<PrilarexDb, RowScope, IQueryable<T>> Which { get; } = which;

    public override async Task<IReadOnlyList<object>> RowsAsync(PrilarexDb db, RowScope scope, CancellationToken ct = default)
    {
        return [.. await Which(db, scope).AsNoTracking().ToListAsync(ct)];
    }

    /// <summary>
    /// Updates the row its key columns name, or inserts it where none is found
    /// and the set is not a patch. Every other column rides along.
    /// </summary>
    internal override async Task ApplyAsync(PrilarexDb db, IReadOnlyDictionary<string, JsonElement> row,
        IReadOnlyList<string> key, IReadOnlyList<string> columns, CancellationToken ct)
    {
        // The key columns build one predicate, key1 == v1 && key2 == v2, over a row of T.
        var x = Expression.Parameter(typeof(T), "x");
        Expression? match = null;

        foreach (var c in key)
        {
            // A key column missing from the pushed row means the row cannot be matched, so the
            // whole apply fails rather than guessing.
            if (!row.ContainsKey(c))
                throw new PrilarexException("This online backup is damaged. Choose an older one, or ask Melrotro support.", null, null);

            var type = Property(c).PropertyType;
            // Each value sits in a StrongBox field, so the query reads it as a parameter, not an
            // inlined constant.
            var box = Activator.CreateInstance(typeof(StrongBox<>).MakeGenericType(type),
                Value(row, c));

            // `x.Column == value`,
            var cond = Expression.Equal(
                left: Expression.Property(x, c),
                right: Expression.Field(Expression.Constant(box, box.GetType()), "Value"));

            // With two key columns the first match is `a == 1`, then `a == 1 && b == 2`.
            match = match == null ? cond : Expression.AndAlso(match, cond);
        }

        /* With no key columns there is nothing to match on: the row is new. */
        var found = match == null ? null
            : await db.Set<T>().FirstOrDefaultAsync(Expression.Lambda<Func<T, bool>>(match, x), ct);

        // A patch set never inserts: a row it cannot find is dropped without error.
        if (found is null && Mode == RowMode.Patch) return;

        var target = found ?? new T();

        /* A new row takes its key columns too; a found one keeps its key. */
        foreach (var c in found is null ? key.Union(columns) : columns.Except(key))
            if (row.ContainsKey(c)) Property(c).SetValue(target, Value(row, c));

        // Only new rows are added; a found row is tracked, so its changed properties are written
        // on the next save, which this method leaves to the caller.
        if (found is null) db.Set<T>().Add(target);
    }

    /// <summary>
    /// A column with no matching public property on T is treated as a damaged backup.
    /// </summary>
    static PropertyInfo Property(string column) => typeof(T).GetProperty(column)
        ?? throw new PrilarexException("This online backup is damaged. Choose an older one, or ask Melrotro support.", null, null);

    /// <summary>
    /// Each value is read as the property's own type with the shared JSON options, so a mismatched
    /// value throws here.
    /// </summary>
    static object? Value(IReadOnlyDictionary<string, JsonElement> row, string column) =>
        JsonSerializer.Deserialize(row[column], Property(column).PropertyType, Prilarex.Core.Json.Options);
}
