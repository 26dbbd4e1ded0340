/*
 * Exception whose optional Field and Code stay null unless the thrower passes them.
 */
namespace Prilarex.Data;

public sealed class PrilarexException : Exception
{
    public PrilarexException(string message, string? field = null, string? code = null) : base(message)
    {
        Field = field;
        Code = code;
    }

    public string? Field { get; }
    public string? Code { get; }
}
