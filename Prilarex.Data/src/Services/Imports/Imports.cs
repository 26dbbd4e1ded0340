/*
 * Declares the value sets and the file-reader contract that the import code shares; nothing here
 * holds logic, and every enum member carries an explicit number.
 */
using System.Collections.Generic;

namespace Prilarex.Data.Services.Imports;

public enum ExportContent
{
  Other = 0,
  Items = 1,
  Parties = 2,
}

/// <summary>
/// Both members take a file path: CanRead answers whether this implementation handles it, and Read
/// returns its contents as a read-only list of SourceTable.
/// </summary>
public interface IOldSoftwareReader
{
  bool CanRead(string path);
  IReadOnlyList<SourceTable> Read(string path);
}

public enum OldSoftware
{
  Marg = 0,
  Tally = 1,
  Busy = 2,
  Other = 3,
  // No program named or detected yet: the import screen's general steps.
  None = 4,
}

public enum OpeningsAsOf
{
  Current = 0,
  YearStart = 1,
}

public enum ProblemKind
{
  Error = 0,
  Note = 1,
}

public enum TallyExport
{
  None = 0,
  Masters = 1,
  TrialBalance = 2,
  StockSummary = 3,
}
