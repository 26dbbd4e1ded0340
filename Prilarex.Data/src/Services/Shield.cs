using Microsoft.EntityFrameworkCore;

namespace Prilarex.Data.Services;

/// <summary>
/// Runs a write so that a save the database refuses reaches the user as a sentence rather than a
/// database error. What the work itself says (a <see cref="PrilarexException"/>) passes through as it is.
/// </summary>
internal static class Shield
{
    /// <summary>
    /// The work's own result; a refused save becomes a <see cref="PrilarexException"/> that names what the
    /// database said, since the rows of one save land together or not at all.
    /// </summary>
    public static async Task<T> GuardAsync<T>(Func<Task<T>> work)
    {
        try
        {
            return await work();
        }
        catch (DbUpdateConcurrencyException)
        {
            // Another window or computer saved the same rows first.
            throw new PrilarexException("These records were changed somewhere else at the same time. Nothing of this save was kept: try again.");
        }
        catch (DbUpdateException e)
        {
            // The innermost message is the database's own reason, such as a code already taken.
            throw new PrilarexException(
                $"The shop's database refused the save ({(e.GetBaseException() is { } inner && inner != e ? inner.Message : e.Message)}). Nothing of this save was kept: check the file and try again.");
        }
    }
}
