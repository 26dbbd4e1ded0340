using System.Linq.Expressions;
using System.Reflection;

namespace Prilarex.Data;

public static class SameNameRule
{
  private static readonly char[] Gaps = [' ', '\t', '\u00A0'];
  private static readonly MethodInfo Replace = typeof(string).GetMethod(nameof(string.Replace), [typeof(string), typeof(string)])!;
  private static readonly MethodInfo ListContains = typeof(List<string>).GetMethod(nameof(List<string>.Contains))!;

  /// <summary>A name's same-name key: trimmed, whitespace collapsed to
  /// single spaces, lower-cased.</summary>
  public static string Key(string name) =>
    string.Join(' ', name.Trim().Split(Gaps, StringSplitOptions.RemoveEmptyEntries))
      .ToLowerInvariant();

  /// <summary>The candidates a name might be a same-name of: the names'
  /// keys with their spaces squeezed out, matched against the column with
  /// every gap squeezed out too, so "रेड लेबल" and "रेडलेबल" meet.</summary>
  public static IQueryable<T> WhereMaybeSameName<T>(this IQueryable<T> rows,
    Expression<Func<T, string>> column, IEnumerable<string> names)
  {
    // Names that key to nothing are dropped, so an empty or all-space name never matches rows with
    // an empty column.
    var squeezed = names.Select(n => Key(n).Replace(" ", "")).Distinct().Where(n => n != "").ToList();
    Expression body = column.Body;
    // Squeezes every gap character, not just spaces, so a tab or no-break space in the stored name
    // still meets the squeezed key.
    foreach (var c in Gaps) body = Expression.Call(body, Replace, Expression.Constant(c.ToString()), Expression.Constant(""));
    // Captured through a closure so the list goes to the query as one parameter rather than being
    // inlined as constants.
    Expression<Func<List<string>>> keys = () => squeezed;
    return rows.Where(Expression.Lambda<Func<T, bool>>(
      Expression.Call(keys.Body, ListContains, body), column.Parameters));
  }
}
