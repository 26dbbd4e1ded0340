/*
 * Contracts for reading the current UTC time and for a settable long version number.
 */
using System;

namespace Prilarex.Data;

public interface IClock
{
  DateTime UtcNow { get; }
}

public interface IVersioned
{
  long Version { get; set; }
}
