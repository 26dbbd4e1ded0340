/*
 * Three states an operation can be in, where Unknown is the zero default.
 */
namespace Prilarex.Data.Remote;

public enum OperationState
{
  Unknown = 0,
  Pending = 1,
  Committed = 2,
}
