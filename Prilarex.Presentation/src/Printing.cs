namespace Prilarex.Presentation;

/// <summary>What became of a saved bill's print: it printed, the operator cancelled it, or the
/// printer failed. Only <see cref="Printed"/> is recorded on the bill.</summary>
public enum Printing
{
    /// <summary>The bill printed and the print is recorded.</summary>
    Printed,
    /// <summary>The print dialog was cancelled; nothing printed, so the next print is the original.</summary>
    Cancelled,
    /// <summary>The printer did not answer; the bill stays saved.</summary>
    Failed,
}
