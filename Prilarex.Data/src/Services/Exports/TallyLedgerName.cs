namespace Prilarex.Data.Services.Exports;

/// <summary>
/// One ledger as Tally must receive it. <paramref name="Renamed"/> tells whether the Tally
/// name differs from the original name.
/// </summary>
public sealed record TallyLedgerName(
    string Key,
    string PrilarexName,
    string TallyName,
    string Group,
    bool Renamed);
