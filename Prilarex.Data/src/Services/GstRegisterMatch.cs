namespace Prilarex.Data.Services;

/// <summary>
/// Whether what the register says an account carries and what the return says in its box add up.
/// </summary>
public sealed record GstRegisterMatch(string What, decimal Register, decimal Return)
{
    /// <summary>
    /// Positive when the return reports more than the register, negative when less.
    /// </summary>
    public decimal Difference => Return - Register;
    public bool Matches => Register == Return;
}
