using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Prilarex.Presentation;

/// <summary>
/// The list a report's operator entry offers—every user, in
/// ordinal order of the user name.
/// </summary>
public static class OperatorNames
{
    public static async Task<IReadOnlyList<OptionChoice>> ChoicesAsync(AppServices app)
    {
        // Sorting is ordinal, so uppercase names come before lowercase ones and the order does not
        // depend on culture.
        var users = (await app.Queries.UsersAsync()).Select(u => u.Username).Order(StringComparer.Ordinal);
        return users.Select(name => new OptionChoice(name, name)).ToList();
    }
}
