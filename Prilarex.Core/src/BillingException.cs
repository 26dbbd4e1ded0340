namespace Prilarex.Core;

/// <summary>The bill calculator refused its input: a figure it cannot bill, such as a negative
/// rate or a discount larger than what it comes off. The message is for the person at the desk.</summary>
public sealed class BillingException(string message) : Exception(message);
